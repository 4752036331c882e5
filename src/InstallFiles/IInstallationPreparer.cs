/*
 * Contract for asynchronously preparing a list of file operations for one package's target version
 * under a library root. It takes a nullable manifest signature, an integrity-check switch and a
 * cancellation token.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.InstallFiles;

using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Api.InstallFiles.FileOperations;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using Google.Play.Pcnative.Packaging.Format.Protos;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

public interface IInstallationPreparer {
  Task PrepareAllAsync(List<FileOperation> operations,
                       string packageName,
                       string targetVersion,
                       byte[]? targetManifestSignature,
                       string libraryRoot,
                       bool enableIntegrityCheck,
                       CancellationToken cancellationToken);
}
