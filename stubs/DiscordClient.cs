// Stand-in for the Discord desktop client, which these machines lack: it answers the local IPC that
// the DiscordRichPresence package speaks, and prints each activity it is sent on one line.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

public static class DiscordStandIn
{
    const int OP_HANDSHAKE = 0, OP_FRAME = 1, OP_CLOSE = 2, OP_PING = 3, OP_PONG = 4;

    public static async Task Listen()
    {
        // Where the package looks on Linux.
        string dir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? Environment.GetEnvironmentVariable("TMPDIR")
            ?? Environment.GetEnvironmentVariable("TEMP") ?? "/temp";
        string path = Path.Combine(dir, "discord-ipc-0");
        File.Delete(path);

        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        Console.WriteLine($"Discord stand-in: listening on {path}");
        while (true)
        {
            _ = serve(await listener.AcceptAsync());
        }
    }

    static async Task serve(Socket client)
    {
        using var stream = new NetworkStream(client, true);
        try
        {
            while (true)
            {
                byte[] header = new byte[8];
                await stream.ReadExactlyAsync(header);
                int op = BinaryPrimitives.ReadInt32LittleEndian(header);
                byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
                await stream.ReadExactlyAsync(body);
                var json = JsonNode.Parse(body);
                string? command = json?["cmd"]?.ToString();

                switch (op)
                {
                    case OP_HANDSHAKE:
                        Console.WriteLine($"Discord stand-in: application {json?["client_id"]} connected");
                        await write(stream, OP_FRAME, new JsonObject
                        {
                            ["cmd"] = "DISPATCH",
                            ["evt"] = "READY",
                            ["data"] = new JsonObject
                            {
                                ["v"] = 1,
                                ["config"] = new JsonObject(),
                                ["user"] = new JsonObject { ["id"] = "1", ["username"] = "stand-in" }
                            }
                        }.ToJsonString());
                        break;
                    case OP_FRAME when command == "SET_ACTIVITY":
                        var activity = json!["args"]?["activity"];
                        Console.WriteLine($"Discord stand-in: activity {activity?.ToJsonString() ?? "cleared"}");
                        await write(stream, OP_FRAME, new JsonObject
                        {
                            ["cmd"] = "SET_ACTIVITY",
                            ["evt"] = null,
                            ["nonce"] = json["nonce"]?.DeepClone(),
                            ["data"] = activity?.DeepClone()
                        }.ToJsonString());
                        break;
                    case OP_PING:
                        await write(stream, OP_PONG, Encoding.UTF8.GetString(body));
                        break;
                    case OP_CLOSE:
                        return;
                }
            }
        }
        catch (EndOfStreamException)
        {
        }
        catch (IOException)
        {
        }
    }

    static async Task write(Stream stream, int op, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        byte[] frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await stream.WriteAsync(frame);
    }
}
