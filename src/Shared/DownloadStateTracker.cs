using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    /// <summary>
    /// Publishes download status, progress and mode as a proto state that IPC clients can observe.
    /// </summary>
    public sealed class DownloadStateTracker : IDownloadStateTracker
    {
        private readonly MutableProtoObservable<DownloadStatusState> _stateObservable =
            new MutableProtoObservable<DownloadStatusState>(new DownloadStatusState(),
                // We need to get this data even when the IPC client isn't listening. It's
                // possible that the client detached while the download is still ongoing so
                // we must process the data even when nobody is listening.
                processEvenWithoutObservers: true);

        public void SetDownloadStatus(DownloadStatusState.Types.Status status)
        {
            // Each change goes through a Mutate scope, which is what publishes the update when it
            // is disposed.
            using var _ = _stateObservable.Mutate(out var state);
            state.Status = status;
        }

        public void SetDownloadProgress(int progress)
        {
            using var _ = _stateObservable.Mutate(out var state);
            state.Progress = progress;
        }

        public void SetDownloadMode(DownloadStatusState.Types.PpmDownloadMode mode)
        {
            using var _ = _stateObservable.Mutate(out var state);
            state.DownloadMode = mode;
        }

        public IAsyncObservable<DownloadStatusState> StateObservable => _stateObservable;
    }
}
