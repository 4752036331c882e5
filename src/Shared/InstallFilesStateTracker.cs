/*
 * Records where and how a package's files were installed, as observable state that is processed
 * even when nothing is observing it.
 */
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    internal sealed class InstallFilesStateTracker : IInstallFilesStateTracker
    {
        private readonly MutableProtoObservable<InstallFilesStatusState> _stateObservable =
            new MutableProtoObservable<InstallFilesStatusState>(new InstallFilesStatusState(),
                processEvenWithoutObservers: true);

        internal IAsyncObservable<InstallFilesStatusState> StateObservable => _stateObservable;

        public void SetInstallState(
            string launcherPath,
            string installationRootPath,
            string wpkManifestPath,
            string wpkManifestSignaturePath,
            string[] arguments,
            string version,
            InstallFilesStatusState.Types.FinalizeStatus finalizeStatus)
        {
            // All fields are set inside one mutation scope, which ends when the method returns.
            using var _ = _stateObservable.Mutate(out var state);
            state.LauncherPath = launcherPath;
            state.InstallationRootPath = installationRootPath;
            state.WpkManifestPath = wpkManifestPath;
            state.WpkManifestSignaturePath = wpkManifestSignaturePath;
            // Arguments is appended to rather than replaced. A second call therefore adds its
            // arguments after the first call's, while every other field is overwritten.
            state.Arguments.AddRange(arguments);
            state.Version = version;
            state.FinalizeStatus = finalizeStatus;
        }
    }
}
