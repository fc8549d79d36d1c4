/*
 * Wraps the render queue's HTTP API for the render worker: it fetches pending jobs, reports start,
 * completion, failure and log lines, checks whether a job is still active, and uploads the
 * finished video. The constructor normalizes the base URL once, and every call builds an absolute
 * URL from it, so BaseAddress matters only to ResolveUrl. Each request carries the same X-Api-Key
 * header and a ten-minute timeout. Uploads go through UploadRenderedFileAsync, which splits the
 * file into 1 MiB base64 JSON chunks and hands each one to a retry loop that checks the server's
 * byte count before moving on.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SignageTubeRender.Models;

namespace SignageTubeRender.Services;

public class ApiService
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _apiKey;

    /// <summary>
    /// Throws if the normalized URL is not an absolute URI, because BaseAddress is built from it;
    /// the trailing "/" keeps any base path when ResolveUrl combines relative URLs.
    /// </summary>
    public ApiService(string baseUrl, string apiKey)
    {
        _baseUrl = NormalizeBaseUrl(baseUrl);
        _apiKey = apiKey;

        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(_baseUrl + "/"),
            Timeout = TimeSpan.FromMinutes(10)
        };
        _httpClient.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
    }

    public static string NormalizeBaseUrl(string baseUrl)
    {
        var trimmed = baseUrl.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(trimmed))
            return string.Empty;

        // Input that already parses as an absolute http or https URI is kept as given, minus
        // trailing slashes.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var absoluteUri) &&
            (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps))
        {
            return trimmed;
        }

        // Takes the host from the part before the first "/"; a bracketed IPv6 literal such as
        // "[::1]:8080" yields "::1" and is not split at its colons.
        var authority = trimmed.Split('/', 2)[0];
        var host = authority;
        if (authority.StartsWith("[", StringComparison.Ordinal))
        {
            var end = authority.IndexOf(']');
            if (end > 0)
                host = authority.Substring(1, end - 1);
        }
        else
        {
            var colon = authority.IndexOf(':');
            if (colon >= 0)
                host = authority.Substring(0, colon);
        }

        var scheme = host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || host.Equals("::1", StringComparison.OrdinalIgnoreCase)
            ? Uri.UriSchemeHttp
            : Uri.UriSchemeHttps;

        return $"{scheme}://{trimmed}";
    }

    public Uri ResolveUrl(string url)
    {
        // A leading slash skips the absolute check because such a path can parse as an absolute
        // file URI on some platforms.
        if (!url.StartsWith('/') && Uri.TryCreate(url, UriKind.Absolute, out var absoluteUri))
            return absoluteUri;

        return new Uri(_httpClient.BaseAddress!, url.TrimStart('/'));
    }

    /// <summary>
    /// Any exception, including a timeout or an unreachable host, counts as a failed connection and
    /// does not propagate.
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync($"{_baseUrl}/api/render/pending");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<List<RenderQueueItem>> GetPendingRenderItemsAsync()
    {
        var response = await _httpClient.GetAsync($"{_baseUrl}/api/render/pending");
        response.EnsureSuccessStatusCode();
        // A JSON null body yields an empty list.
        return await response.Content.ReadFromJsonAsync<List<RenderQueueItem>>() ?? [];
    }

    public async Task MarkProcessingStartedAsync(string id)
    {
        var response = await _httpClient.PostAsync($"{_baseUrl}/api/render/{id}/start",
            new StringContent("{}", Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns true while the server reports "pending" or "processing", false on 404 or any other
    /// status value, and null when the answer is unknown (a non-success status, a network error or
    /// a timeout), so callers can tell "gone" from "could not check".
    /// </summary>
    public async Task<bool?> IsRenderJobActiveAsync(string id)
    {
        try
        {
            using var response = await _httpClient.GetAsync($"{_baseUrl}/api/render/{id}/status");
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return false;
            if (!response.IsSuccessStatusCode)
                return null;

            var state = await response.Content.ReadFromJsonAsync<RenderJobState>();
            return state?.Status == "pending" || state?.Status == "processing";
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends the file in sequential 1 MiB chunks and returns the server's response to the final
    /// chunk. For a 2.5 MiB file (2621440 bytes) chunks go at offsets 0, 1048576 and 2097152, and
    /// only the last (524288 bytes) is flagged final. An empty file sends nothing and ends in the
    /// "did not confirm" exception.
    /// </summary>
    public async Task<RenderUploadResponse> UploadRenderedFileAsync(string id, string filePath, CancellationToken cancellationToken)
    {
        const int chunkSize = 1024 * 1024;

        await using var fileStream = File.OpenRead(filePath);
        var buffer = new byte[chunkSize];
        long offset = 0;
        RenderUploadResponse? completedUpload = null;

        while (offset < fileStream.Length)
        {
            var bytesRead = await fileStream.ReadAsync(buffer.AsMemory(0, chunkSize), cancellationToken);
            if (bytesRead == 0)
                break;

            // The final flag comes from reaching the file length, not from a short read.
            var isFinalChunk = offset + bytesRead == fileStream.Length;
            var uploadResponse = await UploadChunkWithRetryAsync(
                id,
                buffer,
                bytesRead,
                offset,
                isFinalChunk,
                cancellationToken);

            // Non-final chunks return null, so only a confirmed final chunk sets the result.
            completedUpload = uploadResponse ?? completedUpload;

            offset += bytesRead;
        }

        return completedUpload ?? throw new InvalidOperationException("The server did not confirm the completed video upload");
    }

    /// <summary>
    /// Tries one chunk up to five times. Returns null for an accepted non-final chunk and the
    /// upload response for an accepted final chunk. A response that does not parse or does not
    /// match the expected byte count is wrapped and thrown at once, without retrying.
    /// </summary>
    private async Task<RenderUploadResponse?> UploadChunkWithRetryAsync(
        string id,
        byte[] buffer,
        int bytesRead,
        long offset,
        bool isFinalChunk,
        CancellationToken cancellationToken)
    {
        const int maxAttempts = 5;
        Exception? lastError = null;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // The payload carries the chunk's starting offset so the server can place it and
                // reject out-of-order data.
                var request = new
                {
                    offset = offset,
                    finalChunk = isFinalChunk,
                    contentBase64 = Convert.ToBase64String(buffer, 0, bytesRead)
                };
                using var content = new StringContent(
                    JsonSerializer.Serialize(request),
                    Encoding.UTF8,
                    "application/json");
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/render/{id}/upload")
                {
                    Content = content
                };

                using var response = await _httpClient.SendAsync(
                    httpRequest,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);
                // The body is read in full before the status is checked because the error paths
                // below include it or parse it.
                var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    RenderUploadResponse? uploadResponse;
                    try
                    {
                        uploadResponse = JsonSerializer.Deserialize<RenderUploadResponse>(
                            responseBody,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch (JsonException ex)
                    {
                        throw new InvalidOperationException(
                            "The SignageTube server returned a web page instead of an upload response. Update and restart the Application server so it matches this Render Service version.",
                            ex);
                    }

                    // The reported byte count must equal the end of this chunk and the completion
                    // flag must match; e.g. a 1048576-byte chunk at offset 1048576 must report
                    // 2097152.
                    if (uploadResponse == null || uploadResponse.UploadedBytes != offset + bytesRead || uploadResponse.Complete != isFinalChunk)
                    {
                        throw new InvalidOperationException(
                            "The SignageTube Application server returned an invalid upload response. Update and restart the Application server so it matches this Render Service version.");
                    }

                    return isFinalChunk ? uploadResponse : null;
                }

                // A 409 whose expectedOffset already equals the end of this chunk means the server
                // holds these bytes, for instance from an earlier attempt whose reply was lost, so
                // it counts as success and nothing is resent.
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict
                    && TryReadExpectedOffset(responseBody, out var alreadyUploadedOffset)
                    && alreadyUploadedOffset == offset + bytesRead)
                {
                    if (!isFinalChunk)
                        return null;
                    var heldUpload = JsonSerializer.Deserialize<RenderUploadResponse>(
                        responseBody,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A held final chunk counts as done only if the conflict body includes a
                    // rendered file URL; otherwise null is returned and the caller raises its "did
                    // not confirm" error.
                    return string.IsNullOrEmpty(heldUpload?.RenderedFileUrl) ? null : heldUpload;
                }

                // The exception thrown here is caught by the filters below: before the last
                // attempt it is stored and retried, and on the last attempt it is wrapped with the
                // offset and attempt count.
                if (!IsTransientStatusCode(response.StatusCode) || attempt == maxAttempts)
                    throw new HttpRequestException($"Server returned {(int)response.StatusCode} {response.ReasonPhrase}: {responseBody}");

                lastError = new HttpRequestException($"Server returned {(int)response.StatusCode} {response.ReasonPhrase}");
            }
            catch (Exception ex) when (attempt < maxAttempts && (ex is HttpRequestException or IOException or TaskCanceledException))
            {
                lastError = ex;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Rendered video upload failed at {offset / 1024 / 1024} MB after {attempt} attempt(s): {GetExceptionMessage(ex)}",
                    ex);
            }

            // Back-off grows linearly: 500, 1000, 1500 and 2000 ms after attempts one to four;
            // cancellation during the wait ends the upload.
            await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), cancellationToken);
        }

        throw new InvalidOperationException(
            $"Rendered video upload failed at {offset / 1024 / 1024} MB after {maxAttempts} attempts: {GetExceptionMessage(lastError ?? new Exception("Unknown upload error"))}",
            lastError);
    }

    /// <summary>
    /// Returns false for a body that is not JSON, has no expectedOffset, or holds a value that does
    /// not fit in a long.
    /// </summary>
    private static bool TryReadExpectedOffset(string responseBody, out long expectedOffset)
    {
        expectedOffset = 0;
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            return document.RootElement.TryGetProperty("expectedOffset", out var value)
                && value.TryGetInt64(out expectedOffset);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only 408, 429, 502, 503 and 504 are treated as transient.
    /// </summary>
    private static bool IsTransientStatusCode(System.Net.HttpStatusCode statusCode)
    {
        return statusCode == System.Net.HttpStatusCode.RequestTimeout
            || statusCode == System.Net.HttpStatusCode.TooManyRequests
            || statusCode == System.Net.HttpStatusCode.BadGateway
            || statusCode == System.Net.HttpStatusCode.ServiceUnavailable
            || statusCode == System.Net.HttpStatusCode.GatewayTimeout;
    }

    /// <summary>
    /// Joins the exception chain from outer to inner, e.g. "A -&gt; B", skipping messages already
    /// seen so repeated wrapper text appears once.
    /// </summary>
    private static string GetExceptionMessage(Exception exception)
    {
        var messages = new List<string>();
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (!messages.Contains(current.Message))
                messages.Add(current.Message);
        }
        return string.Join(" -> ", messages);
    }

    public async Task MarkCompletedAsync(string id, string renderedFileUrl, int renderedFileSize, int renderDurationMs, int videoDurationMs, int slideCount)
    {
        var completeData = new { renderedFileUrl, renderedFileSize, renderDurationMs, videoDurationMs, slideCount };
        var response = await _httpClient.PostAsync(
            $"{_baseUrl}/api/render/{id}/complete",
            new StringContent(JsonSerializer.Serialize(completeData), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    public async Task MarkFailedAsync(string id, string errorMessage)
    {
        var failData = new { errorMessage };
        var response = await _httpClient.PostAsync(
            $"{_baseUrl}/api/render/{id}/fail",
            new StringContent(JsonSerializer.Serialize(failData), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Logging is best effort: errors are swallowed and the response status is ignored, so a
    /// failing log endpoint never interrupts a render.
    /// </summary>
    public async Task SendLogAsync(string level, string message, string? renderQueueId = null)
    {
        try
        {
            var logData = new { level, message, renderQueueId };
            await _httpClient.PostAsync($"{_baseUrl}/api/render/log",
                new StringContent(JsonSerializer.Serialize(logData), Encoding.UTF8, "application/json"));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null on any non-success status or when the response has no FolderGuid; unlike the
    /// other getters it does not throw on HTTP errors.
    /// </summary>
    public async Task<string?> GetCompanyStoragePathAsync(string companyId)
    {
        var response = await _httpClient.GetAsync($"{_baseUrl}/api/render/company/{companyId}/storage-path");
        if (!response.IsSuccessStatusCode) return null;
        
        var data = await response.Content.ReadFromJsonAsync<CompanyStorageResponse>();
        return data?.FolderGuid;
    }
}

public class CompanyStorageResponse
{
    public string? FolderGuid { get; set; }
}

/// <summary>
/// Read case-insensitively from the upload endpoint; UploadedBytes and Complete are checked after
/// every chunk.
/// </summary>
public class RenderUploadResponse
{
    public string RenderedFileUrl { get; set; } = "";
    public int RenderedFileSize { get; set; }
    public long UploadedBytes { get; set; }
    public bool Complete { get; set; }
}

public class RenderJobState
{
    public string Status { get; set; } = "";
}
