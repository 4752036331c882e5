/*
 * Receives progress for two phases, download and decompression. Each phase has a start call,
 * byte-count updates and a completion call, and download completion can carry an optional HTTP
 * status code.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.DownloadCommand;

using static Google.Play.Games.PackageManager.Exe.Ipc.DownloadStatusState.Types;
using System.Net;

public interface IProgressTracker {
  void SetDownloadMode(PpmDownloadMode mode);

  void StartTrackingDownload(DownloadContext context);

  void UpdateDownloadProgress(long bytesDownloaded);

  void SetDownloadComplete(HttpStatusCode? statusCode = null);

  void StartTrackingDecompression(long totalBytesToDecompress);

  void UpdateDecompressionProgress(long bytesDecompressed);

  void SetDecompressionComplete();
}
