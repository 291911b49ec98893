// Stand-in for the Simply Plural API (REST and socket), which these machines lack. It holds one
// system, read from system.json, and serves what Back end calls, plus starting and ending a front.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class SimplyPluralStandIn
{
    record MemberData(string Id, string Name, string Pronouns, string? AvatarUuid, string? AvatarUrl);
    record SystemData(string Token, string SystemId, MemberData[] Members, string[] Fronting);
    record FrontBody(string? Member, long? StartTime, long? EndTime);

    class Front
    {
        public string Id = "";
        public string Member = "";
        public long StartTime;
        public long? EndTime;
    }

    /// <summary>
    /// Fronts live only in memory and are rebuilt from the fronting list of system.json at each
    /// start, whereas Simply Plural keeps its front history between runs.
    /// </summary>
    static readonly List<Front> fronts = new List<Front>();
    // Each open socket, with the token it authenticated with ("" until then).
    static readonly ConcurrentDictionary<WebSocket, string> sockets = new ConcurrentDictionary<WebSocket, string>();
    static readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

    public static void Map(WebApplication app, string dataFile)
    {
        var system = JsonSerializer.Deserialize<SystemData>(File.ReadAllText(dataFile), JsonSerializerOptions.Web)!;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (string member in system.Fronting)
        {
            fronts.Add(new Front { Id = Guid.NewGuid().ToString("N"), Member = member, StartTime = now });
        }

        // Every REST request carries the raw token as its Authorization header.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/v1/socket") || context.Request.Headers.Authorization == system.Token)
            {
                await next();
            }
            else
            {
                context.Response.StatusCode = 401;
            }
        });

        app.MapGet("/v1/me", () => new { id = system.SystemId });

        app.MapGet("/v1/fronters", () =>
        {
            lock (fronts)
            {
                return fronts.Where(f => f.EndTime == null).Select(document).ToList();
            }
        });

        app.MapGet("/v1/members/{systemId}", (string systemId) => systemId != system.SystemId ? Results.NotFound() :
            Results.Ok(system.Members.Select(m => new
            {
                exists = true,
                id = m.Id,
                content = new { uid = system.SystemId, name = m.Name, pronouns = m.Pronouns, avatarUrl = m.AvatarUrl, avatarUuid = m.AvatarUuid }
            })));

        app.MapPost("/v1/frontHistory", async (FrontBody body) =>
        {
            // Only member ids from system.json are accepted, so a custom front, which Simply
            // Plural also takes in front history, gets 400 here.
            if (!system.Members.Any(m => m.Id == body.Member))
            {
                return Results.BadRequest();
            }
            var front = new Front { Id = Guid.NewGuid().ToString("N"), Member = body.Member!, StartTime = body.StartTime ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            lock (fronts)
            {
                fronts.Add(front);
            }
            await broadcast(system.Token, front);
            return Results.Text(front.Id);
        });

        app.MapMethods("/v1/frontHistory/{id}", new[] { "PATCH" }, async (string id, FrontBody body) =>
        {
            Front? front;
            lock (fronts)
            {
                front = fronts.FirstOrDefault(f => f.Id == id);
            }
            if (front == null)
            {
                return Results.NotFound();
            }
            front.EndTime = body.EndTime ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await broadcast(system.Token, front);
            return Results.Ok();
        });

        app.Map("/v1/socket", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            sockets[socket] = "";
            try
            {
                await receive(socket, system.Token);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                sockets.TryRemove(socket, out _);
            }
        });
    }

    static object document(Front f)
    {
        return new { exists = true, id = f.Id, content = new { member = f.Member, startTime = f.StartTime, endTime = f.EndTime } };
    }

    static async Task receive(WebSocket socket, string token)
    {
        var buffer = new byte[4096];
        var message = new List<byte>();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return;
            }
            message.AddRange(buffer.Take(result.Count));
            if (!result.EndOfMessage)
            {
                continue;
            }

            string text = Encoding.UTF8.GetString(message.ToArray());
            message.Clear();
            if (text == "ping")
            {
                await send(socket, "pong");
            }
            else if (JsonNode.Parse(text) is JsonObject packet && (string?)packet["op"] == "authenticate")
            {
                sockets[socket] = (string?)packet["token"] ?? "";
                Console.WriteLine(sockets[socket] == token ? "Simply Plural stand-in: a socket logged in" : "Simply Plural stand-in: a socket gave a wrong token");
            }
        }
    }

    static async Task broadcast(string token, Front front)
    {
        string text = JsonSerializer.Serialize(new { msg = "update", target = "frontHistory", results = new[] { document(front) } });
        foreach (var entry in sockets.Where(s => s.Value == token))
        {
            await send(entry.Key, text);
        }
    }

    static async Task send(WebSocket socket, string text)
    {
        await sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception)
        {
            // A socket that has just closed misses the message.
        }
        finally
        {
            sendLock.Release();
        }
    }
}
