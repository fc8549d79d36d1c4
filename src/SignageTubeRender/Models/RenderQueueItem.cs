/*
 * Holds one render job as the worker receives it from the server's pending list: the source file,
 * queue status and priority, and the render's output, duration, slide count, error and retry
 * count.
 */
namespace SignageTubeRender.Models;

public class RenderQueueItem
{
    /// <summary>
    /// String properties start empty, not null, unless set.
    /// </summary>
    public string Id { get; set; } = "";
    public string CompanyId { get; set; } = "";
    public string? MediaItemId { get; set; }
    public string OriginalFileName { get; set; } = "";
    public string OriginalFileUrl { get; set; } = "";
    public long OriginalFileSize { get; set; }
    public string Status { get; set; } = "";
    public int Priority { get; set; }
    public string? RenderedFileUrl { get; set; }
    public int? RenderedFileSize { get; set; }
    public int? RenderDurationMs { get; set; }
    public int? SlideCount { get; set; }
    public string? ErrorMessage { get; set; }
    public int RetryCount { get; set; }
    public DateTime? ProcessingStartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
