/*
 * Signals graceful shutdown in two ways: by cancelling a token and by completing a task that
 * waiters can await.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    public sealed class GracefulShutdownTokenSource
    {
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public CancellationToken Token => _cancellationTokenSource.Token;

        /// <summary>
        /// Continuations run asynchronously, so awaiters do not run inline on the thread that calls
        /// InitiateGracefulShutdown.
        /// </summary>
        private readonly TaskCompletionSource<bool> _shutdownStartedTcs =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public void InitiateGracefulShutdown()
        {
            _cancellationTokenSource.Cancel();
            // TrySetResult lets repeated calls succeed. Cancel runs first, so resumed awaiters
            // find the token already cancelled.
            _shutdownStartedTcs.TrySetResult(true);
        }

        public bool IsGracefulShutdownInitiated()
        {
            return _cancellationTokenSource.IsCancellationRequested;
        }

        public Task WaitForGracefulShutdownToStartAsync()
        {
            return _shutdownStartedTcs.Task;
        }
    }
}
