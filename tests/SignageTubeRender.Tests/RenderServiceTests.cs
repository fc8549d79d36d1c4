using SignageTubeRender.Services;

namespace SignageTubeRender.Tests;

public class RenderServiceTests
{
    [Fact]
    public async Task JobWhoseDeckCannotBeDownloadedEndsFailed()
    {
        using var server = new StandInServer("missing-source.pptx");
        var item = await server.PendingAsync("missing-source.pptx");
        // No file by this name is in the server's folder, so the download gets 404 from the
        // static-file handler.
        item.OriginalFileUrl = "/files/not-on-the-server.pptx";
        var logs = new List<(string Level, string Message, string RenderQueueId)>();

        var result = await new RenderService(server.Api(), (level, message, id) => logs.Add((level, message, id)))
            .ProcessItemAsync(item);

        Assert.False(result);
        Assert.False(await server.Api().IsRenderJobActiveAsync(item.Id));
        Assert.Matches($"{item.Id} missing-source.pptx: failed - .*404", server.Output);
        Assert.Contains(logs, log => log.Level == "ERROR" && log.Message.Contains("404"));
        // Every line passed to the log callback must carry the job's id.
        Assert.All(logs, log => Assert.Equal(item.Id, log.RenderQueueId));
    }

    [Fact]
    public void OnlyVisibleClickOnlySlidesNeedTimedAdvance()
    {
        const int msoTrue = -1, msoFalse = 0;

        // Only a visible slide that advances on click and not on time qualifies. The other three
        // cases are a hidden slide, an already timed slide and a timed-only slide.
        Assert.True(SlideAdvancePolicy.NeedsTimedAdvance(msoFalse, msoTrue, msoFalse));
        Assert.False(SlideAdvancePolicy.NeedsTimedAdvance(msoTrue, msoTrue, msoFalse));
        Assert.False(SlideAdvancePolicy.NeedsTimedAdvance(msoFalse, msoTrue, msoTrue));
        Assert.False(SlideAdvancePolicy.NeedsTimedAdvance(msoFalse, msoFalse, msoTrue));
    }
}
