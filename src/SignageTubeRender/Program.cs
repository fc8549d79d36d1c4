/*
 * Runs a console render worker: after checking the server and API key given as arguments, it
 * fetches pending render items every ten seconds and processes each in turn until Ctrl+C.
 */
using SignageTubeRender.Services;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: SignageTubeRender <server-url> <api-key>");
    return 1;
}

var serverUrl = ApiService.NormalizeBaseUrl(args[0]);
var api = new ApiService(serverUrl, args[1]);
if (!await api.TestConnectionAsync())
{
    Console.Error.WriteLine($"Cannot reach the SignageTube server at {serverUrl} with this API key.");
    return 1;
}

var renderService = new RenderService(api, (level, message, renderQueueId) =>
{
    Console.WriteLine($"[{level}] {message}");
    // Waits for the log upload so each message reaches the server before processing continues.
    api.SendLogAsync(level, message, renderQueueId).Wait();
});

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Stops the process from terminating, so the loop ends and the program returns 0.
    e.Cancel = true;
    stop.Cancel();
};

Console.WriteLine($"Connected to {serverUrl}; polling for render jobs every 10 seconds (Ctrl+C stops).");
while (!stop.IsCancellationRequested)
{
    try
    {
        foreach (var item in await api.GetPendingRenderItemsAsync())
            await renderService.ProcessItemAsync(item);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"[ERROR] Polling the server failed: {ex.Message}");
    }

    try
    {
        await Task.Delay(TimeSpan.FromSeconds(10), stop.Token);
    }
    catch (OperationCanceledException)
    {
    }
}

return 0;
