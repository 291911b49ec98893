/*
 * Keeps a websocket to the Simply Plural socket server open, logs in with the token and raises
 * FronterChanged whenever an "update" message targets "frontHistory". The constructor starts
 * reconnect, which retries connect and login until both succeed and then arms a one-shot keepalive
 * timer that re-arms itself after each ping. A disconnect restarts the same loop.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Dynamic;
using Newtonsoft.Json;
using PluralRichPresence.Api;

namespace PluralRichPresence.SimplyPlural{
    public class Socket: ApiType{

        private AWebSocket? wSock;
        /// <summary>
        /// Milliseconds; used as the timer's due time with period 0, so each arming fires once.
        /// </summary>
        public const int KEEPALIVE_INTERVAL = 10000;

        public const string DEFAULT_WEBSOCKET_SERVER_URI = "wss://api.apparyllis.com/v1/socket";
        private Timer? keepAliveTimer;

        public event EventHandler FronterChanged;
        private void onFronterChanged(Object fronterChangedEventData){
            FronterChanged?.Invoke(this, new EventArgs());
        }

        private void doUpdate(dynamic jsonData){
            switch((string)jsonData.target){
                case "frontHistory":
                    onFronterChanged(jsonData);
                    break;
                default:
                    break;
            }
        }

        private async Task reconnect(){
            // Retries with no delay until connect and login both finish; any exception is logged
            // and the loop tries again.
            while(true){
                try{
                    try{
                        // Any earlier socket is disposed and cleared before a new one is built;
                        // errors while disposing are ignored.
                        wSock?.Dispose();
                        wSock = null;
                    }catch(Exception){}
                    await connect();
                    await sendLogin();
                    keepAliveTimer = new Timer((state) => {
                        sendKeepAlive();
                    }, null, KEEPALIVE_INTERVAL, 0);
                    break;
                }catch(Exception){
                    Logger.Debug("failed to connect.");
                }
            }
        }

        private async Task connect(){
            // The server URI comes from the config entry, falling back to the default constant.
            wSock = new AWebSocket(Config.GetEntry("SIMPLY_PLURAL_WEBSOCKET_URI", DEFAULT_WEBSOCKET_SERVER_URI));
            await wSock.Connect();
            wSock.TextReceived += wSockTextReceived;
            wSock.Disconnected += wSockDisconnected;
        }

        #pragma warning disable CS8618
        private void wSockTextReceived(object sender, TextReceivedEventArgs e)
        {
            string text= e.Text;
            // Keepalive replies are plain "pong", not JSON, so they return before parsing.
            if(text == "pong") return;
            // Malformed JSON or a missing msg field throws and the message is dropped silently.
            try{
                dynamic? jsonData = JsonConvert.DeserializeObject(text);
                if(jsonData == null) return;
                switch((string)jsonData.msg){
                    case "update":
                        doUpdate(jsonData);
                        break;
                }
            }catch(Exception){
            }
        }
        #pragma warning restore CS8618

        private void wSockDisconnected(object sender, EventArgs e)
        {
            reconnect();
        }

        private async Task sendKeepAlive(){
            if(wSock != null){
                await wSock.SendText("ping");
            }
            if(keepAliveTimer != null){
                // Re-arms the one-shot timer, giving one ping about every ten seconds.
                keepAliveTimer.Change(KEEPALIVE_INTERVAL, 0);
            }
        }

        private async Task sendLogin(){
            dynamic packet = new ExpandoObject();
            packet.op = "authenticate";
            packet.token = token;
            string msg = JsonConvert.SerializeObject(packet);
            if(wSock != null){
                await wSock.SendText(msg);
            }
        }

        public Socket(string token) : base(token) {
            reconnect();
        }
    }
}
