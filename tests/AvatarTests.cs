/*
 * Checks that avatar downloads and image uploads return what a local HTTP server answers, and that
 * no request carries an Authorization header even after a Rest is built with a token. The server
 * answers 404 for /missing.png, a small JSON body for a POST whose body mentions image.png, and
 * the avatar bytes otherwise.
 */
using System.Net;
using System.Net.Sockets;
using PluralRichPresence.SimplyPlural;

namespace BackEnd.Tests;

public class AvatarTests
{
    [Fact]
    public async Task DownloadAvatarAndUploadImageGiveWhatTheServerAnswersWithoutTheToken()
    {
        // Port 0 makes the system pick a free port, which is read back and released so the
        // HttpListener can take it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string server = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();

        byte[] avatar = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        using var listener = new HttpListener();
        listener.Prefixes.Add(server);
        listener.Start();
        string? authorization = null;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // Requests without the header leave this null, so it keeps the first value any
                // request sent.
                authorization ??= context.Request.Headers["Authorization"];
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/missing.png" ? 404 : 200;
                byte[] answer = context.Request.HttpMethod == "POST" && body.Contains("image.png") ? "{\"url\":\"uploaded\"}"u8.ToArray() : avatar;
                await context.Response.OutputStream.WriteAsync(answer);
                context.Response.Close();
            }
        });

        // The program's API client carries the token; the avatar hosts must not get it.
        new Rest("secret-token");
        Member bo = new Member("system1", "Bo", "he/him", "bo", "", server + "bo.png");

        Assert.Equal(avatar, bo.DownloadAvatar());
        Assert.Equal("{\"url\":\"uploaded\"}", await Rest.UploadImage(server + "upload", avatar));
        Assert.Null(authorization);
        await Assert.ThrowsAsync<HttpRequestException>(() => Rest.Download(server + "missing.png"));
    }
}
