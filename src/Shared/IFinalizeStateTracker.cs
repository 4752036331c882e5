/*
 * Reports finalize progress as a completed-operation count, out of the total given to
 * IStateTracker.CreateFinalizeStateTracker, and can flag that uninstall needs elevation.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

public interface IFinalizeStateTracker {
  void SetOperationProgress(int completedOperations);

  void SetUninstallRequiresElevation();
}
