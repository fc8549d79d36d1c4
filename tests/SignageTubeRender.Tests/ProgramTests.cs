namespace SignageTubeRender.Tests;

public class ProgramTests
{
    [Fact]
    public async Task ServiceTakesPendingJobsAndForwardsTheirLogs()
    {
        using var server = new StandInServer("Welcome.pptx");
        var item = await server.PendingAsync("Welcome.pptx");

        using var service = StandInServer.Start("SignageTubeRender.dll", server.Url, StandInServer.ApiKey);
        try
        {
            // No PowerPoint here: the job runs to the export step and ends failed.
            StandInServer.WaitUntil(() => server.Output.Contains($"{item.Id} Welcome.pptx: failed"));
        }
        finally
        {
            // Killing the process in finally keeps a timeout in WaitUntil from leaving the service
            // running.
            service.Kill(true);
        }

        Assert.Contains($"{item.Id} Welcome.pptx: processing", server.Output);
        Assert.Contains($"log {item.Id} [INFO] Downloaded PowerPoint file", server.Output);
        Assert.Contains($"log {item.Id} [ERROR] Rendering failed", server.Output);
    }

    [Fact]
    public void ServiceRefusesToStartWithoutAReachableServer()
    {
        using var server = new StandInServer();

        using var wrongKey = StandInServer.Start("SignageTubeRender.dll", server.Url, "wrong-key");
        using var noArguments = StandInServer.Start("SignageTubeRender.dll");

        // Both processes must exit within 30 seconds with a nonzero code: a wrong key cannot pass
        // the connection check, and no arguments gives the usage text on stderr.
        Assert.True(wrongKey.WaitForExit(30000) && noArguments.WaitForExit(30000));
        Assert.NotEqual(0, wrongKey.ExitCode);
        Assert.Contains($"Cannot reach the SignageTube server at {server.Url}", wrongKey.StandardError.ReadToEnd());
        Assert.NotEqual(0, noArguments.ExitCode);
        Assert.StartsWith("Usage:", noArguments.StandardError.ReadToEnd());
    }
}
