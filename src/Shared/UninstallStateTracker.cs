/*
 * Publishes uninstall progress as an observable state of completed and total operation counts. The
 * total is fixed at construction, and each progress update replaces only the completed count.
 */
using Google.Hpe.Utils;
using Google.Play.Games.Observables;
using Google.Play.Games.PackageManager.Exe.Ipc;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

/// <summary>
/// Tracks the progress of an uninstallation operation.
/// </summary>
public sealed class UninstallStateTracker : IUninstallStateTracker
{
  private readonly MutableProtoObservable<UninstallStatusState> _stateObservable =
      new(new UninstallStatusState());

  public UninstallStateTracker(int totalOperations)
  {
    Require.True(totalOperations >= 0);
    _stateObservable.Commit(new UninstallStatusState
    {
      CompletedOperations = 0,
      TotalOperations = totalOperations
    });
  }

  public IAsyncObservable<UninstallStatusState> StateObservable => _stateObservable;

  public void SetOperationProgress(int completedOperations)
  {
    Require.True(completedOperations >= 0);
    // The bound is read from the current state inside the mutation: with a total of 5, only values
    // from 0 through 5 pass Require.True.
    using (var mutation = _stateObservable.Mutate(out var state))
    {
      Require.True(completedOperations <= state.TotalOperations);
      state.CompletedOperations = completedOperations;
    }
  }
}
