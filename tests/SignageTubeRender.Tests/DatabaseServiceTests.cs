/*
 * Tests DatabaseService against a real PostgreSQL database that is rebuilt for every test, because
 * xUnit creates a new instance of the class per test method. The constructor drops both tables,
 * reruns render_queue.sql (copied beside the tests) and seeds one company. A second raw connection
 * inserts rows through Dapper and reads them back by column name to check what the service wrote.
 */
using Dapper;
using Npgsql;
using SignageTubeRender.Services;

namespace SignageTubeRender.Tests;

/// <summary>Runs against the PostgreSQL database named by SIGNAGETUBE_TEST_DATABASE, from the schema file up.</summary>
public class DatabaseServiceTests : IDisposable
{
    readonly NpgsqlConnection _connection;
    readonly DatabaseService _database;

    public DatabaseServiceTests()
    {
        var connectionString = Environment.GetEnvironmentVariable("SIGNAGETUBE_TEST_DATABASE")
            ?? throw new InvalidOperationException("Set SIGNAGETUBE_TEST_DATABASE to a PostgreSQL connection string (see README.md)");
        _database = new DatabaseService(connectionString);
        _connection = new NpgsqlConnection(connectionString);
        // Dropping first lets each test start from empty tables whatever an earlier run left, and
        // both tables are dropped in one statement.
        _connection.Execute("DROP TABLE IF EXISTS render_queue, companies;"
            + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "render_queue.sql")));
        _connection.Execute("INSERT INTO companies (id, folder_guid) VALUES ('company-1', 'folder-guid-1')");
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// The id doubles as the file name and URL stem. The size, 5,000,000,000, is beyond int range,
    /// so the test checks that OriginalFileSize is read as a long.
    /// </summary>
    void Insert(string id, string status = "pending", int priority = 0, string createdAt = "2026-01-01Z") => _connection.Execute(
        @"INSERT INTO render_queue (id, company_id, original_file_name, original_file_url, original_file_size, status, priority, created_at)
          VALUES (@id, 'company-1', @id || '.pptx', '/files/' || @id || '.pptx', 5000000000, @status, @priority, @createdAt::timestamptz)",
        new { id, status, priority, createdAt });

    /// <summary>
    /// The row comes back as dynamic so that columns can be read by their snake_case names.
    /// </summary>
    dynamic Row(string id) => _connection.QuerySingle("SELECT * FROM render_queue WHERE id = @id", new { id });

    [Fact]
    public async Task PendingItemsComeHighestPriorityThenOldestAtMostTen()
    {
        // Inserts eleven pending rows newest first, so the expected order cannot come from
        // insertion order.
        for (var day = 11; day >= 1; day--)
            Insert($"day-{day:00}", createdAt: $"2026-01-{day:00}Z");
        // "urgent" is the newest row but has priority 5, so it must come first. "finished" has
        // priority 9 but is completed, so it is excluded. That leaves twelve pending rows, and the
        // limit of ten drops day-10 and day-11.
        Insert("urgent", priority: 5, createdAt: "2026-02-01Z");
        Insert("finished", status: "completed", priority: 9);

        var items = await _database.GetPendingRenderItemsAsync();

        Assert.Equal(["urgent", "day-01", "day-02", "day-03", "day-04", "day-05", "day-06", "day-07", "day-08", "day-09"], items.Select(item => item.Id));
        var first = items[1];
        Assert.Equal(("company-1", "day-01.pptx", "/files/day-01.pptx", 5000000000L, "pending", 0, 0),
            (first.CompanyId, first.OriginalFileName, first.OriginalFileUrl, first.OriginalFileSize, first.Status, first.Priority, first.RetryCount));
        // Converting to UTC lets the check pass whether the value comes back as local time or UTC.
        Assert.Equal(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), first.CreatedAt.ToUniversalTime());
        Assert.Null(first.ProcessingStartedAt);
    }

    [Fact]
    public async Task StatusChangesUpdateTheRow()
    {
        foreach (var id in new[] { "started", "completed", "failed", "cancelled" })
            Insert(id);

        await _database.MarkProcessingStartedAsync("started");
        await _database.MarkCompletedAsync("completed", "/files/rendered/completed.mp4", 2048, 900, 15000, 3);
        await _database.MarkFailedAsync("failed", "first error");
        // Two failures must keep only the latest message and raise retry_count to 2.
        await _database.MarkFailedAsync("failed", "second error");
        await _database.UpdateItemStatusAsync("cancelled", "cancelled", "stopped by an operator");

        var started = Row("started");
        Assert.Equal("processing", started.status);
        Assert.NotNull(started.processing_started_at);
        var completed = Row("completed");
        Assert.Equal(("completed", "/files/rendered/completed.mp4", 2048, 900, 15000, 3),
            ((string)completed.status, (string)completed.rendered_file_url, (int)completed.rendered_file_size,
             (int)completed.render_duration_ms, (int)completed.video_duration_ms, (int)completed.slide_count));
        Assert.NotNull(completed.completed_at);
        var failed = Row("failed");
        Assert.Equal(("failed", "second error", 2), ((string)failed.status, (string)failed.error_message, (int)failed.retry_count));
        var cancelled = Row("cancelled");
        Assert.Equal(("cancelled", "stopped by an operator"), ((string)cancelled.status, (string)cancelled.error_message));
        // created_at defaults to a past date in Insert, so a status update must move updated_at
        // past it.
        Assert.True(cancelled.updated_at > cancelled.created_at);
    }

    [Fact]
    public async Task CompanyStoragePathIsItsFolderGuid()
    {
        Assert.Equal("folder-guid-1", await _database.GetCompanyStoragePathAsync("company-1"));
        Assert.Null(await _database.GetCompanyStoragePathAsync("unknown-company"));
    }

    [Fact]
    public async Task TestConnectionTellsAReachableServerFromAnAbsentOne()
    {
        Assert.True(await _database.TestConnectionAsync());
        // Nothing listens on port 1, and the 2-second timeout keeps the check short. A false
        // result is expected rather than an exception.
        Assert.False(await new DatabaseService("Host=localhost;Port=1;Username=nobody;Timeout=2").TestConnectionAsync());
    }
}
