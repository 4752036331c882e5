/*
 * Publishes finalize progress as observable state that is processed even without observers. The
 * state starts at zero of a fixed total and can later be marked as needing elevation to uninstall.
 */
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    public sealed class FinalizeStateTracker : IFinalizeStateTracker
    {
        private readonly MutableProtoObservable<FinalizeStatusState> _stateObservable =
            new MutableProtoObservable<FinalizeStatusState>(new FinalizeStatusState(),
                processEvenWithoutObservers: true);

        public FinalizeStateTracker(int totalOperations)
        {
            Require.True(totalOperations >= 0);
            // Commits the starting state so that observers see the total before any progress is
            // set.
            _stateObservable.Commit(new FinalizeStatusState() { CompletedOperations = 0, TotalOperations = totalOperations });
        }

        public IAsyncObservable<FinalizeStatusState> StateObservable => _stateObservable;
        public void SetOperationProgress(int completedOperations)
        {
            Require.True(completedOperations >= 0);
            using var _ = _stateObservable.Mutate(out var state);

            // Checked inside the mutation because the total is read from the current state. With a
            // total of 3, values 0 to 3 pass and 4 fails.
            Require.True(completedOperations <= state.TotalOperations);
            state.CompletedOperations = completedOperations;
        }

        public void SetUninstallRequiresElevation()
        {
            using var _ = _stateObservable.Mutate(out var state);
            state.UninstallStatus = FinalizeStatusState.Types.UninstallStatus.RequiresElevation;
        }
    }
}
