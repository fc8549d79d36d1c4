using SignageTubeRender.Services;

namespace SignageTubeRender.Tests;

public class ApiServiceTests(ApiServiceTests.Decks server) : IClassFixture<ApiServiceTests.Decks>
{
    /// <summary>
    /// xUnit builds this fixture once and shares it with every test in the class. Each name becomes
    /// a zero-filled file in the server's folder and one pending item.
    /// </summary>
    public class Decks() : StandInServer("pending.pptx", "start.pptx", "upload.pptx", "complete.pptx", "fail.pptx");

    [Fact]
    public async Task PendingItemsComeFromTheServer()
    {
        var item = await server.PendingAsync("pending.pptx");

        Assert.Equal("pending", item.Status);
        // 4096 is the length of the zero-filled file that StandInServer writes for each deck.
        Assert.Equal(4096, item.OriginalFileSize);
        Assert.Equal(Path.GetFileName(server.Folder), item.CompanyId);
        Assert.Equal("/files/pending.pptx", item.OriginalFileUrl);
    }

    [Fact]
    public async Task TestConnectionNeedsTheRightKey()
    {
        Assert.True(await server.Api().TestConnectionAsync());
        // The server answers 401 when X-Api-Key doesn't match, and the test expects a false result
        // rather than an exception.
        Assert.False(await server.Api("wrong-key").TestConnectionAsync());
    }

    [Fact]
    public async Task StartedJobIsActiveAndAnUnknownOneIsNot()
    {
        var item = await server.PendingAsync("start.pptx");

        await server.Api().MarkProcessingStartedAsync(item.Id);

        Assert.True(await server.Api().IsRenderJobActiveAsync(item.Id));
        // An id the server doesn't know is expected to read as inactive, while marking it started
        // is expected to throw, because the server answers 404.
        Assert.False(await server.Api().IsRenderJobActiveAsync("unknown"));
        await Assert.ThrowsAsync<HttpRequestException>(() => server.Api().MarkProcessingStartedAsync("unknown"));
    }

    [Fact]
    public async Task CompletedAndFailedJobsAreNoLongerActive()
    {
        var completed = await server.PendingAsync("complete.pptx");
        var failed = await server.PendingAsync("fail.pptx");

        await server.Api().MarkCompletedAsync(completed.Id, "/files/rendered/done.mp4", 1234, 5000, 20000, 4);
        await server.Api().MarkFailedAsync(failed.Id, "Deck is corrupt");

        Assert.False(await server.Api().IsRenderJobActiveAsync(completed.Id));
        Assert.False(await server.Api().IsRenderJobActiveAsync(failed.Id));
        // The server prints status lines as "id file: status - detail", and for a failure the
        // detail is the error message.
        Assert.Contains($"{failed.Id} fail.pptx: failed - Deck is corrupt", server.Output);
    }

    [Fact]
    public async Task ChunkedUploadResumesPastAHeldChunkAndArrivesWhole()
    {
        var item = await server.PendingAsync("upload.pptx");
        // The video is 2,621,440 bytes and the first chunk is its first 1,048,576 bytes, so
        // 1,572,864 bytes remain to send after the held part.
        var video = new byte[5 * 1024 * 1024 / 2];
        Random.Shared.NextBytes(video);
        var whole = Path.GetTempFileName();
        var firstChunk = Path.GetTempFileName();
        await File.WriteAllBytesAsync(whole, video);
        await File.WriteAllBytesAsync(firstChunk, video[..(1024 * 1024)]);

        // The server already holds the first chunk, as after a reply that was lost.
        await server.Api().UploadRenderedFileAsync(item.Id, firstChunk, CancellationToken.None);
        // Sent again, a final chunk that the server holds still confirms the upload.
        var held = await server.Api().UploadRenderedFileAsync(item.Id, firstChunk, CancellationToken.None);
        // The resent chunk starts at offset 0 while the server holds 1,048,576 bytes, so it
        // answers 409 with the expected offset and the file's URL, and that URL is expected to
        // come back.
        Assert.Equal($"/files/rendered/{item.Id}.mp4", held.RenderedFileUrl);
        // The whole file also starts at offset 0 and meets the same 409. The byte-for-byte
        // comparison below checks that the upload continues from the held offset without
        // duplicating or skipping data.
        var upload = await server.Api().UploadRenderedFileAsync(item.Id, whole, CancellationToken.None);

        Assert.Equal(video.Length, upload.RenderedFileSize);
        Assert.Equal(video, await File.ReadAllBytesAsync(Path.Combine(server.Folder, "rendered", item.Id + ".mp4")));
        // An unknown id gets 404 from the upload endpoint. This is expected as
        // InvalidOperationException, a different type from the HttpRequestException that the start
        // call raises.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => server.Api().UploadRenderedFileAsync("unknown", firstChunk, CancellationToken.None));
        Assert.Contains("404", refused.Message);
    }

    [Fact]
    public async Task CompanyStoragePathIsTheCompanysFolderGuid()
    {
        var item = await server.PendingAsync("pending.pptx");

        Assert.True(Guid.TryParse(await server.Api().GetCompanyStoragePathAsync(item.CompanyId), out _));
        Assert.Null(await server.Api().GetCompanyStoragePathAsync("unknown-company"));
    }

    [Fact]
    public void NormalizeBaseUrlChoosesTheSchemeFromTheHost()
    {
        Assert.Equal("http://localhost:5000", ApiService.NormalizeBaseUrl("localhost:5000/"));
        Assert.Equal("http://127.0.0.1", ApiService.NormalizeBaseUrl(" 127.0.0.1 "));
        Assert.Equal("http://[::1]:8080/app", ApiService.NormalizeBaseUrl("[::1]:8080/app"));
        Assert.Equal("https://signage.example.com", ApiService.NormalizeBaseUrl("signage.example.com"));
        Assert.Equal("http://signage.example.com/app", ApiService.NormalizeBaseUrl("http://signage.example.com/app/"));
        Assert.Equal("", ApiService.NormalizeBaseUrl("  "));
    }

    [Fact]
    public void ResolveUrlTakesRelativeUrlsAgainstTheServer()
    {
        var api = new ApiService("localhost:5000/app", "key");

        // A relative URL lands under the base path /app rather than replacing it, and an absolute
        // URL is returned unchanged.
        Assert.Equal(new Uri("http://localhost:5000/app/files/deck.pptx"), api.ResolveUrl("/files/deck.pptx"));
        Assert.Equal(new Uri("https://cdn.example.com/deck.pptx"), api.ResolveUrl("https://cdn.example.com/deck.pptx"));
    }
}
