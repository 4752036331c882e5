/*
 * Reports uninstall progress as a completed-operation count, out of the total given to
 * IStateTracker.CreateUninstallStateTracker.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

public interface IUninstallStateTracker {
  void SetOperationProgress(int completedOperations);
}
