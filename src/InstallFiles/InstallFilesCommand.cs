/*
 * Installs one version of a package into its library folder and records the result. The download
 * config and an optional delta config, both read from the version's extraction folder, become one
 * list of file operations: patch, delete and move entries from the delta, skip entries, and
 * upserts for the extracted base files. That same list goes to the preparer and then to the commit
 * step, which applies it to the install folder. The commit can also move the whole extracted tree
 * in when the install folder is missing. After the commit, the config and manifest files are
 * moved, the signature is written and the install state is reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Api.InstallFiles;
using Google.Play.Games.PackageManager.Exe.Api.InstallFiles.FileOperations;
using Google.Play.Games.PackageManager.Exe.Impl.Cli;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Pcnative.Packaging.Format.Protos;

namespace Google.Play.Games.PackageManager.Exe.Impl.InstallFiles
{
  public sealed class InstallFilesCommand : IInstallFilesCommand
  {
    private static readonly Logger _log = Logger.ForEnclosingType();
    
    /// <summary>
    /// Sets both the attempt count and the waits for MoveAndOverwriteAsync. There are seven
    /// attempts, and entry i is the wait after failed attempt i. The last attempt throws instead of
    /// waiting, so 10000 is never used. A move that fails every time waits
    /// 100+500+1000+2000+4000+8000 = 15600 ms in total.
    /// </summary>
    public static readonly int[] RetryDelaysMs =
    [
        100, 500, 1000, 2000, 4000, 8000, 10000
    ];

    private readonly IFileSystem _fileSystem;
    private readonly IStateTracker _stateTracker;
    private readonly ParsedArgs _parsedArgs;

    private readonly RegistryOperations _registryOperations;
    private readonly IDelayerLite _delayer;
    private readonly IInstallationPreparer _installationPreparer;

    public InstallFilesCommand(IFileSystem fileSystem, ParsedArgs parsedArgs, IStateTracker stateTracker, IRegistry registry,
        IDelayerLite delayer, IInstallationPreparer preparer)
    {
      _fileSystem = fileSystem;
      _parsedArgs = parsedArgs;
      _stateTracker = Require.NotNull(stateTracker);
      // One wrapper serves two jobs: writing the Add/Remove Programs entry and reading which
      // install operations are already applied for GetFinalizeStatus.
      _registryOperations = new RegistryOperations(registry);
      _delayer = Require.NotNull(delayer);
      _installationPreparer = Require.NotNull(preparer);
    }

    public async Task InstallFilesAsync(
        string libraryRoot,
        string packageName,
        string version,
        byte[] manifestSignature,
        string gameTitle,
        long installationSize,
        string iconPath,
        bool enableIntegrityCheck,
        CancellationToken cancellationToken = default)
    {
      IInstallFilesStateTracker installFilesStateTracker = _stateTracker.CreateInstallFilesStateTracker();

      // Cancellation is checked between phases. Once the commit starts, it is checked only before
      // each operation, so a cancel there stops with the earlier operations already applied.
      cancellationToken.ThrowIfCancellationRequested();

      // The download config must already be in this version's extraction folder; every later step
      // uses it.
      var downloadConfig = DeserializeConfig(libraryRoot, packageName, version);

      cancellationToken.ThrowIfCancellationRequested();
      
      // Any delta path that resolves outside its base throws here. That aborts the install before
      // the preparer runs or any file changes.
      var operations = BuildOperationList(libraryRoot, packageName, version, downloadConfig);

      // Verifies the operations against the manifests when asked and makes the patched files that
      // the commit moves in, before anything is committed.
      await _installationPreparer.PrepareAllAsync(operations, packageName, version, manifestSignature, libraryRoot,
          enableIntegrityCheck, cancellationToken);

      cancellationToken.ThrowIfCancellationRequested();

      // This value is computed before any files change and reported once the install completes.
      InstallFilesStatusState.Types.FinalizeStatus finalizeStatus = GetFinalizeStatus(downloadConfig.LifecycleOperations?.InstallOperations,
          packageName);

      string installRoot = PathHelpers.GetInstallRoot(libraryRoot, packageName);
      // The registry entry is written before any files move. The executable path it holds is
      // Service.exe inside the BssPath folder.
      _registryOperations.CreateAddRemoveProgramEntry(_fileSystem, packageName, gameTitle, iconPath,
          Path.Combine(_parsedArgs.BssPath, "Service.exe"), version, installRoot, installationSize);

      // Create the extraction folder if it doesn't exist
      _fileSystem.Directory.CreateDirectory(PathHelpers.GetExtractedPath(libraryRoot, packageName, version));

      // The commit must come before InstallOtherFilesAsync. The reported launcher, manifest and
      // signature paths point at the final install locations filled by these two steps.
      await CommitOperationsAsync(operations, libraryRoot, packageName, version, cancellationToken);

      await InstallOtherFilesAsync(libraryRoot, packageName, version, manifestSignature, cancellationToken);

      cancellationToken.ThrowIfCancellationRequested();
      // The install state is reported only after every earlier step succeeds. Any exception skips
      // this report.
      installFilesStateTracker.SetInstallState(
          Path.Combine(PathHelpers.GetInstallBasePath(libraryRoot, packageName),
              PathHelpers.ToNativePath(downloadConfig.LauncherPath)),
          installRoot,
          PathHelpers.GetWpkManifestPath(libraryRoot, packageName),
          PathHelpers.GetWpkManifestSignaturePath(libraryRoot, packageName),
          downloadConfig.LauncherArguments.ToArray(),
          version,
          finalizeStatus);
    }

    /// <summary>
    /// The order in the list matters. Delta entries come first, then skips, then one upsert per
    /// extracted base file. The commit applies non-delete entries in this order, so an upsert for
    /// the same path as an earlier patch or move wins.
    /// </summary>
    private List<FileOperation> BuildOperationList(
        string libraryRoot,
        string packageName,
        string version,
        ManagedInstallDownloadConfig downloadConfig)
    {
      List<FileOperation> operations = new();

      string installPath = PathHelpers.GetInstallBasePath(libraryRoot, packageName);

      AddDeltaUpdateOperations(libraryRoot, packageName, version, installPath, operations);

      // Only skip-update files that already exist in the install folder are kept. Suppose
      // "settings.ini" is flagged: if it exists locally, it gets a SkipOp and no upsert; if it is
      // absent, it is installed from the extracted copy like any other file.
      var filesToSkip = GetFilesToSkip(installPath, downloadConfig);

      AddSkipOperations(operations, filesToSkip);

      AddBaseFileOperations(libraryRoot, packageName, version, filesToSkip, installPath, operations);

      return operations;
    }

    private HashSet<string> GetFilesToSkip(string installPath, ManagedInstallDownloadConfig downloadConfig)
    {
      var filesToSkip = GetSkipAttributeFiles(downloadConfig);
      // Lookups ignore case, so a flagged "Save\Data.ini" still suppresses the upsert of an
      // extracted "save\data.ini". The config paths were converted to native separators on load,
      // so they compare with paths built by Path.Combine.
      var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

      foreach (var relativePath in filesToSkip)
      {
        var existingPath = Path.Combine(installPath, relativePath);
        if (_fileSystem.File.Exists(existingPath))
        {
          result.Add(relativePath);
        }
      }

      return result;
    }

    private IEnumerable<string> GetSkipAttributeFiles(ManagedInstallDownloadConfig downloadConfig)
    {
      return downloadConfig.FileAttributes
          .Where(attr => attr.Attribute == FileAttribute.Types.Attribute.FileAttributeSkipUpdate)
          .Select(attr => attr.FileIdentifier.RelativeFilePath);
    }

    private void AddSkipOperations(List<FileOperation> operations, HashSet<string> filesToSkip)
    {
      foreach (string filePath in filesToSkip)
      {
        operations.Add(new SkipOp(filePath));
      }
    }

    private void AddDeltaUpdateOperations(
        string libraryRoot,
        string packageName,
        string version,
        string installPath,
        List<FileOperation> operations)
    {
      var deltaConfig = DeserializeDeltaUpdateConfig(libraryRoot, packageName, version);
      if (deltaConfig == null)
      {
        _log.Info($"No delta update found for {packageName} version {version}.");
        return;
      }

      var patchFilesPath = PathHelpers.GetPatchFilesPath(libraryRoot, packageName, version);
      var tempPatchPath = PathHelpers.GetTempPatchPath(libraryRoot, packageName, version);

      // Each patch reads a patch file from the patch folder. The preparer writes the patched
      // result at the same relative path under the temp patch folder, and the commit later moves
      // it over the installed file.
      foreach (var patchOp in deltaConfig.PatchOperation)
      {
        EnsureWithinBase(installPath, patchOp.SourcePath);
        EnsureWithinBase(patchFilesPath, patchOp.PatchFilePath);
        // SourcePath is checked a second time because it is also combined with the temp patch
        // folder to form the output path.
        EnsureWithinBase(tempPatchPath, patchOp.SourcePath);
        operations.Add(new PatchOp(
            patchOp.SourcePath,
            Path.Combine(patchFilesPath, patchOp.PatchFilePath),
            Path.Combine(tempPatchPath, patchOp.SourcePath)));
      }

      foreach (var deleteOp in deltaConfig.DeleteOperation)
      {
        EnsureWithinBase(installPath, deleteOp.SourcePath);
        operations.Add(new DeleteOp(deleteOp.SourcePath));
      }

      foreach (var moveOp in deltaConfig.MoveOperation)
      {
        EnsureWithinBase(installPath, moveOp.DestinationPath);
        EnsureWithinBase(installPath, moveOp.SourcePath);
        // The destination is the install-relative target; the source is read relative to the
        // install folder during the commit.
        operations.Add(new MoveOp(moveOp.DestinationPath, moveOp.SourcePath));
      }
    }

    /// <summary>
    /// Throws InvalidDataException unless relativePath resolves strictly inside basePath. An empty
    /// or null base means the current directory.
    /// </summary>
    private void EnsureWithinBase(string basePath, string relativePath)
    {
      string fullBase = _fileSystem.Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
      string fullPath = _fileSystem.Path.GetFullPath(Path.Combine(fullBase, relativePath ?? string.Empty));
      // The trailing separator stops sibling folders from matching. With a base of C:\lib\game,
      // the path C:\lib\game2\a.dll would otherwise pass the prefix test.
      string basePrefix = fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()) ||
                          fullBase.EndsWith(Path.AltDirectorySeparatorChar.ToString())
          ? fullBase
          : fullBase + Path.DirectorySeparatorChar;
      // The base folder itself is rejected. For "" or ".", fullPath is C:\lib\game, which lacks
      // the trailing separator. A rooted relativePath replaces the base in Path.Combine, so it
      // passes only if it already lies inside the base. A path like "..\x" resolves to a parent
      // folder and fails.
      if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
      {
        throw new InvalidDataException($"Path '{relativePath}' resolves outside of '{basePath}'.");
      }
    }

    private void AddBaseFileOperations(
        string libraryRoot,
        string packageName,
        string version,
        HashSet<string> filesToSkip,
        string installPath,
        List<FileOperation> operations)
    {
      string extractedBasePath = PathHelpers.GetExtractedBasePath(libraryRoot, packageName, version);
      // With no extracted base folder, no upserts are added. Delta and skip entries built earlier
      // are still kept.
      if (!_fileSystem.Directory.Exists(extractedBasePath))
      {
        _log.Warn($"No base files to install at {extractedBasePath}");
        return;
      }

      // BFS traversal of the extracted directory
      var directoriesToProcess = new Queue<string>();
      // The root is the empty string, so Path.Combine("", "a.dll") gives "a.dll". Nested files get
      // install-relative paths such as "bin\a.dll". Empty folders produce no operations.
      directoriesToProcess.Enqueue(string.Empty); // Start with root

      while (directoriesToProcess.Count > 0)
      {
        string relativeDir = directoriesToProcess.Dequeue();
        string absoluteDir = Path.Combine(extractedBasePath, relativeDir);

        // Process files
        foreach (string filePath in _fileSystem.Directory.GetFiles(absoluteDir))
        {
          string fileName = Path.GetFileName(filePath);
          string relativeFilePath = Path.Combine(relativeDir, fileName);

          // Check if this file should be skipped
          if (!filesToSkip.Contains(relativeFilePath))
          {
            operations.Add(new UpsertOp(relativeFilePath, filePath));
          }
        }

        // Enqueue subdirectories
        foreach (string subDir in _fileSystem.Directory.GetDirectories(absoluteDir))
        {
          string dirName = Path.GetFileName(subDir);
          string relativeSubDir = Path.Combine(relativeDir, dirName);
          directoriesToProcess.Enqueue(relativeSubDir);
        }
      }
    }

    private async Task CommitOperationsAsync(
        List<FileOperation> operations,
        string libraryRoot,
        string packageName,
        string version,
        CancellationToken cancellationToken)
    {
      string installPath = PathHelpers.GetInstallBasePath(libraryRoot, packageName);
      string extractedBasePath = PathHelpers.GetExtractedBasePath(libraryRoot, packageName, version);

      // If installPath doesn't exist but extracted path exists: move instead of copy
      if (!_fileSystem.Directory.Exists(installPath) && _fileSystem.Directory.Exists(extractedBasePath))
      {
        // When the game folder does not exist yet, the whole extracted tree is moved in one step
        // and the operation list is never applied. Delete, patch and move entries from a delta
        // config are therefore ignored on a fresh install. The move needs the install root to exist.
        _fileSystem.Directory.CreateDirectory(PathHelpers.GetInstallRoot(libraryRoot, packageName));
        _fileSystem.Directory.Move(extractedBasePath, installPath);
        return;
      }
      else
      {
        // Deletes always run before every other operation, wherever they sit in the list. A
        // missing parent folder is only logged; any other deletion error stops the commit.
        foreach (var op in operations.OfType<DeleteOp>())
        {
          string destFile = Path.Combine(installPath, op.InstallRelativePath);
          try
          {
            _fileSystem.File.Delete(destFile);
          }
          catch(DirectoryNotFoundException e)
          {
            _log.Warn($"Ignoring failed deletion of {destFile} due to: {e}");
          }
        }
      }

      // Delete entries are excluded so the loop below does not apply them again.
      var filteredOperations = operations.Where(op => op is not DeleteOp);

      foreach (FileOperation op in filteredOperations)
      {
        cancellationToken.ThrowIfCancellationRequested();

        if (op is SkipOp)
        {
          _log.Info($"Skipping update of {op.InstallRelativePath}");
          continue;
        }

        string destinationPath = Path.Combine(installPath, op.InstallRelativePath);
        // Creates each destination's parent folder first, because moves and replaces need it to
        // exist.
        _fileSystem.Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

        if (op is PatchOp patchOp)
        {
          // If the preparer produced no patched file at the temp path, the patch is silently left
          // out and the installed file is unchanged.
          await MoveIfExistsAsync(patchOp.TempPatchedFileAbsolutePath, destinationPath, cancellationToken);
        }
        else if (op is MoveOp mvOp)
        {
          string sourcePath = Path.Combine(installPath, mvOp.SourceRelativePath);
          // A move whose source is missing is skipped without error.
          await MoveIfExistsAsync(sourcePath, destinationPath, cancellationToken);
        }
        else if (op is UpsertOp upsertOp)
        {
          _log.Debug($"Moving: {upsertOp.SourceAbsolutePath}");
          // The extracted file is moved rather than copied, so the extracted tree empties out as
          // upserts succeed.
          await MoveAndOverwriteAsync(upsertOp.SourceAbsolutePath, destinationPath, cancellationToken);
        }
      }

      // Clean up extracted base directory
      if (_fileSystem.Directory.Exists(extractedBasePath))
      {
        // The recursive delete also removes the extracted copies of skipped files, since those
        // never had an upsert.
        _fileSystem.Directory.Delete(extractedBasePath, true);
      }
    }

    /// <summary>
    /// The download config and manifest are moved only if present; a missing one is silently
    /// skipped. The signature file is written only when the signature array is non-empty.
    /// </summary>
    private async Task InstallOtherFilesAsync(
        string libraryRoot,
        string packageName,
        string version,
        byte[] manifestSignature,
        CancellationToken cancellationToken)
    {
      // Move config files from extracted path to final install path
      await MoveIfExistsAsync(
          PathHelpers.GetExtractedDownloadConfigPath(libraryRoot, packageName, version),
          PathHelpers.GetDownloadConfigPath(libraryRoot, packageName),
          cancellationToken);

      await MoveIfExistsAsync(
          PathHelpers.GetExtractedWpkManifestPath(libraryRoot, packageName, version),
          PathHelpers.GetWpkManifestPath(libraryRoot, packageName),
          cancellationToken);

      if (manifestSignature.Length > 0)
      {
        string manifestSignaturePath = PathHelpers.GetWpkManifestSignaturePath(libraryRoot, packageName);
        _fileSystem.File.WriteAllBytes(manifestSignaturePath, manifestSignature);
      }
    }

    /// <summary>
    /// Uses File.Replace with no backup file when the destination exists, otherwise File.Move. Only
    /// IOException is retried. FileNotFoundException and DirectoryNotFoundException derive from
    /// IOException, so a missing source also goes through all seven attempts. The last failure is
    /// wrapped in FileLockedException. Other exception types propagate immediately.
    /// </summary>
    private async Task MoveAndOverwriteAsync(string srcFile, string dstFile, CancellationToken cancellationToken)
    {
      int maxRetries = RetryDelaysMs.Length;

      for (int attempt = 0; attempt < maxRetries; attempt++)
      {
        try
        {
          if (_fileSystem.File.Exists(dstFile))
          {
            _fileSystem.File.Replace(srcFile, dstFile, null, ignoreMetadataErrors: true);
          }
          else
          {
            _fileSystem.File.Move(srcFile, dstFile);
          }
          break;
        }
        catch (IOException ex) when (attempt < maxRetries - 1)
        {
          int delay = RetryDelaysMs[attempt];
          _log.Warn(
              $"IOException while moving '{srcFile}' to '{dstFile}'. Retrying in ",
              $"{delay}ms. Attempt {attempt + 1}/{maxRetries}. Exception: {ex.Message}");
          // The wait honors cancellation, so a cancel during a retry ends the move with an
          // exception instead of a further attempt.
          await _delayer.Delay(TimeSpan.FromMilliseconds(delay), cancellationToken);
        }
        catch (IOException ex)
        {
          throw new FileLockedException(
              $"Failed to move '{srcFile}' to '{dstFile}' after {maxRetries} retries. " +
              $"Reason: {ex.Message}", ex);
        }
      }
    }

    private async Task MoveIfExistsAsync(string srcFile, string dstFile, CancellationToken cancellationToken)
    {
      if (_fileSystem.File.Exists(srcFile))
      {
        await MoveAndOverwriteAsync(srcFile, dstFile, cancellationToken);
      }
    }

    /// <summary>
    /// Maps the config's install operations to a status. None or a null list gives Success. If any
    /// operation requires elevation and is not yet recorded as applied in the registry, the result
    /// is FailedWithRequiredOperations. In every other case it is Failed: for example, two
    /// operations where the only elevated one is already applied.
    /// </summary>
    private InstallFilesStatusState.Types.FinalizeStatus GetFinalizeStatus(
        IList<InstallOperation> installOperations, 
        string packageName)
    {
      if (installOperations?.Count is null or 0)
      {
        return InstallFilesStatusState.Types.FinalizeStatus.Success;
      }

      // The registry key is disposed when this method returns, after the Any check has finished
      // with it.
      using var appliedOperationsKey = _registryOperations.GetAppliedOperationsRegKey(packageName);

      if (installOperations!.Any(o =>
          o.RequiresElevation && !RegistryOperations.IsOperationAlreadyApplied(appliedOperationsKey, o.OperationIdentifier)))
      {
        return InstallFilesStatusState.Types.FinalizeStatus.FailedWithRequiredOperations;
      }

      return InstallFilesStatusState.Types.FinalizeStatus.Failed;
    }

    private ManagedInstallDownloadConfig DeserializeConfig(string libraryRoot, string packageName, string version)
    {
      var downloadConfigPath = PathHelpers.GetExtractedDownloadConfigPath(libraryRoot, packageName, version);

      using (var stream = _fileSystem.File.OpenRead(downloadConfigPath))
      {
        var config = ManagedInstallDownloadConfig.Parser.ParseFrom(stream);
        // Only the file attribute paths are converted here; the launcher path is converted when
        // the install state is reported.
        NormalizeConfigPaths(config);
        return config;
      }
    }

    /// <summary>
    /// Normalizes forward-slash paths in the config to the platform's native format.
    /// </summary>
    private static void NormalizeConfigPaths(ManagedInstallDownloadConfig config)
    {
      foreach (var attr in config.FileAttributes)
      {
        // Attributes without an identifier are left unchanged.
        if (attr.FileIdentifier != null)
        {
          attr.FileIdentifier.RelativeFilePath = PathHelpers.ToNativePath(attr.FileIdentifier.RelativeFilePath);
        }
      }
    }

    private DeltaUpdateConfig DeserializeDeltaUpdateConfig(string libraryRoot, string packageName, string version)
    {
      var deltaUpdateConfigPath = PathHelpers.GetDeltaUpdateConfigPath(libraryRoot, packageName, version);
      if (!_fileSystem.File.Exists(deltaUpdateConfigPath))
      {
        // Null means there is no delta update, and AddDeltaUpdateOperations then adds no patch,
        // delete or move entries.
        return null;
      }

      using (var stream = _fileSystem.File.OpenRead(deltaUpdateConfigPath))
      {
        var config = DeltaUpdateConfig.Parser.ParseFrom(stream);
        NormalizeDeltaConfigPaths(config);
        return config;
      }
    }

    /// <summary>
    /// Paths are converted before they are range-checked and combined, so delta entries use the
    /// same separators as the relative paths built from the extracted tree.
    /// </summary>
    private static void NormalizeDeltaConfigPaths(DeltaUpdateConfig config)
    {
      foreach (var op in config.PatchOperation)
      {
        op.SourcePath = PathHelpers.ToNativePath(op.SourcePath);
        op.PatchFilePath = PathHelpers.ToNativePath(op.PatchFilePath);
      }
      foreach (var op in config.DeleteOperation)
      {
        op.SourcePath = PathHelpers.ToNativePath(op.SourcePath);
      }
      foreach (var op in config.MoveOperation)
      {
        op.SourcePath = PathHelpers.ToNativePath(op.SourcePath);
        op.DestinationPath = PathHelpers.ToNativePath(op.DestinationPath);
      }
    }
  }
}
