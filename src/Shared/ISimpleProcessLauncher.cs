/*
 * Contract for starting a process described by a ProcessStartInfo and asynchronously returning an
 * integer result, with optional cancellation.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

using Google.Play.Games.Logging;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

public interface ISimpleProcessLauncher {
  Task<int> ExecuteAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken = default);
}
