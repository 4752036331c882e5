/*
 * Runs an executable, named by a manifest operation, from inside a package's install directory.
 * The relative path is resolved to a full path and rejected with SecurityException if it leaves
 * the install base. The parent directories are pinned and the file is opened through the
 * manifest's hash check for the whole run. The process starts with no window, in the file's own
 * directory, and its exit code is returned unchanged, with a warning logged when it is non-zero.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Impl.Logging;
using Google.Play.Pcnative.Packaging.Format.Protos;
using static Google.Play.Games.PackageManager.Exe.Impl.Shared.PathHelpers;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
  /// <summary>
  /// An implementation of <see cref="IThirdPartyProcessLauncher" /> that is meant to work with the PackageManagerExe.
  /// </summary>
  public class ThirdPartyProcessLauncher : IThirdPartyProcessLauncher
  {
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly ISimpleProcessLauncher _processLauncher;
    private readonly IDirectoryPinner _directoryPinner;

    public ThirdPartyProcessLauncher(
        IFileSystem fileSystem,
        IJobObject jobObject,
        ISimpleProcessWrapperFactory processFactory,
        IDirectoryPinner directoryPinner)
    {
        // Builds its own launcher from the injected file system, job object and process factory.
        _processLauncher = new SimpleProcessLauncher(fileSystem, jobObject, processFactory);
        _directoryPinner = directoryPinner;
    }

    public async Task<int> ExecuteAsync(
        ExecuteFile operation,
        string libraryRoot,
        string packageName,
        ManifestWrapper manifest,
        CancellationToken cancellationToken = default)
    {
      string installBasePath = GetInstallBasePath(libraryRoot, packageName);
      // GetFullPath collapses ".." segments, so a path such as ..\other\x.exe resolves outside the
      // base and fails the IsPathUnder check.
      string fileToExecuteAbsolutePath = Path.GetFullPath(
          Path.Combine(
              installBasePath,
              operation.FileIdentifier.RelativeFilePath));
      if (!IsPathUnder(fileToExecuteAbsolutePath, installBasePath))
      {
        throw new SecurityException(
            $"Attempted to execute file out of install path: {fileToExecuteAbsolutePath}");
      }

      // The pin and the verified file stream stay held until the process has exited and its exit
      // code has been read.
      using (_directoryPinner.PinParentDirectories(fileToExecuteAbsolutePath))
      using (var fileStream = manifest.VerifyHashAndOpen(fileToExecuteAbsolutePath))
      {
        var startInfo = new ProcessStartInfo
        {
          FileName = fileToExecuteAbsolutePath,
          Arguments = operation.Arguments,
          UseShellExecute = false,
          CreateNoWindow = true,
          WorkingDirectory = Path.GetDirectoryName(fileToExecuteAbsolutePath)
        };
        int exitCode = await _processLauncher.ExecuteAsync(startInfo, cancellationToken);
        if (exitCode != 0)
        {
          _log.Warn($"Command {fileToExecuteAbsolutePath} failed with exit code {exitCode}");
        }
        return exitCode;
      }
    }
  }
}
