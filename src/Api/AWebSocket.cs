/*
 * Wraps a ClientWebSocket: Connect opens it and starts a background loop that gathers frames into
 * whole messages, decodes them as UTF-8 and raises TextReceived on that loop's thread, while
 * SendText writes text messages. Receive and send failures go to onDisconnect, where a one-permit
 * semaphore lets Disconnected fire once per connection until Connect refills it. Dispose closes
 * and releases the socket.
 */
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;

namespace PluralRichPresence.Api
{

    public class AWebSocket : IDisposable
    {
        private String websocketServerUri;
        private ClientWebSocket ? wss;
        public event EventHandler<DataReceivedEventArgs> DataReceived;
        public event EventHandler<TextReceivedEventArgs> TextReceived;
        public event EventHandler Disconnected;

        /// <summary>
        /// One permit means a disconnect may still be reported; onDisconnect takes it without
        /// waiting and Connect puts it back, so the several paths that detect one failure raise
        /// Disconnected just once.
        /// </summary>
        SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public AWebSocket(string serverUri)
        {
            this.websocketServerUri = serverUri;
        }


        /// <summary>
        /// Decodes as UTF-8 whatever the message type, so binary messages also arrive as text.
        /// </summary>
        private async Task<String> receiveMessageText()
        {
            byte[] bytes = await receiveMessageBytes();
            return Encoding.UTF8.GetString(bytes);
        }

        private async Task<byte[]> receiveMessageBytes()
        {
            List<byte> totalPayload = new List<byte>();

            // Messages larger than this buffer are read in pieces: a 40000-byte message takes one
            // 32768-byte read and then one 7232-byte read that ends the message.
            byte[] buffer = new byte[32768];

            while (wss != null && wss.State == WebSocketState.Open)
            {
                try
                {
                    var result = await wss.ReceiveAsync(buffer, CancellationToken.None);

                    // A close frame holds no message, so it ends the loop instead of being delivered.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    for (int i = 0; i < result.Count; i++)
                    {
                        totalPayload.Add(buffer[i]);
                    }

                    if (result.EndOfMessage)
                    {
                        return totalPayload.ToArray();
                    }
                }
                catch (Exception e)
                {
                    // A failed receive reports a disconnect and passes the error on, so no partial
                    // payload is delivered.
                    onDisconnect();
                    throw;
                }
            }

            throw new WebSocketException("The socket closed before a whole message arrived.");
        }

        private async Task receiveTask()
        {
            string receivedString;
            while (wss != null && wss.State == WebSocketState.Open)
            {
                try
                {
                    // Any failure, including a close frame, ends the loop; the disconnect raised
                    // after the loop is suppressed if receiveMessageBytes already raised it.
                    receivedString = await receiveMessageText();
                    Logger.Debug($"< {receivedString}");
                    onTextReceived(receivedString);
                }
                catch (Exception e)
                {
                    Logger.Debug("failed");
                    break;
                }
            }

            onDisconnect();
        }

        public async Task Connect()
        {
            wss?.Dispose();
            wss = new ClientWebSocket();

            await wss.ConnectAsync(new Uri(this.websocketServerUri), CancellationToken.None);
            // The receive loop is started without awaiting, so Connect returns once the handshake
            // completes and incoming messages are delivered on a thread-pool thread.
            Task.Run(() =>
                receiveTask()
            );

            try
            {
                // Re-arms the single disconnect notification for this connection; on the first
                // Connect the semaphore still holds its permit, so Release throws
                // SemaphoreFullException, which is ignored.
                if (semaphore != null)
                    semaphore.Release();
            }
            catch (SemaphoreFullException)
            {

            }
        }

        public async Task SendText(string text)
        {
            Logger.Debug($"> {text}");
            // Send errors are not thrown to the caller; they only raise Disconnected. With no
            // socket, nothing is sent.
            try
            {
                if (wss != null)
                    await wss.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception e)
            {
                onDisconnect();
            }
        }

        public async Task Close()
        {
            if (wss != null)
                await wss.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }

        void onTextReceived(string receivedString)
        {
            if (TextReceived != null)
            {
                TextReceived(this, new TextReceivedEventArgs(receivedString));
            }
        }

        void onDataReceived(byte[] receivedData)
        {
            if (DataReceived != null)
            {
                DataReceived(this, new DataReceivedEventArgs(receivedData));
            }
        }

        void onDisconnect()
        {
            if (Disconnected != null)
            {

                // Only the caller that takes the permit raises the event; once Dispose has set the
                // semaphore to null, nothing is raised. With no subscribers the permit is kept.
                if (semaphore == null || !semaphore.Wait(0))
                {
                    return;
                }

                Disconnected(this, new EventArgs());
            }
        }

        /// <summary>
        /// When an instance gets dropped, close the websocket connection
        /// </summary>
        public void Dispose()
        {
            if (wss != null)
            {
                // Blocks until the close handshake finishes before the socket is released; a socket
                // that was already aborted cannot close, so that error is ignored.
                try
                {
                    Close().Wait();
                }
                catch (Exception)
                {

                }
                wss.Dispose();
                // Clearing the field stops the receive loop at its next check.
                wss = null;
            }
            if (semaphore != null)
            {
                semaphore.Dispose();
                semaphore = null;
            }
        }
    }

    public class DataReceivedEventArgs : EventArgs
    {
        public byte[] Data;

        public DataReceivedEventArgs(byte[] data)
        {
            Data = data;
        }
    }

    public class TextReceivedEventArgs : EventArgs
    {
        public string Text;

        public TextReceivedEventArgs(string text)
        {
            Text = text;
        }
    }
}
