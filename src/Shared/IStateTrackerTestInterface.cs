/*
 * Extends IStateTracker by exposing the Task that sends state.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

using System;
using System.Threading.Tasks;

public interface IStateTrackerTestInterface : IStateTracker, IDisposable {
  Task StateSendingTask { get; }
}
