// Stand-in for the SignageTube Application server's render API, which is not in this repository:
// a small in-memory queue read off ApiService's calls. Each .pptx file in --folder becomes a pending
// render item; uploaded videos are written to its rendered/ folder. Serve it on loopback only:
//   dotnet run --project stubs/SignageTubeServer -- --urls http://127.0.0.1:5080 --apikey KEY --folder DECKS
using System.Collections.Concurrent;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var apiKey = builder.Configuration["apikey"] ?? throw new ArgumentException("--apikey is required");
var folder = new DirectoryInfo(builder.Configuration["folder"] ?? throw new ArgumentException("--folder is required"));
var outputFolder = folder.CreateSubdirectory("rendered").FullName;
var companies = new Dictionary<string, string> { [folder.Name] = Guid.NewGuid().ToString() };
var items = new ConcurrentDictionary<string, QueueItem>();
foreach (var file in folder.GetFiles("*.pptx"))
{
    var item = new QueueItem
    {
        Id = Guid.NewGuid().ToString(),
        CompanyId = folder.Name,
        OriginalFileName = file.Name,
        OriginalFileUrl = "/files/" + Uri.EscapeDataString(file.Name),
        OriginalFileSize = file.Length,
        CreatedAt = file.LastWriteTimeUtc
    };
    items[item.Id] = item;
    SetStatus(item, "pending");
}

var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder.FullName), RequestPath = "/files" });
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api/render") && context.Request.Headers["X-Api-Key"] != apiKey)
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    else
        await next();
});

var api = app.MapGroup("/api/render");
api.MapGet("/pending", () => items.Values
    .Where(item => item.Status == "pending")
    .OrderByDescending(item => item.Priority)
    .ThenBy(item => item.CreatedAt));
api.MapPost("/{id}/start", (string id) => Update(id, item =>
{
    item.ProcessingStartedAt = DateTime.UtcNow;
    SetStatus(item, "processing");
}));
api.MapGet("/{id}/status", (string id) =>
    items.TryGetValue(id, out var item) ? Results.Ok(new { status = item.Status }) : Results.NotFound());
api.MapPost("/{id}/upload", IResult (string id, UploadChunk chunk) =>
{
    if (!items.TryGetValue(id, out var item))
        return Results.NotFound();
    lock (item)
    {
        var path = Path.Combine(outputFolder, id + ".mp4");
        var renderedFileUrl = $"/files/rendered/{id}.mp4";
        var held = File.Exists(path) ? new FileInfo(path).Length : 0;
        if (chunk.Offset != held)
            return Results.Conflict(new { expectedOffset = held, renderedFileUrl, renderedFileSize = held });
        using (var stream = new FileStream(path, FileMode.Append))
            stream.Write(Convert.FromBase64String(chunk.ContentBase64));
        held = new FileInfo(path).Length;
        return Results.Ok(new { renderedFileUrl, renderedFileSize = held, uploadedBytes = held, complete = chunk.FinalChunk });
    }
});
api.MapPost("/{id}/complete", (string id, Completion completion) => Update(id, item =>
{
    item.Completion = completion;
    item.CompletedAt = DateTime.UtcNow;
    SetStatus(item, "completed", $"{completion.RenderedFileUrl}, {completion.RenderedFileSize} bytes, {completion.SlideCount} slides, {completion.VideoDurationMs} ms of video");
}));
api.MapPost("/{id}/fail", (string id, Failure failure) => Update(id, item =>
{
    item.ErrorMessage = failure.ErrorMessage;
    SetStatus(item, "failed", failure.ErrorMessage);
}));
api.MapPost("/log", (LogEntry entry) => Console.WriteLine($"log {entry.RenderQueueId} [{entry.Level}] {entry.Message}"));
api.MapGet("/company/{companyId}/storage-path", (string companyId) =>
    companies.TryGetValue(companyId, out var folderGuid) ? Results.Ok(new { folderGuid }) : Results.NotFound());

app.Run();

IResult Update(string id, Action<QueueItem> change)
{
    if (!items.TryGetValue(id, out var item))
        return Results.NotFound();
    lock (item)
        change(item);
    return Results.Ok();
}

static void SetStatus(QueueItem item, string status, string? detail = null)
{
    item.Status = status;
    Console.WriteLine($"{item.Id} {item.OriginalFileName}: {status}{(detail is null ? "" : " - " + detail)}");
}

class QueueItem
{
    public string Id { get; set; } = "";
    public string CompanyId { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public string OriginalFileUrl { get; set; } = "";
    public long OriginalFileSize { get; set; }
    public string Status { get; set; } = "";
    public int Priority { get; set; }
    public string? ErrorMessage { get; set; }
    public Completion? Completion { get; set; }
    public DateTime? ProcessingStartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

record UploadChunk(long Offset, bool FinalChunk, string ContentBase64);
record Completion(string RenderedFileUrl, int RenderedFileSize, int RenderDurationMs, int VideoDurationMs, int SlideCount);
record Failure(string ErrorMessage);
record LogEntry(string Level, string Message, string? RenderQueueId);
