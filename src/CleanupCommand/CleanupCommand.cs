/*
 * Deletes one package's downloaded-versions folder under a library root through the injected
 * file-system abstraction. The target path is computed from the root and package name and checked
 * against the root first. The folder is then deleted recursively, and a folder that is already
 * missing counts as success.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.CleanupCommand;

using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Api.CleanupCommand;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using System.IO;
using System.IO.Abstractions;
using System.Security;

public sealed class CleanupCommand(IFileSystem fileSystem) : ICleanupCommand {
  private static readonly Logger _log = Logger.ForEnclosingType();

  public void Cleanup(string libraryRoot, string packageName) {
    _log.Info($"Cleaning up {packageName} in {libraryRoot}");
    var downloadsPath = PathHelpers.GetDownloadVersionsPath(libraryRoot, packageName);

    // This check runs before any deletion, so a computed path outside the root throws
    // SecurityException and nothing is removed.
    if (!PathHelpers.IsPathUnder(downloadsPath, libraryRoot)) {
      throw new SecurityException("attempted cleanup outside library root " + libraryRoot);
    }

    try {
      // A missing folder is caught below, so cleaning the same package twice does not fail; any
      // other exception propagates to the caller.
      fileSystem.Directory.Delete(downloadsPath, recursive: true);
    } catch (DirectoryNotFoundException) {
      // Directory already deleted or never existed, continue.
      _log.Info($"{downloadsPath} was already deleted.");
    }

    _log.Info("Clean up completed successfully.");
  }
}
