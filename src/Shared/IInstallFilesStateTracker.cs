/*
 * Records the install-files result in one call. It takes the launcher and installation root paths,
 * the WPK manifest and signature paths, the launch arguments, the version and a finalize status.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

using static Google.Play.Games.PackageManager.Exe.Ipc.InstallFilesStatusState.Types;

public interface IInstallFilesStateTracker {
  void SetInstallState(string launcherPath,
                       string installationRootPath,
                       string wpkManifestPath,
                       string wpkManifestSignaturePath,
                       string[] arguments,
                       string version,
                       FinalizeStatus finalizeStatus);
}
