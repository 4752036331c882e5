/*
 * Sends progress state for one package-manager command to the BSS over IPC. The first Create* call
 * builds a tracker for the command type and starts a background loop that forwards the tracker's
 * state observable through the matching IPC method. A second Create* call on the same instance
 * throws. StopAsync cancels _stateCts when it is set, then awaits the loop and treats cancellation
 * as a normal end. Dispose only releases the token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Protobuf;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    public sealed partial class StateTracker : IStateTrackerTestInterface, IStateTracker, IDisposable
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        private readonly IIpcDispatcher<PackageManagerDatagram> _ipcDispatcher;
        private readonly GracefulShutdownToken _gracefulShutdownToken;
        private CancellationTokenSource _stateCts;
        private Task _stateSendingTask;
        /// <summary>
        /// Flips to true on the first Create* call and never resets.
        /// </summary>
        private AtomicBoolean _commandStateTrackerCreated;

        public StateTracker(IIpcDispatcher<PackageManagerDatagram> ipcDispatcher,
                            GracefulShutdownToken gracefulShutdownToken)
        {
            _ipcDispatcher = ipcDispatcher;
            _gracefulShutdownToken = gracefulShutdownToken;
        }

        public IDownloadStateTracker CreateDownloadStateTracker()
        {
            ThrowIfStateAlreadyCreated();
            var tracker = new DownloadStateTracker();
            // Keeps the loop's task so that StopAsync can await it.
            _stateSendingTask = StartStateSendLoopAsync(tracker.StateObservable, IpcMethods.DownloadStatusStateMethod);
            return tracker;
        }

        public IInstallFilesStateTracker CreateInstallFilesStateTracker()
        {
            ThrowIfStateAlreadyCreated();
            var tracker = new InstallFilesStateTracker();
            _stateSendingTask = StartStateSendLoopAsync(tracker.StateObservable, IpcMethods.InstallFilesStatusStateMethod);
            return tracker;
        }

        public IFinalizeStateTracker CreateFinalizeStateTracker(int totalOperations)
        {
            ThrowIfStateAlreadyCreated();
            var tracker = new FinalizeStateTracker(totalOperations);
            _stateSendingTask = StartStateSendLoopAsync(tracker.StateObservable, IpcMethods.FinalizeStatusStateMethod);
            return tracker;
        }

        public IUninstallStateTracker CreateUninstallStateTracker(int totalOperations)
        {
            ThrowIfStateAlreadyCreated();
            var tracker = new UninstallStateTracker(totalOperations);
            _stateSendingTask = StartStateSendLoopAsync(tracker.StateObservable, IpcMethods.UninstallStatusStateMethod);
            return tracker;
        }

        public async Task StopAsync()
        {
            // Cancels before awaiting; without this, the loop would have no signal to end and
            // StopAsync could wait forever.
            _stateCts?.Cancel();

            // Calling StopAsync before any tracker exists completes at once.
            Task stateSendingTask = _stateSendingTask ?? Task.CompletedTask;
            try
            {
                await stateSendingTask;
            }
            catch (OperationCanceledException)
            {
                // Thrown when the task's CancellationToken is canceled.
            }
        }

        /// <summary>
        /// Exposes the loop task to tests through the explicit interface only.
        /// </summary>
        Task IStateTrackerTestInterface.StateSendingTask => _stateSendingTask;

        private void ThrowIfStateAlreadyCreated()
        {
            // GetAndSet returns the previous value, so the first caller sees false and goes on,
            // and every later caller throws.
            if (_commandStateTrackerCreated.GetAndSet(true))
            {
                throw new InvalidOperationException("A command state tracker has already been created.");
            }
        }

        private Task SendStateToBssAsync<TState>(
            TState state,
            IIpcMethod<TState, EmptyResponse, PackageManagerDatagram> ipcMethod,
            CancellationToken token)
            where TState : class, IMessage<TState>
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the dispatcher's response callback.
            var tcs = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The state is cloned so that later tracker changes cannot alter a message that is
            // already queued.
            _ipcDispatcher.Request(
                ipcMethod,
                state.Clone(),
                // Do not propagate the response result, otherwise we'll deadlock.
                _ => tcs.TrySetResult(true));
            // The wait can be ended by the token, so cancelling during StopAsync does not leave
            // the loop stuck on a response that never arrives.
            return tcs.WaitAsOwnerAsync(token);
        }

        /// <summary>
        /// Does not cancel or await the send loop. Await StopAsync before calling Dispose.
        /// </summary>
        public void Dispose()
        {
            _stateCts?.Dispose();
        }
    }
}
