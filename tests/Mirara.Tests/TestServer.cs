/*
 * Test fixtures that run the server and the bridge as child processes. TestServer picks a free
 * loopback port, starts MiraraServer.dll on it and polls the session-policy endpoint until it
 * answers; SignIn then prepares a signed-in, bound folder for the bridge to open. Bridge exchanges
 * one JSON object per line over standard input and output, and Ok and Error assert the reply's ok
 * flag before returning its result or error. A module initializer sets XDG_DATA_HOME to a
 * temporary folder before any test runs.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Mirara.Core;

namespace Mirara.Tests;

static class TicketFolder
{
    /// <summary>Saved session tickets of the whole test run stay in a folder of their own.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Redirect() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("mirara-tickets-").FullName);
}

/// <summary>Starts the server stand-in from stubs/ on a free loopback port, with its own seed.</summary>
public sealed class TestServer : IDisposable
{
    readonly Process process;
    public string Address { get; }
    /// <summary>
    /// Each server gets its own temporary folder, which holds the client workspaces.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("mirara-test-").FullName;

    public TestServer()
    {
        // Port 0 lets the system choose a free port, and the listener stops at once so the server
        // can bind that port.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start();
        Address = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "MiraraServer.dll"), "--urls", Address])
        { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Both streams are redirected and read asynchronously, so the child never blocks on a full
        // pipe.
        process.OutputDataReceived += (_, _) => { }; process.BeginOutputReadLine(); process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls every 100 ms; connection failures surface as AggregateException from .Result and
        // are retried while tries is below 300, about 30 seconds, after which the exception
        // propagates.
        for (var tries = 0; ; tries++)
        {
            try { if (http.GetAsync(Address + "/v1/auth/session-policy").Result.IsSuccessStatusCode) break; }
            catch (AggregateException) when (tries < 300) { Thread.Sleep(100); }
        }
    }

    /// <summary>What the desktop does before the bridge can connect: sign in, save the ticket and
    /// bind a folder to the workspace.</summary>
    public async Task<string> SignIn(string user, string workspace, string folder)
    {
        using var api = new Api(Address);
        // Test accounts use the user name followed by -password.
        await api.Login(user, user + "-password");
        // Saves the ticket so that a later client can resume the session.
        api.RememberSession();
        var root = Path.Combine(Folder, folder);
        // Only the recorded binding is needed, so the workspace is disposed at once.
        new LocalWorkspace(root, api.Address, api.Username, workspace, "game").Dispose();
        Directory.CreateDirectory(Path.Combine(root, "Game"));
        return root;
    }

    /// <summary>
    /// Kills the server outright, with no graceful stop.
    /// </summary>
    public void Dispose() { process.Kill(); process.Dispose(); }
}

/// <summary>The bridge process, as Unreal runs it.</summary>
public sealed class Bridge : IDisposable
{
    /// <summary>
    /// The field initializer starts the process, so each Bridge instance owns one bridge process.
    /// </summary>
    readonly Process process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Mirara.UnrealBridge.dll"))
    { RedirectStandardInput = true, RedirectStandardOutput = true })!;

    /// <summary>
    /// Writes one request line and reads one reply line, so calls must not overlap: replies are
    /// matched only by order.
    /// </summary>
    public async Task<JsonObject> Send(object request)
    {
        await process.StandardInput.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(request));
        return JsonNode.Parse((await process.StandardOutput.ReadLineAsync())!)!.AsObject();
    }

    public async Task<JsonObject> Ok(object request)
    {
        var reply = await Send(request);
        Assert.True(reply["ok"]!.GetValue<bool>(), reply.ToJsonString());
        return reply["result"]!.AsObject();
    }

    public async Task<string> Error(object request)
    {
        var reply = await Send(request);
        Assert.False(reply["ok"]!.GetValue<bool>(), reply.ToJsonString());
        return reply["error"]!.GetValue<string>();
    }

    /// <summary>
    /// Single throws when the status holds no row, or more than one row, for the path.
    /// </summary>
    public static JsonObject Row(JsonObject status, string path) => status["rows"]!.AsArray().Single(r => r!["path"]!.GetValue<string>() == path)!.AsObject();

    /// <summary>
    /// Closing standard input ends the request stream, and the wait for exit is capped at ten
    /// seconds.
    /// </summary>
    public void Dispose() { process.StandardInput.Close(); process.WaitForExit(10000); process.Dispose(); }
}
