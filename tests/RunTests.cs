/*
 * Starts the Stubs project on a port the system picks, then for each test writes plurality.cfg
 * with its URLs, starts BackEnd in the same folder, types a key on its standard input and waits
 * for text in the output of either process. Every check is a text match on output gathered as it
 * arrives. Disposing kills the stubs and deletes the folder, after each test has disposed its own
 * program through using.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using PluralRichPresence.Api;

namespace BackEnd.Tests;

/// <summary>
/// Runs the built program against the stand-ins, as the README does, each test in a folder of its
/// own that is also the IPC folder of the Discord stand-in.
/// </summary>
public class RunTests : IDisposable
{
    // The stand-in's token, from stubs/system.json.
    const string TOKEN = "stand-in-token";

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder and its own
    /// stubs process.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("backend").FullName;
    readonly Running stubs;
    readonly string api;

    public RunTests()
    {
        stubs = new Running("stubs", "Stubs.dll", dir, "--urls", "http://127.0.0.1:0");
        stubs.WaitFor(stubs.Out, "Now listening on: ");
        api = Regex.Match(stubs.Out.ToString(), @"Now listening on: (\S+)").Groups[1].Value;
    }

    Running startProgram(string token)
    {
        File.WriteAllText(Path.Combine(dir, "plurality.cfg"),
            $"SIMPLY_PLURAL_API_URI:{api}\nSIMPLY_PLURAL_WEBSOCKET_URI:{api.Replace("http:", "ws:")}/v1/socket\n");
        var program = new Running("src", "BackEnd.dll", dir);
        program.Type(token);
        return program;
    }

    [Fact]
    public void StartShowsTheFrontersOnTheConsoleAndInThePresence()
    {
        using var program = startProgram(TOKEN);

        program.WaitFor(program.Out, "\rAlice, Bo is fronting!");
        // The Discord stub prints each activity as JSON on one line, so the line returned here
        // holds the whole activity that the next checks look inside.
        string presence = stubs.WaitFor(stubs.Out, "\"details\":\"Alice, Bo\"");
        Assert.Contains("\"state\":\"she/her, he/him\"", presence);
        Assert.Contains("\"large_image\":\"https://spaces.apparyllis.com/avatars/system1/alice-avatar\"", presence);
        Assert.Contains("\"small_image\":\"plural\"", presence);
        Assert.Contains("SIMPLY_PLURAL_TOKEN:" + TOKEN, File.ReadAllLines(Path.Combine(dir, "plurality.cfg")));
    }

    [Fact]
    public async Task AFrontStartedWhileRunningReachesTheConsoleAndThePresence()
    {
        using var program = startProgram(TOKEN);
        program.WaitFor(program.Out, "Alice, Bo is fronting!");
        // The stubs push a front only to sockets logged in with the matching token, so the POST
        // must wait until the program's socket has authenticated.
        stubs.WaitFor(stubs.Out, "a socket logged in");

        using var client = new HttpClient();
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", TOKEN);
        (await client.PostAsJsonAsync(api + "/v1/frontHistory", new { member = "cy" })).EnsureSuccessStatusCode();

        program.WaitFor(program.Out, "\rAlice, Bo, Cy is fronting!");
        stubs.WaitFor(stubs.Out, "\"details\":\"Alice, Bo, Cy\"");
    }

    [Fact]
    public void AnEmptyKeyIsReportedInvalid()
    {
        using var program = startProgram("");

        program.WaitFor(program.Err, "Simply Plural API key is invalid!");
    }

    [Fact]
    public async Task ASocketDroppedByTheServerIsStillDisposed()
    {
        var socket = new AWebSocket(api.Replace("http:", "ws:") + "/v1/socket");
        var dropped = new ManualResetEventSlim();
        socket.Disconnected += (sender, e) => dropped.Set();
        await socket.Connect();

        stubs.Dispose();

        Assert.True(dropped.Wait(30000));
        socket.Dispose();
    }

    public void Dispose()
    {
        stubs.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// A project's built program, started with dotnet; its output is gathered as it comes, since
    /// the program ends its console lines with a carriage return and no line feed.
    /// </summary>
    sealed class Running : IDisposable
    {
        public readonly StringBuilder Out = new StringBuilder(), Err = new StringBuilder();
        readonly Process process;

        public Running(string project, string dll, string dir, params string[] args)
        {
            // If the tests run from /repo/tests/bin/Debug/fw/, root is /repo and build is
            // bin/Debug/fw, so project src gives /repo/src/bin/Debug/fw/BackEnd.dll.
            string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
            string build = Path.GetRelativePath(Path.Combine(root, "tests"), AppContext.BaseDirectory);
            var info = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.ArgumentList.Add(Path.Combine(root, project, build, dll));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // The Discord stub, and the program through the Discord package, look first in
            // XDG_RUNTIME_DIR for the IPC socket, so both meet in the test folder.
            info.Environment["XDG_RUNTIME_DIR"] = dir;
            process = Process.Start(info)!;
            _ = gather(process.StandardOutput, Out);
            _ = gather(process.StandardError, Err);
        }

        static async Task gather(StreamReader reader, StringBuilder output)
        {
            char[] buffer = new char[1024];
            int count;
            while ((count = await reader.ReadAsync(buffer)) > 0)
            {
                lock (output)
                {
                    output.Append(buffer, 0, count);
                }
            }
        }

        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Waits up to 30 seconds for the text, and gives the line that holds it.
        /// </summary>
        public string WaitFor(StringBuilder output, string text)
        {
            for (int i = 0; i < 300; i++)
            {
                string all;
                lock (output)
                {
                    all = output.ToString();
                }
                int at = all.IndexOf(text);
                if (at >= 0)
                {
                    // In "a\nxx TEXT yy\nb", searching TEXT gives "xx TEXT yy"; with no line feed
                    // before or after, the slice runs from the start or to the end.
                    int start = all.LastIndexOf('\n', at) + 1;
                    int end = all.IndexOf('\n', at);
                    return all[start..(end < 0 ? all.Length : end)];
                }
                Thread.Sleep(100);
            }
            // Assert.Fail throws, so the return only satisfies the compiler; the message shows
            // this process's output and error whichever builder was searched.
            Assert.Fail($"No \"{text}\" in:\n{Out}\n{Err}");
            return "";
        }

        public void Dispose()
        {
            // Kill(true) ends the whole tree under the dotnet host, and waiting for exit leaves
            // nothing running when the folder is deleted.
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
