/*
 * Tracks a package install in two phases, download then decompression, counting bytes for each,
 * recomputing percentages and logging speed at most once per second. Both phases feed one overall
 * percentage, weighted 70/30, that goes to a download state tracker. The expected call order is
 * StartTrackingDownload, repeated UpdateDownloadProgress, SetDownloadComplete, then
 * StartTrackingDecompression, repeated UpdateDecompressionProgress, SetDecompressionComplete.
 * Every public method holds one shared lock, so counters, timers and state updates change
 * together.
 */
using System;
using System.IO;
using System.Net;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.PackageManager.Exe.Api.DownloadCommand;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Logging;

namespace Google.Play.Games.PackageManager.Exe.Impl.DownloadCommand;

public sealed class ProgressTracker : IProgressTracker
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    // Weights for calculating overall progress
    private const double DownloadProgressWeight = 0.7;   // Download takes 70% of the total task progress

    // Dependencies
    private readonly ITimer _timer;
    private readonly IDownloadStateTracker _downloadStateTracker;

    internal Double DownloadProgressPercent { get; private set; } = 0.0;

    internal Int64 DownloadTotalBytesRead { get; private set; } = 0;
    private const Int32 ProgressUpdateIntervalSeconds = 1; // Update progress display every second
    private Int64 _previousDownloadTotalBytesRead = 0;
    private Int64 _totalFileSize;
    private RunningTimer _updateDownloadIntervalTimer = null!;

    internal Double DecompressionProgressPercent { get; private set; } = 0.0;
    internal Int64 DecompressionTotalBytesRead { get; private set; } = 0;
    private Int64 _totalDecompressedSize;
    private Int64 _previousIntervalBytesDecompressed = 0;
    private RunningTimer _updateDecompressionIntervalTimer = null!;

    /// <summary>
    /// Every public method takes this lock, and SendOverallProgressPercent only runs inside it, so
    /// calls from different threads cannot interleave counter updates and timer resets.
    /// </summary>
    private readonly Object _lock = new Object();

    public ProgressTracker(ITimer timer, IStateTracker stateTracker)
    {
        _timer = timer;
        // One download state tracker is created per instance, and all status, mode and percentage
        // updates from both phases go to it.
        _downloadStateTracker = stateTracker.CreateDownloadStateTracker();
    }

    public void SetDownloadMode(DownloadStatusState.Types.PpmDownloadMode mode)
    {
        lock (_lock)
        {
            _downloadStateTracker.SetDownloadMode(mode);
        }
    }

    public void StartTrackingDownload(DownloadContext context)
    {
        lock (_lock)
        {
            // On resume (Append) both counters start at the bytes already on disk, so the
            // percentage covers the whole file and the first speed sample counts only new bytes;
            // for example, 300 MB of a 1000 MB file on disk starts at 30%. A Create download
            // starts from zero.
            _previousDownloadTotalBytesRead =
                (context.FileMode == FileMode.Create) ? 0 : context.StartOffset;

            DownloadTotalBytesRead =
                (context.FileMode == FileMode.Create) ? 0 : context.StartOffset;

            _totalFileSize = context.TotalFileSize;
            // A total of zero or less is rejected here because every later percentage divides by
            // it.
            if (_totalFileSize <= 0)
            {
                throw new DownloadOperationException($"The totalFileSize from the Http response should greater than 0." +
                    $" It is: {_totalFileSize}");
            }

            DownloadProgressPercent = (DownloadTotalBytesRead * 100.0) / _totalFileSize;

            _downloadStateTracker.SetDownloadStatus(DownloadStatusState.Types.Status.Downloading);
            // The interval timer is only set here, so UpdateDownloadProgress must not run before
            // this method.
            _updateDownloadIntervalTimer = _timer.StartTimer();
        }
    }

    public void UpdateDownloadProgress(Int64 bytesDownloaded)
    {
        lock (_lock)
        {
            DownloadTotalBytesRead += bytesDownloaded;

            TimeSpan elapsedTime = _updateDownloadIntervalTimer.Elapsed();
            // Bytes are always added, but the percentage, the state update and the log only happen
            // once at least one second has passed since the last report; earlier calls return
            // after counting.
            if (elapsedTime.TotalSeconds < ProgressUpdateIntervalSeconds)
            {
                return;
            }

            // Speed covers only the current interval, for example 48 MB read since the last report
            // over 1.5 s gives 32 MB/s.
            double bytesPerSecond = (DownloadTotalBytesRead - _previousDownloadTotalBytesRead) / elapsedTime.TotalSeconds;

            DownloadProgressPercent = (DownloadTotalBytesRead * 100.0) / _totalFileSize;
            SendOverallProgressPercent();

            _log.Info(
                $"Progress: {DownloadProgressPercent:F1}%",
                $"({ByteSizeFormatter.SizeSuffix(DownloadTotalBytesRead)} /",
                $"{ByteSizeFormatter.SizeSuffix(_totalFileSize)}) |",
                $"Speed: {ByteSizeFormatter.SizeSuffix((Int64)bytesPerSecond)}/s"
            );

            // The timer restart and the snapshot go together, so the next interval measures only
            // bytes read after this report.
            _updateDownloadIntervalTimer = _timer.StartTimer();
            _previousDownloadTotalBytesRead = DownloadTotalBytesRead;
        }
    }

    public void SetDownloadComplete(HttpStatusCode? statusCode = null)
    {
        lock (_lock)
        {
            _downloadStateTracker.SetDownloadStatus(DownloadStatusState.Types.Status.DownloadComplete);
            // Forced to 100 even when no bytes were counted, as on the path where the file was
            // already complete and tracking never started.
            DownloadProgressPercent = 100.0; // Explicitly set to 100%

            _log.Info($"Download completed. Total bytes written to file for this run:",
                $"{ByteSizeFormatter.SizeSuffix(DownloadTotalBytesRead)}");


            // A null status means no transfer took place in this run, so the byte comparisons
            // below are skipped.
            if (statusCode is null)
            {
                _log.Info($"WPK already fully downloaded.");
            }
            else if (DownloadTotalBytesRead < _totalFileSize)
            {
                _log.Warn($"Warning: Download incomplete.",
                    $"Received {ByteSizeFormatter.SizeSuffix(DownloadTotalBytesRead)} of",
                    $"{ByteSizeFormatter.SizeSuffix(_totalFileSize)}.");
            }
            else if (DownloadTotalBytesRead > _totalFileSize && statusCode != HttpStatusCode.PartialContent)
            {
                _log.Warn($"Warning: Received more data than expected.",
                    $"Got {ByteSizeFormatter.SizeSuffix(DownloadTotalBytesRead)}, expected",
                    $"{ByteSizeFormatter.SizeSuffix(_totalFileSize)}. Possible resume issue.");
            }
        }
    }

    public void StartTrackingDecompression(Int64 totalBytesToDecompress)
    {
        lock (_lock)
        {
            // Zero or negative totals are rejected because the decompression percentage divides by
            // this value.
            if (totalBytesToDecompress <= 0)
            {
                throw new DownloadOperationException($"totalBytesToDecompress should be greater than 0. " +
                    $"It is: {totalBytesToDecompress}");
            }

            _totalDecompressedSize = totalBytesToDecompress;
            DecompressionTotalBytesRead = 0;

            _downloadStateTracker.SetDownloadStatus(DownloadStatusState.Types.Status.Decompressing);
            // The decompression timer is only set here, so UpdateDecompressionProgress must follow
            // this call.
            _updateDecompressionIntervalTimer = _timer.StartTimer();
        }
    }

    public void UpdateDecompressionProgress(Int64 bytesDecompressed)
    {
        lock (_lock)
        {
            DecompressionTotalBytesRead += bytesDecompressed;

            TimeSpan elapsedTime = _updateDecompressionIntervalTimer.Elapsed();
            // Same one-second throttle as the download phase: bytes are counted on every call, but
            // reporting waits for the interval.
            if (elapsedTime.TotalSeconds < ProgressUpdateIntervalSeconds)
            {
                return;
            }

            var bytesPerSecond = (DecompressionTotalBytesRead - _previousIntervalBytesDecompressed) /
                                        elapsedTime.TotalSeconds;

            DecompressionProgressPercent = (DecompressionTotalBytesRead * 100.0) / _totalDecompressedSize;
            SendOverallProgressPercent();
            _log.Info($"Decompression progress: {DecompressionProgressPercent:F1}% ",
                $"({ByteSizeFormatter.SizeSuffix(DecompressionTotalBytesRead)} /",
                $"{ByteSizeFormatter.SizeSuffix(_totalDecompressedSize)}) |",
                $"Speed: {ByteSizeFormatter.SizeSuffix((Int64)bytesPerSecond)}/s");

            _updateDecompressionIntervalTimer = _timer.StartTimer();
            _previousIntervalBytesDecompressed = DecompressionTotalBytesRead;
        }
    }

    public void SetDecompressionComplete()
    {
        lock (_lock)
        {
            _downloadStateTracker.SetDownloadStatus(DownloadStatusState.Types.Status.DecompressionComplete);
        }
    }

    private void SendOverallProgressPercent()
    {
        // Download contributes 70% and decompression 30%, and the cast truncates; for example,
        // download at 100% and decompression at 50% gives 70 + 15 = 85.
        var overallProgress = (int)(DownloadProgressPercent * DownloadProgressWeight +
                                    DecompressionProgressPercent * (1 - DownloadProgressWeight));
        _downloadStateTracker.SetDownloadProgress(overallProgress);
    }
}
