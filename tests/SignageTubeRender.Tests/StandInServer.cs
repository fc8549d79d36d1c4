/*
 * Test helper that starts the stub server as a child dotnet process on a free loopback port, over
 * a new temp folder of 4096-byte zero-filled decks. It waits until the server reports that it is
 * listening and captures stdout so tests can search the status and log lines. Dispose kills the
 * process tree and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SignageTubeRender.Models;
using SignageTubeRender.Services;

namespace SignageTubeRender.Tests;

/// <summary>Runs stubs/SignageTubeServer on a free loopback port over a new folder of decks.</summary>
public class StandInServer : IDisposable
{
    public const string ApiKey = "test-key";
    readonly Process _process;
    readonly StringBuilder _output = new();

    public StandInServer(params string[] deckNames)
    {
        Folder = Directory.CreateTempSubdirectory("signagetube-decks-").FullName;
        foreach (var name in deckNames)
            File.WriteAllBytes(Path.Combine(Folder, name), new byte[4096]);

        // Port 0 lets the operating system choose a free port. The listener is stopped before the
        // server starts so that the server can bind the port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        _process = Start("SignageTubeServer.dll", "--urls", Url, "--apikey", ApiKey, "--folder", Folder);
        // Output events arrive on another thread, so both this handler and Output lock the
        // builder.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        // This line comes from the Microsoft.Hosting.Lifetime logger, which the server's Warning
        // filter on Microsoft.AspNetCore does not silence.
        WaitUntil(() => Output.Contains("Now listening on"));
    }

    public string Folder { get; }
    public string Url { get; }
    public string Output { get { lock (_output) return _output.ToString(); } }

    public ApiService Api(string apiKey = ApiKey) => new(Url, apiKey);

    /// <summary>
    /// Single throws unless exactly one pending item has this name, so call this before the item is
    /// started.
    /// </summary>
    public async Task<RenderQueueItem> PendingAsync(string deckName) =>
        (await Api().GetPendingRenderItemsAsync()).Single(item => item.OriginalFileName == deckName);

    /// <summary>Starts a program of the solution, copied beside the tests, as its users run it.</summary>
    public static Process Start(string dll, params string[] args)
    {
        // Stderr is redirected but not read here; ProgramTests reads it after the process exits.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    public static void WaitUntil(Func<bool> condition)
    {
        // Polls every 100 ms and throws TimeoutException after 30 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Gave up waiting after 30 seconds");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.Dispose();
        Directory.Delete(Folder, true);
    }
}
