/*
 * Contract for running an ExecuteFile operation for a package under a library root, with that
 * package's manifest supplied as a ManifestWrapper. It asynchronously returns an integer result
 * and takes an optional cancellation token.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Shared;

using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Pcnative.Packaging.Format.Protos;
using System.Collections.Concurrent;
using System.IO.Abstractions;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

public interface IThirdPartyProcessLauncher {
  Task<int> ExecuteAsync(ExecuteFile operation, string libraryRoot, string packageName, ManifestWrapper manifest, CancellationToken cancellationToken = default);
}
