/*
 * Renders one queued PowerPoint upload into an MP4 and reports the outcome back through
 * ApiService. ProcessItemAsync runs the steps in order: it marks the job started, downloads the
 * source to a temp folder, exports it with PowerPoint's own CreateVideo on a dedicated STA thread,
 * checks the output, reads its duration from the MP4 movie header, uploads it and marks the job
 * completed. A companion monitor polls the server once a second and cancels a shared
 * CancellationTokenSource when the job is no longer active, which stops the download, the export
 * wait or the upload. The export thread records which POWERPNT process it started, so only that
 * instance is quit afterward. Deletion of the temp files is attempted whatever the outcome.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using SignageTubeRender.Models;
using System.Threading;
using System.Threading.Tasks;

namespace SignageTubeRender.Services
{
    /// <summary>
    /// The shared _currentRenderQueueId means log tagging is only correct while a single item is
    /// processed at a time.
    /// </summary>
    public class RenderService
    {
        private readonly ApiService _api;
        /// <summary>
        /// Log sink receiving level, message and the current queue id, in that order.
        /// </summary>
        private readonly Action<string, string, string> _log;
        /// <summary>
        /// Id of the item being processed, attached to every log line; null between items.
        /// </summary>
        private string? _currentRenderQueueId;
        /// <summary>
        /// All source and output files are written into this per-user temp subfolder, named by
        /// queue id.
        /// </summary>
        private readonly string _tempPath;
        /// <summary>
        /// Used only for downloading source files; uploads go through ApiService.
        /// </summary>
        private readonly HttpClient _httpClient;

        public RenderService(ApiService api, Action<string, string, string> log)
        {
            _api = api;
            _log = log;
            _tempPath = Path.Combine(Path.GetTempPath(), "SignageTubeRender");
            _httpClient = new HttpClient();

            // Created once here because files are later written directly into the folder, so it
            // must exist before the first download.
            if (!Directory.Exists(_tempPath))
                Directory.CreateDirectory(_tempPath);
        }

        /// <summary>
        /// Returns true when the video was uploaded and marked completed, and null when the server
        /// cancelled the job. It returns false after any other failure, which is reported to the
        /// server unless the job is already inactive.
        /// </summary>
        public async Task<bool?> ProcessItemAsync(RenderQueueItem item)
        {
            // Set first so every Log call below, including those from the export thread, is tagged
            // with this job.
            _currentRenderQueueId = item.Id;
            // Display name used only in log messages; the upload itself sends the temp file.
            var fileName = Path.GetFileNameWithoutExtension(item.OriginalFileName) + ".mp4";
            var stopwatch = Stopwatch.StartNew();
            string? pptxPath = null;
            string? tempOutputPath = null;
            // Shared by the monitor and every cancellable step. It is disposed when the method
            // exits, after the finally block has cancelled it and awaited the monitor.
            using var cancellationSource = new CancellationTokenSource();
            // Started without awaiting so polling runs alongside the render; it is awaited only in
            // the finally block.
            var monitorTask = MonitorCancellationAsync(item.Id, cancellationSource);

            try
            {
                // Not given the token, so a cancellation arriving during this call takes effect at
                // the download.
                await _api.MarkProcessingStartedAsync(item.Id);

                // Download PowerPoint source – exactly as uploaded
                pptxPath = Path.Combine(_tempPath, item.Id + ".pptx");
                // A non-success HTTP status throws inside the download and is reported through the
                // general failure path.
                await DownloadFileAsync(item.OriginalFileUrl, pptxPath, cancellationSource.Token);
                Log("INFO", $"Downloaded PowerPoint file ({new FileInfo(pptxPath).Length / 1024} KB)");

                // Render in an attempt-specific temporary file so transient player/firewall
                // locks cannot permanently block the stable per-source render job.
                tempOutputPath = Path.Combine(_tempPath, $"{item.Id}-{Guid.NewGuid():N}.mp4");

                Log("INFO", "Creating native PowerPoint video with timings, transitions, animations, narration, audio, and embedded media...");
                // Completes only when the STA export thread sets the result, so this await does
                // not block while PowerPoint renders.
                int slideCount = await CreateNativePowerPointVideoAsync(
                    pptxPath,
                    tempOutputPath,
                    cancellationSource.Token);

                // A fresh FileInfo reads the file state after the export thread has confirmed a
                // stable length.
                var outputFile = new FileInfo(tempOutputPath);
                if (!outputFile.Exists || outputFile.Length == 0)
                    throw new Exception("Video creation failed - output file is empty or missing");

                Log("INFO", $"Rendered as {fileName} ({outputFile.Length / 1024} KB)");

                // 0 means the moov/mvhd boxes were missing or unusable; the zero is still sent to
                // MarkCompletedAsync.
                var videoDurationMs = ReadMp4DurationMilliseconds(tempOutputPath);
                if (videoDurationMs > 0)
                    Log("INFO", $"Video duration: {TimeSpan.FromMilliseconds(videoDurationMs):hh\\:mm\\:ss}");
                else
                    Log("WARN", "PowerPoint completed the video, but its duration metadata could not be read");

                Log("INFO", "Uploading rendered video to SignageTube...");
                // Uploads the attempt-specific temp file; the returned URL and size are forwarded
                // unchanged to MarkCompletedAsync.
                var upload = await _api.UploadRenderedFileAsync(
                    item.Id, tempOutputPath, cancellationSource.Token);
                Log("INFO", $"Uploaded rendered video: {fileName}");

                // The elapsed time covers the whole job, including download, export and upload,
                // not just PowerPoint's render.
                stopwatch.Stop();
                await _api.MarkCompletedAsync(
                    item.Id, upload.RenderedFileUrl, upload.RenderedFileSize,
                    (int)stopwatch.ElapsedMilliseconds,
                    videoDurationMs,
                    slideCount);

                return true;
            }
            catch (OperationCanceledException) when (cancellationSource.IsCancellationRequested)
            {
                // The filter limits this branch to cancellations from this job's own source; any
                // other OperationCanceledException falls through to the failure handler.
                Log("INFO", "Rendering cancelled by an administrator");
                // Null tells the caller nothing more is reported, since the server already
                // considers the job inactive.
                return null;
            }
            catch (Exception ex)
            {
                Log("ERROR", $"Rendering failed: {ex.Message}");
                // A failure can coincide with a cancellation the monitor has not yet seen. Only an
                // explicit false skips the report, so an indeterminate null answer still marks the
                // job failed.
                var activeAfterFailure = await _api.IsRenderJobActiveAsync(item.Id);
                if (activeAfterFailure != false)
                    await _api.MarkFailedAsync(item.Id, ex.Message);
                return false;
            }
            finally
            {
                // Stop the companion monitor and its HTTP probe as soon as this routine
                // leaves processing, including the early-return paths taken after a
                // cancellation or failure confirmation.
                cancellationSource.Cancel();
                // Cancelling ends the monitor's Task.Delay with an OperationCanceledException,
                // which is expected and swallowed here.
                try
                {
                    await monitorTask;
                }
                catch (OperationCanceledException)
                {
                }
                // Deletion errors are swallowed inside CleanupTempFiles, so cleanup never replaces
                // the return value chosen above.
                CleanupTempFiles(pptxPath, tempOutputPath);
                // Cleared so messages logged between items carry no queue id.
                _currentRenderQueueId = null;
            }
        }

        /// <summary>
        /// All messages pass through here so they carry the queue id current at the moment of the
        /// call.
        /// </summary>
        private void Log(string level, string message)
        {
            _log(level, message, _currentRenderQueueId);
        }

        /// <summary>
        /// Polls every second until the shared source is cancelled, either by this loop or by the
        /// finally block in ProcessItemAsync.
        /// </summary>
        private async Task MonitorCancellationAsync(string id, CancellationTokenSource cancellationSource)
        {
            while (!cancellationSource.IsCancellationRequested)
            {
                // Throws OperationCanceledException when the source is cancelled during the wait;
                // ProcessItemAsync swallows it when awaiting this task.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationSource.Token);
                // Only an explicit false means the operator cancelled and the server moved
                // the job back to pending. A transport failure (null) is indeterminate.
                var stillActive = await _api.IsRenderJobActiveAsync(id);
                if (stillActive == false)
                {
                    // This cancellation makes in-flight steps throw while IsCancellationRequested
                    // is true, which selects the administrator-cancelled branch.
                    cancellationSource.Cancel();
                    return;
                }
            }
        }

        /// <summary>
        /// Writes the whole response to destinationPath, creating or overwriting the file; a
        /// cancelled token aborts the request or the copy.
        /// </summary>
        private async Task DownloadFileAsync(string url, string destinationPath, CancellationToken cancellationToken)
        {
            using var response = await _httpClient.GetAsync(_api.ResolveUrl(url), cancellationToken);
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var fileStream = File.Create(destinationPath);
            await stream.CopyToAsync(fileStream, cancellationToken);
        }

        /// <summary>
        /// Runs PowerPoint automation on its own STA thread. The returned task yields the slide
        /// count on success and carries the exception on failure, including
        /// OperationCanceledException and TimeoutException.
        /// </summary>
        private Task<int> CreateNativePowerPointVideoAsync(
            string pptxPath,
            string outputPath,
            CancellationToken cancellationToken)
        {
            // RunContinuationsAsynchronously keeps the awaiting code in ProcessItemAsync from
            // running inline on the STA thread when the result is set.
            var completion = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                dynamic? application = null;
                dynamic? presentations = null;
                dynamic? presentation = null;
                OwnedPowerPointProcess? ownedProcess = null;

                try
                {
                    // Snapshot taken before activation so IdentifyOwnedPowerPointProcess can tell
                    // a newly started instance from one already running.
                    var processesBeforeActivation = CapturePowerPointProcessIds();
                    Type powerPointType = Type.GetTypeFromProgID("PowerPoint.Application")
                        ?? throw new InvalidOperationException("Microsoft PowerPoint is not installed");
                    application = Activator.CreateInstance(powerPointType)
                        ?? throw new InvalidOperationException("Microsoft PowerPoint could not be started");
                    // Null when ownership cannot be proved; alerts are then left unchanged and the
                    // instance is not quit at the end.
                    ownedProcess = IdentifyOwnedPowerPointProcess(application, processesBeforeActivation);

                    // SignageTube does not rely on PowerPoint showing this window. Suppressing
                    // alerts also prevents modal compatibility or recovery prompts from waiting
                    // on a hidden desktop indefinitely.
                    if (ownedProcess != null)
                        application.DisplayAlerts = Microsoft.Office.Interop.PowerPoint.PpAlertLevel.ppAlertsNone;

                    // Read-only, not untitled, without a window.
                    presentations = application.Presentations;
                    // The Open arguments follow Office's convention of -1 for true and 0 for
                    // false.
                    presentation = presentations.Open(
                        pptxPath,
                        -1,
                        0,
                        0);

                    // The count arrives untyped through dynamic, hence the explicit cast; an empty
                    // deck fails before any export starts.
                    int slideCount = (int)presentation.Slides.Count;
                    if (slideCount == 0)
                        throw new InvalidOperationException("PowerPoint presentation contains no slides");

                    // Manual-only slides need timed advancement for unattended export.
                    // Keep existing timed advancement and animation timings.
                    var patchedSlides = ApplyManualSlideTimings(presentation);
                    // These changes stay in memory only, because the presentation was opened
                    // read-only and is marked saved before closing.
                    if (patchedSlides > 0)
                        Log("INFO", string.Format("Applied 20-second timed advance to {0} visible manual-only slides for video export.", patchedSlides));

                    // Never execute an authored WithPrevious effect behind an earlier on-click
                    // effect. For example, a button-triggered video followed by text that is
                    // configured to start automatically would otherwise appear immediately.
                    int normalizedEffects = SignageTubePowerPoint.AutomaticAnimationPolicy.Apply(presentation);
                    if (normalizedEffects > 0)
                        Log("INFO", $"Prepared {normalizedEffects} click-triggered animations for unattended video export (in memory; authored delays retained).");

                    // Timings and narrations, 5-second default slide duration, 1080 lines,
                    // 30 frames per second, quality 85.
                    presentation.CreateVideo(
                        outputPath,
                        -1,
                        5,
                        1080,
                        30,
                        85);

                    // CreateVideo is asynchronous. Keep the dedicated automation thread alive
                    // until PowerPoint reports completion or automatic cancellation.
                    var timeout = TimeSpan.FromMinutes(Math.Max(10, slideCount * 2));
                    // Example: 3 slides give Math.Max(10, 6) = 10 minutes, and 12 slides give 24
                    // minutes.
                    var deadline = DateTime.UtcNow + timeout;
                    var nextStatusLog = DateTime.UtcNow;
                    // Starts with CreateVideoStatus and switches permanently to file polling after
                    // the first COM or binder error.
                    bool useComStatus = true;
                    bool statusFallbackLogged = false;
                    // -1 can never match a real length, so the first successful measurement only
                    // records a baseline.
                    long lastFileLength = -1;
                    int stableFileMeasurements = 0;

                    while (true)
                    {
                        // Checked every second, so a cancellation ends the wait within about a
                        // second; the finally block then closes the presentation.
                        cancellationToken.ThrowIfCancellationRequested();

                        Microsoft.Office.Interop.PowerPoint.PpMediaTaskStatus? status = null;
                        if (useComStatus)
                        {
                            try
                            {
                                // Dynamic property read; the cast maps PowerPoint's integer status
                                // onto the interop enum.
                                status = (Microsoft.Office.Interop.PowerPoint.PpMediaTaskStatus)presentation.CreateVideoStatus;
                            }
                            catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                            {
                                // Some Office servicing builds reject CreateVideoStatus. Retain
                                // full COM automation and use the save-released MP4 as the
                                // completion signal for the remainder of this export.
                                useComStatus = false;
                                if (!statusFallbackLogged)
                                {
                                    Log("WARN", "PowerPoint video status is unavailable (" + ex.Message + "). Monitoring the MP4 file instead.");
                                    statusFallbackLogged = true;
                                }
                            }
                        }

                        // In fallback mode status stays null, so neither comparison matches and
                        // only the file checks below can end the loop.
                        if (status == Microsoft.Office.Interop.PowerPoint.PpMediaTaskStatus.ppMediaTaskStatusDone)
                            break;
                        if (status == Microsoft.Office.Interop.PowerPoint.PpMediaTaskStatus.ppMediaTaskStatusFailed)
                            throw new InvalidOperationException("PowerPoint reported that native video export failed");
                        if (!useComStatus)
                        {
                            // A length is reported only when the file can be opened exclusively,
                            // meaning PowerPoint no longer holds it.
                            if (TryGetReleasedFileLength(outputPath, out long currentLength))
                            {
                                if (currentLength == lastFileLength)
                                {
                                    stableFileMeasurements++;
                                    // Example: readings of locked, 900, then five more 900s. The
                                    // first 900 sets the baseline, and the five equal readings
                                    // that follow, about six seconds in all, end the loop.
                                    if (stableFileMeasurements >= 5)
                                        break;
                                }
                                else
                                {
                                    lastFileLength = currentLength;
                                    stableFileMeasurements = 0;
                                }
                            }
                            else
                            {
                                // Any locked or empty reading restarts the count, so the five
                                // matches must be consecutive.
                                stableFileMeasurements = 0;
                            }
                        }

                        // Checked after the status and file tests, so a completion seen on the
                        // last iteration still wins over the deadline.
                        if (DateTime.UtcNow >= deadline)
                            throw new TimeoutException($"PowerPoint video export did not finish within {timeout.TotalMinutes:0} minutes");
                        // Status is logged on the first iteration and then at most every 15
                        // seconds.
                        if (useComStatus && DateTime.UtcNow >= nextStatusLog)
                        {
                            Log("INFO", $"PowerPoint video export status: {status}");
                            nextStatusLog = DateTime.UtcNow.AddSeconds(15);
                        }

                        Thread.Sleep(1000);
                    }

                    // A cancellation raised after the loop ended is still honoured before waiting
                    // on the file.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Runs in both modes, so a COM "done" status is also confirmed by a stable
                    // file length before the task completes.
                    WaitForCompletedOutput(outputPath);
                    completion.TrySetResult(slideCount);
                }
                catch (Exception ex)
                {
                    // Every failure, including cancellation and timeout, reaches the awaiting
                    // ProcessItemAsync through this call; the task's outcome can be set only once.
                    completion.TrySetException(ex);
                }
                finally
                {
                    try
                    {
                        // This is a throwaway render copy. Mark it saved before closing so
                        // PowerPoint does not show a save prompt.
                        if (presentation != null)
                        {
                            // -1 is true in Office's convention; a failure here only logs a
                            // warning, and Close is still attempted.
                            try { presentation.Saved = -1; } catch (Exception ex) { Log("WARN", "Could not mark export presentation as saved: " + ex.Message); }
                            presentation.Close();
                        }
                    }
                    catch
                    {
                        // The temporary presentation is intentionally disposable.
                    }
                    // Released even if Close failed, and before the application object.
                    ReleaseComObject(presentation);
                    ReleaseComObject(presentations);
                    try
                    {
                        // Quit is attempted only for the instance this thread started; PowerPoint
                        // processes that existed before activation are left running.
                        if (application != null)
                            QuitOwnedPowerPointApplication(application, ownedProcess);
                    }
                    catch
                    {
                        // Closing automation must not mask the render result or exception.
                    }
                    // Released last, after any Quit, so the wrapper is still usable inside
                    // QuitOwnedPowerPointApplication.
                    ReleaseComObject(application);
                }
            })
            {
                // Background so a stuck export thread does not keep the host process alive at
                // shutdown.
                IsBackground = true,
                Name = "SignageTube PowerPoint Video Export"
            };

            // Must be set before Start; Office COM automation objects are apartment-threaded.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }

        /// <summary>
        /// Returns true only when the file opens with FileShare.None and has a nonzero length;
        /// sharing conflicts, a missing file and access errors all yield false.
        /// </summary>
        private static bool TryGetReleasedFileLength(string outputPath, out long length)
        {
            length = 0;
            try
            {
                // FileShare.None fails while any other handle to the file is open, so success
                // means PowerPoint has released it.
                using var stream = new FileStream(
                    outputPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.None);
                length = stream.Length;
                return length > 0;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Waits up to two minutes for the output length to stay unchanged across four one-second
        /// readings, and throws IOException if it never settles.
        /// </summary>
        private static void WaitForCompletedOutput(string outputPath)
        {
            long lastLength = -1;
            int stableSeconds = 0;
            var deadline = DateTime.UtcNow.AddMinutes(2);

            // A stable file length prevents truncated MP4 uploads when the media-task
            // status changes before PowerPoint has finished writing the file.
            while (DateTime.UtcNow < deadline)
            {
                if (File.Exists(outputPath))
                {
                    long length = new FileInfo(outputPath).Length;
                    // Example: lengths 4000, 5200, 5200, 5200, 5200. The first 5200 becomes the
                    // baseline, and three further equal readings raise stableSeconds to 3, so the
                    // method returns.
                    if (length > 0 && length == lastLength)
                    {
                        stableSeconds++;
                        if (stableSeconds >= 3)
                            return;
                    }
                    else
                    {
                        stableSeconds = 0;
                        lastLength = length;
                    }
                }

                Thread.Sleep(1000);
            }

            // Also reached when the file never appears.
            throw new IOException("PowerPoint finished export, but the MP4 file was not finalized");
        }

        /// <summary>
        /// FinalReleaseComObject drops every reference the runtime wrapper holds; null and non-COM
        /// values are ignored.
        /// </summary>
        private static void ReleaseComObject(object? value)
        {
            if (value != null && Marshal.IsComObject(value))
                Marshal.FinalReleaseComObject(value);
        }

        /// <summary>
        /// Captures the PowerPoint processes that existed before this service activated
        /// its automation executable, so an operator's own PowerPoint is never identified
        /// as the automation process.
        /// </summary>
        private static HashSet<int> CapturePowerPointProcessIds()
        {
            var ids = new HashSet<int>();
            foreach (var process in Process.GetProcessesByName("POWERPNT"))
            {
                // Each Process is disposed once its Id is read; only the numbers are kept.
                using (process)
                    ids.Add(process.Id);
            }
            return ids;
        }

        /// <summary>
        /// Identifies the POWERPNT process that owns the application window, provided it
        /// was started after the given snapshot of existing PowerPoint processes.
        /// </summary>
        private static OwnedPowerPointProcess? IdentifyOwnedPowerPointProcess(
            dynamic application,
            HashSet<int> processesBeforeActivation)
        {
            try
            {
                // HWND arrives as a dynamic value and is converted through Int64 into a handle; a
                // zero handle leaves no window to trace.
                IntPtr applicationWindow = new IntPtr(Convert.ToInt64(application.HWND));
                if (applicationWindow == IntPtr.Zero)
                    return null;

                // Win32 call that fills in the id of the process that created the window.
                GetWindowThreadProcessId(applicationWindow, out uint processId);
                // Ids present before activation belong to instances this service did not start, so
                // they are never claimed.
                if (processId == 0 || processesBeforeActivation.Contains(checked((int)processId)))
                    return null;

                using var process = Process.GetProcessById(checked((int)processId));
                if (!string.Equals(process.ProcessName, "POWERPNT", StringComparison.OrdinalIgnoreCase) ||
                    process.HasExited)
                {
                    return null;
                }

                // The start time is stored with the id so a later check can detect that the id was
                // reused by another process.
                return new OwnedPowerPointProcess(process.Id, process.StartTime.ToUniversalTime());
            }
            catch
            {
                // Any failure, including a checked overflow or a process that has exited, is
                // treated as not owned.
                return null;
            }
        }

        /// <summary>
        /// Quits PowerPoint through COM only when this service started the process and
        /// no presentations remain open in it.
        /// </summary>
        private static void QuitOwnedPowerPointApplication(dynamic application, OwnedPowerPointProcess? owned)
        {
            if (owned is null)
                return;

            // GetProcessById throws when no process has that id; the caller's catch absorbs it,
            // and PowerPoint is not quit.
            using var process = Process.GetProcessById(owned.Id);
            // Still running, same start time and still POWERPNT must all hold; any mismatch means
            // the id now belongs to a different process.
            if (process.HasExited ||
                process.StartTime.ToUniversalTime() != owned.StartTimeUtc ||
                !string.Equals(process.ProcessName, "POWERPNT", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            dynamic? presentations = null;
            try
            {
                presentations = application.Presentations;
                // A presentation that is still open keeps the instance running.
                if ((int)presentations.Count == 0)
                    application.Quit();
            }
            finally
            {
                ReleaseComObject(presentations);
            }
        }

        /// <summary>
        /// Applies the preview player's deterministic timed advancement to every visible
        /// manual-only slide without saving the original presentation.
        /// </summary>
        private static int ApplyManualSlideTimings(dynamic presentation)
        {
            dynamic? slides = null;
            int patched = 0;

            try
            {
                // COM slide collections are 1-based, hence the loop from 1 to count.
                slides = presentation.Slides;
                int count = (int)slides.Count;

                for (int slideNumber = 1; slideNumber <= count; slideNumber++)
                {
                    dynamic? slide = null;
                    dynamic? transition = null;

                    try
                    {
                        slide = slides[slideNumber];
                        transition = slide.SlideShowTransition;

                        int hidden = (int)transition.Hidden;
                        int advanceOnClick = (int)transition.AdvanceOnClick;
                        int advanceOnTime = (int)transition.AdvanceOnTime;

                        // The decision rule lives in SlideAdvancePolicy; the three values are
                        // Office tri-state integers passed as read.
                        if (!SlideAdvancePolicy.NeedsTimedAdvance(
                            hidden,
                            advanceOnClick,
                            advanceOnTime))
                        {
                            continue;
                        }

                        // 20 seconds per patched slide; AdvanceOnClick 0 and AdvanceOnTime -1 make
                        // the slide advance on the timer only.
                        transition.AdvanceTime = 20f;
                        transition.AdvanceOnClick = 0;
                        transition.AdvanceOnTime = -1;
                        patched++;
                    }
                    finally
                    {
                        // This finally also runs on continue, so skipped slides release their COM
                        // objects too.
                        if ((object?)transition != null && Marshal.IsComObject((object)transition))
                            Marshal.ReleaseComObject((object)transition);
                        if ((object?)slide != null && Marshal.IsComObject((object)slide))
                            Marshal.ReleaseComObject((object)slide);
                    }
                }

                return patched;
            }
            finally
            {
                if ((object?)slides != null && Marshal.IsComObject((object)slides))
                    Marshal.ReleaseComObject((object)slides);
            }
        }

        private static int ReadMp4DurationMilliseconds(string filePath)
        {
            // Opens the finished file read-only and searches its boxes from the start for moov.
            using var stream = File.OpenRead(filePath);
            return ReadMp4DurationMilliseconds(stream, stream.Length);
        }

        /// <summary>
        /// Walks ISO base media boxes from the current position up to boundary. It returns
        /// milliseconds from the first usable mvhd, or 0 when none is found or a box header is
        /// invalid.
        /// </summary>
        private static int ReadMp4DurationMilliseconds(Stream stream, long boundary)
        {
            // Eight bytes are the smallest box header: a 32-bit size plus a four-character type.
            while (stream.Position + 8 <= boundary)
            {
                long boxStart = stream.Position;
                uint size32 = ReadUInt32BigEndian(stream);

                byte[] typeBytes = new byte[4];
                if (stream.Read(typeBytes, 0, 4) != 4)
                    return 0;
                string type = Encoding.ASCII.GetString(typeBytes);

                // A size32 of 1 means a 64-bit size follows the type, giving a 16-byte header; 0
                // means the box runs to boundary.
                long boxSize = size32;
                if (size32 == 1)
                    boxSize = unchecked((long)ReadUInt64BigEndian(stream));
                else if (size32 == 0)
                    boxSize = boundary - boxStart;

                long headerSize = stream.Position - boxStart;
                // Rejects sizes smaller than their own header or reaching past the parent, which
                // would move the position backward or outside the enclosing box.
                if (boxSize < headerSize || boxStart + boxSize > boundary)
                    return 0;

                long boxEnd = boxStart + boxSize;
                // moov is the only container entered; every other box is skipped whole.
                if (type == "moov")
                {
                    // If moov holds no usable mvhd, the search continues after moov's end.
                    int nested = ReadMp4DurationMilliseconds(stream, boxEnd);
                    if (nested > 0)
                        return nested;
                }
                else if (type == "mvhd")
                {
                    int version = stream.ReadByte();
                    if (version < 0)
                        return 0;

                    // Version 1 stores 64-bit creation time, modification time and duration;
                    // version 0 stores them in 32 bits.
                    stream.Position += 3; // flags
                    ulong timescale;
                    ulong duration;
                    if (version == 1)
                    {
                        stream.Position += 16; // creation + modification
                        timescale = ReadUInt32BigEndian(stream);
                        duration = ReadUInt64BigEndian(stream);
                    }
                    else
                    {
                        stream.Position += 8; // creation + modification
                        timescale = ReadUInt32BigEndian(stream);
                        duration = ReadUInt32BigEndian(stream);
                    }

                    if (timescale == 0)
                        return 0;
                    // Example: timescale 600 and duration 36000 give 36000 * 1000 / 600 = 60000
                    // ms; results beyond int.MaxValue are clamped.
                    return (int)Math.Min(
                        int.MaxValue,
                        Math.Round(duration * 1000.0 / timescale));
                }

                // Moves to the next sibling regardless of how much of this box was read.
                stream.Position = boxEnd;
            }

            return 0;
        }

        private static uint ReadUInt32BigEndian(Stream stream)
        {
            Span<byte> bytes = stackalloc byte[4];
            // ReadExactly throws EndOfStreamException if fewer than four bytes remain.
            stream.ReadExactly(bytes);
            return BinaryPrimitives.ReadUInt32BigEndian(bytes);
        }

        private static ulong ReadUInt64BigEndian(Stream stream)
        {
            Span<byte> bytes = stackalloc byte[8];
            stream.ReadExactly(bytes);
            return BinaryPrimitives.ReadUInt64BigEndian(bytes);
        }

        /// <summary>
        /// Deletes the source and output files if present; any error is swallowed so cleanup never
        /// changes the job's result.
        /// </summary>
        private void CleanupTempFiles(string? pptxPath, string? outputPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(pptxPath) && File.Exists(pptxPath))
                    File.Delete(pptxPath);
                if (!string.IsNullOrEmpty(outputPath) && File.Exists(outputPath))
                    File.Delete(outputPath);
            }
            catch
            {
                // Ignore cleanup errors
            }
        }

        /// <summary>
        /// Pairs a process id with its start time so ownership holds only while both still match.
        /// </summary>
        private sealed record OwnedPowerPointProcess(int Id, DateTime StartTimeUtc);

        /// <summary>
        /// Win32 declaration used by IdentifyOwnedPowerPointProcess; the returned thread id is
        /// ignored.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
    }
}
