/*
 * Setters for a download's reported state: its status, an integer progress value and its download
 * mode.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

using static Google.Play.Games.PackageManager.Exe.Ipc.DownloadStatusState.Types;

public interface IDownloadStateTracker {
  void SetDownloadStatus(Status status);

  void SetDownloadProgress(int progress);

  void SetDownloadMode(PpmDownloadMode mode);
}
