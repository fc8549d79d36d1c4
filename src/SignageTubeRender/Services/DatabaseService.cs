/*
 * Talks to the PostgreSQL render_queue and companies tables through Npgsql and Dapper, offering
 * queue reads, status changes and a company storage lookup with the same method names as the HTTP
 * service. Each method opens its own connection, which the using declaration disposes when the
 * method returns, so no connection or transaction spans two calls. Status strings such as
 * "pending", "processing", "completed" and "failed" are written as literals in the SQL.
 */
using SignageTubeRender.Models;
using Npgsql;
using Dapper;

namespace SignageTubeRender.Services;

public class DatabaseService
{
    private readonly string _connectionString;

    public DatabaseService(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Dapper opens the closed connection for each query and closes it again, so callers never open
    /// it themselves.
    /// </summary>
    private System.Data.IDbConnection CreateConnection()
    {
        return new NpgsqlConnection(_connectionString);
    }

    /// <summary>
    /// Runs a trivial query; any error, including bad credentials or an unreachable server, yields
    /// false.
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            using var connection = CreateConnection();
            await connection.QueryAsync("SELECT 1");
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<List<RenderQueueItem>> GetPendingRenderItemsAsync()
    {
        using var connection = CreateConnection();

        // Column aliases map snake_case columns to the model's PascalCase properties for Dapper.
        // Returns at most ten pending rows, highest priority first and the oldest first among
        // equal priorities.
        var sql = @"
                SELECT 
                    id, 
                    company_id as CompanyId, 
                    media_item_id as MediaItemId,
                    original_file_name as OriginalFileName, 
                    original_file_url as OriginalFileUrl,
                    original_file_size as OriginalFileSize,
                    status,
                    priority,
                    rendered_file_url as RenderedFileUrl,
                    rendered_file_size as RenderedFileSize,
                    render_duration_ms as RenderDurationMs,
                    slide_count as SlideCount,
                    error_message as ErrorMessage,
                    retry_count as RetryCount,
                    processing_started_at as ProcessingStartedAt,
                    completed_at as CompletedAt,
                    created_at as CreatedAt,
                    updated_at as UpdatedAt
                FROM render_queue 
                WHERE status = 'pending'
                ORDER BY priority DESC, created_at ASC
                LIMIT 10";

        var result = await connection.QueryAsync<RenderQueueItem>(sql);
        return result.ToList();
    }

    /// <summary>
    /// Overwrites error_message as well, so passing no message clears any earlier error.
    /// </summary>
    public async Task UpdateItemStatusAsync(string id, string status, string? errorMessage = null)
    {
        using var connection = CreateConnection();

        var sql = @"
                UPDATE render_queue 
                SET status = @Status, 
                    error_message = @ErrorMessage,
                    updated_at = NOW()
                WHERE id = @Id";

        await connection.ExecuteAsync(sql, new { Id = id, Status = status, ErrorMessage = errorMessage });
    }

    public async Task MarkProcessingStartedAsync(string id)
    {
        using var connection = CreateConnection();

        // Sets processing_started_at on every call; the WHERE clause does not check the current
        // status.
        var sql = @"
                UPDATE render_queue 
                SET status = 'processing',
                    processing_started_at = NOW(),
                    updated_at = NOW()
                WHERE id = @Id";

        await connection.ExecuteAsync(sql, new { Id = id });
    }

    public async Task MarkCompletedAsync(string id, string renderedFileUrl, int renderedFileSize, int renderDurationMs, int videoDurationMs, int slideCount)
    {
        using var connection = CreateConnection();

        var sql = @"
                UPDATE render_queue 
                SET status = 'completed',
                    rendered_file_url = @RenderedFileUrl,
                    rendered_file_size = @RenderedFileSize,
                    render_duration_ms = @RenderDurationMs,
                    video_duration_ms = @VideoDurationMs,
                    slide_count = @SlideCount,
                    completed_at = NOW(),
                    updated_at = NOW()
                WHERE id = @Id";

        await connection.ExecuteAsync(sql, new
        {
            Id = id,
            RenderedFileUrl = renderedFileUrl,
            RenderedFileSize = renderedFileSize,
            RenderDurationMs = renderDurationMs,
            VideoDurationMs = videoDurationMs,
            SlideCount = slideCount
        });
    }

    /// <summary>
    /// Each call adds one to retry_count, so failing the same row twice raises it by two.
    /// </summary>
    public async Task MarkFailedAsync(string id, string errorMessage)
    {
        using var connection = CreateConnection();

        var sql = @"
                UPDATE render_queue 
                SET status = 'failed',
                    error_message = @ErrorMessage,
                    retry_count = retry_count + 1,
                    updated_at = NOW()
                WHERE id = @Id";

        await connection.ExecuteAsync(sql, new { Id = id, ErrorMessage = errorMessage });
    }

    /// <summary>
    /// Returns null when no company row has the given id, and also when the folder_guid column is
    /// NULL.
    /// </summary>
    public async Task<string?> GetCompanyStoragePathAsync(string companyId)
    {
        using var connection = CreateConnection();

        var sql = "SELECT folder_guid FROM companies WHERE id = @CompanyId";
        return await connection.QueryFirstOrDefaultAsync<string?>(sql, new { CompanyId = companyId });
    }
}
