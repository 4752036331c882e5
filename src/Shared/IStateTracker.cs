/*
 * Creates per-phase trackers for download, install files, finalize and uninstall. The finalize and
 * uninstall trackers take a total operation count. It also offers StopAsync and Dispose.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

using System;
using System.Threading.Tasks;

public interface IStateTracker : IDisposable {
  IDownloadStateTracker CreateDownloadStateTracker();

  IInstallFilesStateTracker CreateInstallFilesStateTracker();

  IFinalizeStateTracker CreateFinalizeStateTracker(int totalOperations);

  IUninstallStateTracker CreateUninstallStateTracker(int totalOperations);

  Task StopAsync();
}
