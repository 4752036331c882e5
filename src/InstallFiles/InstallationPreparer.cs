/*
 * Prepares a package's install directory for a move to a target version, in a pass that can be
 * restarted. When enableIntegrityCheck is set, each planned file operation, and every
 * target-manifest file that no operation touches, is first checked by CRC-32C against the target
 * manifest and, where needed, the installed manifest. It then runs zucchini.exe to build a patched
 * copy for each PatchOp and finally writes an empty marker file. A marker found at the start ends
 * the call at once, and a patched copy that already exists is skipped. Integrity failures raise
 * InstallationIntegrityCheckException, tagged with the manifest whose expectation failed; other
 * patcher failures raise DeltaPatchingException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Api.InstallFiles;
using Google.Play.Games.PackageManager.Exe.Api.InstallFiles.FileOperations;
using Google.Play.Games.PackageManager.Exe.Impl.Cli;
using Google.Play.Games.PackageManager.Exe.Impl.Logging;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using Google.Play.Games.PackageManager.Exe.Ipc;
using static Google.Play.Games.PackageManager.Exe.Impl.Shared.PathHelpers;

namespace Google.Play.Games.PackageManager.Exe.Impl.InstallFiles;

// This class is responsible for preparing the installation directory: it verifies the integrity of files against the
// manifests, applies the patch operations into temporary files and creates the preparation marker.
public sealed class InstallationPreparer : IInstallationPreparer
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly IFileSystem _fileSystem;
    private readonly ISimpleProcessLauncher _processLauncher;
    /// <summary>
    /// Only its BssPath is read, as the directory holding zucchini.exe.
    /// </summary>
    private readonly ParsedArgs _parsedArgs;
    /// <summary>
    /// Passed to both manifest deserializations below.
    /// </summary>
    private readonly ITinkWrapper _tinkWrapper;

    public InstallationPreparer(
        IFileSystem fileSystem,
        ISimpleProcessLauncher processLauncher,
        ParsedArgs parsedArgs,
        ITinkWrapper tinkWrapper)
    {
        _fileSystem = fileSystem;
        _processLauncher = Require.NotNull(processLauncher);
        _parsedArgs = parsedArgs;
        _tinkWrapper = Require.NotNull(tinkWrapper);
    }

    /// <summary>
    /// Operations run strictly one after another, never in parallel. With enableIntegrityCheck
    /// false, no manifest is loaded and no CRC is computed, so only patching and the marker remain.
    /// </summary>
    public async Task PrepareAllAsync(
        List<FileOperation> operations,
        string packageName,
        string targetVersion,
        byte[] targetManifestSignature,
        string libraryRoot,
        bool enableIntegrityCheck,
        CancellationToken cancellationToken)
    {
        var preparationMarkerPath = GetInstallationPreparationMarkerPath(libraryRoot, packageName, targetVersion);

        // This check comes before everything else, so a finished preparation is never verified or
        // patched again; removing the marker forces a full rerun.
        if (_fileSystem.File.Exists(preparationMarkerPath))
        {
            _log.Info("Installation preparation phase already completed. Skipping.");
            return;
        }

        var installBasePath = GetInstallBasePath(libraryRoot, packageName);

        if (enableIntegrityCheck)
        {
            var targetManifest = ManifestWrapper.DeserializeExtracted(
                libraryRoot,
                packageName,
                targetVersion,
                targetManifestSignature,
                _fileSystem,
                _tinkWrapper);

            // ToList evaluates the deferred Except query once, for the three uses below. Example:
            // the manifest lists a.dll, b.dll and c.dll and one operation targets B.DLL, so a.dll
            // and c.dll remain.
            var unchangedPaths = GetUnchangedFileRelativePaths(operations, targetManifest).ToList();
            ManifestWrapper installedManifest = null;
            // The installed manifest is loaded only when a move source or an unchanged file must
            // be compared against it; otherwise it stays null.
            if (NeedsInstalledManifest(operations, unchangedPaths))
            {
                installedManifest = ManifestWrapper.Deserialize(
                    libraryRoot,
                    packageName,
                    _fileSystem,
                    _tinkWrapper);
            }

            // The first failed check throws out of the method before any patch is built or the
            // marker is written.
            foreach (var op in operations)
            {
                await VerifyOperationIntegrityAsync(op, installBasePath, targetManifest, installedManifest, cancellationToken);
            }

            if (unchangedPaths.Count > 0)
            {
                await VerifyUnchangedFilesAsync(
                    unchangedPaths,
                    installBasePath,
                    targetManifest,
                    installedManifest,
                    cancellationToken);
            }
        }

        // Patching starts only after all verification has passed, so a failed check leaves no new
        // patched files behind.
        foreach (var op in operations.OfType<PatchOp>())
        {
            await PreparePatchOpAsync(op, installBasePath, cancellationToken);
        }

        // Create marker
        _fileSystem.Directory.CreateDirectory(Path.GetDirectoryName(preparationMarkerPath));
        // The marker is written last. A crash before this point leaves no marker, so the next run
        // verifies again but skips the patches that are already finished.
        _fileSystem.File.WriteAllText(preparationMarkerPath, string.Empty);
        _log.Info($"Installation preparation phase completed. Marker created at {preparationMarkerPath}");
    }

    /// <summary>
    /// Move sources and untouched files are the only checks that read the installed manifest.
    /// </summary>
    private bool NeedsInstalledManifest(List<FileOperation> operations, List<string> unchangedPaths) =>
        operations.Any(op => op is MoveOp) || unchangedPaths.Any();

    private async Task VerifyOperationIntegrityAsync(
        FileOperation op,
        string installBasePath,
        ManifestWrapper targetManifest,
        ManifestWrapper installedManifest,
        CancellationToken cancellationToken)
    {
        var relPath = op.InstallRelativePath;

        switch (op)
        {
            case MoveOp moveOp:
            {
                if (installedManifest == null)
                {
                    throw new InstallationIntegrityCheckException(
                        InstallationIntegrityCheckException.ManifestSource.Installed,
                        "WpkManifest.pb",
                        "Installed manifest is required for move operations.");
                }

                // A moved file keeps its content, so one CRC must match the installed entry for
                // its old path and the target entry for its new path.
                await VerifyFileAgainstBothManifestsAsync(
                    Path.Combine(installBasePath, moveOp.SourceRelativePath),
                    moveOp.SourceRelativePath,
                    relPath,
                    targetManifest,
                    installedManifest,
                    cancellationToken);
                break;
            }
            case UpsertOp upsertOp:
            {
                // The new content comes from SourceAbsolutePath and must match the target
                // manifest's entry for the destination path. If it is missing, the error is tagged
                // Target.
                var fileActualCrc = await GetFileCrcAsync(
                    upsertOp.SourceAbsolutePath,
                    relPath,
                    InstallationIntegrityCheckException.ManifestSource.Target,
                    cancellationToken);
                VerifyFileCrc(fileActualCrc, relPath, targetManifest,
                    InstallationIntegrityCheckException.ManifestSource.Target);
                break;
            }
            case DeleteOp _:
                // Deleting a file that the target manifest still lists would leave the target
                // incomplete, so that combination is rejected.
                if (targetManifest.ContainsBaseFile(relPath))
                {
                    throw new InstallationIntegrityCheckException(
                        InstallationIntegrityCheckException.ManifestSource.Target,
                        relPath,
                        $"File marked for deletion found in target manifest: {relPath}");
                }
                break;
            // Patch output is checked here only through the patcher's exit codes in
            // ApplySinglePatchAsync.
            case SkipOp _:
            case PatchOp _:
                // No verification needed
                break;
            // Any other operation subtype fails the check, so a new operation type needs its own
            // case here.
            default:
                throw new InstallationIntegrityCheckException(
                    InstallationIntegrityCheckException.ManifestSource.Target,
                    relPath,
                    $"Invalid operation for verification: {op}");
        }
    }

    private async Task VerifyUnchangedFilesAsync(
        IEnumerable<string> unchangedPaths,
        string installBasePath,
        ManifestWrapper targetManifest,
        ManifestWrapper installedManifest,
        CancellationToken cancellationToken)
    {
        // PrepareAllAsync loads the installed manifest whenever unchangedPaths is non-empty.
        if (installedManifest == null)
        {
            throw new InstallationIntegrityCheckException(
                InstallationIntegrityCheckException.ManifestSource.Installed,
                "WpkManifest.pb",
                "Installed manifest is required for verifying unchanged files.");
        }

        foreach (var relPath in unchangedPaths)
        {
            // An untouched file stays at the same path, so it must be byte-identical in the
            // installed and target versions.
            await VerifyFileAgainstBothManifestsAsync(
                Path.Combine(installBasePath, relPath),
                relPath,
                relPath,
                targetManifest,
                installedManifest,
                cancellationToken);
        }
    }

    /// <summary>
    /// The file is read and hashed once, and that one CRC is compared to both manifests. The
    /// installed manifest is checked first, so a file that matches neither is reported as
    /// Installed, and so is a missing file.
    /// </summary>
    private async Task VerifyFileAgainstBothManifestsAsync(
        string absolutePath,
        string installedRelPath,
        string targetRelPath,
        ManifestWrapper targetManifest,
        ManifestWrapper installedManifest,
        CancellationToken cancellationToken)
    {
        var fileActualCrc = await GetFileCrcAsync(
              absolutePath,
              installedRelPath,
              InstallationIntegrityCheckException.ManifestSource.Installed,
              cancellationToken);

        VerifyFileCrc(fileActualCrc, installedRelPath, installedManifest,
            InstallationIntegrityCheckException.ManifestSource.Installed);
        VerifyFileCrc(fileActualCrc, targetRelPath, targetManifest,
            InstallationIntegrityCheckException.ManifestSource.Target);
    }

    private IEnumerable<string> GetUnchangedFileRelativePaths(
        List<FileOperation> operations,
        ManifestWrapper targetManifest)
    {
        var opRelativePaths = operations.Select(op => op.InstallRelativePath);
        // Except compares paths case-insensitively and also drops duplicate manifest entries.
        return targetManifest.GetBaseFileRelativePaths().Except(
            opRelativePaths, StringComparer.OrdinalIgnoreCase);
    }

    private async Task PreparePatchOpAsync(
        PatchOp op,
        string installBasePath,
        CancellationToken cancellationToken)
    {
        // The final path is created only by the rename below, so if it exists, an earlier run
        // fully finished this patch.
        if (_fileSystem.File.Exists(op.TempPatchedFileAbsolutePath))
        {
            _log.Info($"Skipping {op.TempPatchedFileAbsolutePath}, already patched.");
            return;
        }
        var sourceFile = Path.Combine(installBasePath, op.InstallRelativePath);
        // make sure there are no funny issues on crashes with a temp file
        var tempDestination = AppendTempExtension(op.TempPatchedFileAbsolutePath);
        await ApplySinglePatchAsync(op.PatchFileAbsolutePath, sourceFile, tempDestination, op.InstallRelativePath, cancellationToken);
        _fileSystem.File.Move(tempDestination, op.TempPatchedFileAbsolutePath);
    }

    private async Task ApplySinglePatchAsync(
        string patchFile,
        string srcFile,
        string dstFile,
        string relativePath,
        CancellationToken cancellationToken)
    {
        // Each path is wrapped in double quotes so that paths with spaces stay single arguments.
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(_parsedArgs.BssPath!, "zucchini.exe"),
            Arguments =
                $"--patch --src_file_path=\"{srcFile}\" " +
                $"--patch_file_path=\"{patchFile}\" " +
                $"--dst_file_path=\"{dstFile}\"",
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Creates the destination's parent directory so that the patcher can write its output
        // there.
        _fileSystem.Directory.CreateDirectory(_fileSystem.Path.GetDirectoryName(dstFile));
        var exitCode = await _processLauncher.ExecuteAsync(startInfo, cancellationToken);
        // Exit code 0 returns normally. The Failed code is reported against the installed manifest
        // and CrcMismatch against the target manifest; any other non-zero code becomes
        // DeltaPatchingException carrying that code.
        if (exitCode != 0)
        {
            _log.Warn($"Zucchini failed with exit code {exitCode}");
            if (exitCode == (int)DeltaPatchingError.Types.ZucchiniExitCode.Failed)
            {
                throw new InstallationIntegrityCheckException(
                    InstallationIntegrityCheckException.ManifestSource.Installed,
                    relativePath,
                    $"Zucchini reported {DeltaPatchingError.Types.ZucchiniExitCode.Failed}.");
            }
            if (exitCode == (int)DeltaPatchingError.Types.ZucchiniExitCode.CrcMismatch)
            {
                throw new InstallationIntegrityCheckException(
                    InstallationIntegrityCheckException.ManifestSource.Target,
                    relativePath,
                    $"Zucchini reported {DeltaPatchingError.Types.ZucchiniExitCode.CrcMismatch}.");
            }
            // This exception corresponds to other errors of non-zero exitCode.
            throw new DeltaPatchingException(exitCode);
        }
    }

    private void VerifyFileCrc(
        uint fileActualCrc,
        string relativePath,
        ManifestWrapper manifest,
        InstallationIntegrityCheckException.ManifestSource source)
    {
        uint fileExpectedCrc = GetExpectedCrc(relativePath, manifest, source);
        // The message shows both values as eight hex digits, for example Expected: 0000ABCD.
        if (fileActualCrc != fileExpectedCrc)
        {
            throw new InstallationIntegrityCheckException(
                source,
                relativePath,
                $"CRC mismatch for {relativePath}. " +
                $"Expected: {fileExpectedCrc:X8}, " +
                $"Actual: {fileActualCrc:X8}");
        }
    }

    private async Task<uint> GetFileCrcAsync(
        string filePath,
        string relativePath,
        InstallationIntegrityCheckException.ManifestSource source,
        CancellationToken cancellationToken)
    {
        // A missing file becomes an integrity failure for the caller's manifest source rather than
        // an I/O error from OpenRead.
        if (!_fileSystem.File.Exists(filePath))
        {
            throw new InstallationIntegrityCheckException(
                source,
                relativePath,
                $"File not found on disk: {filePath}");
        }
        using var stream = _fileSystem.File.OpenRead(filePath);
        return await Crc32.ComputeCrc32CChecksumAsync(stream, cancellationToken);
    }

    private uint GetExpectedCrc(
        string relativePath,
        ManifestWrapper manifest,
        InstallationIntegrityCheckException.ManifestSource source)
    {
        // Any SecurityException from the lookup is reported as the path being absent from the
        // manifest.
        try
        {
            return manifest.GetExpectedCrcForBaseFile(relativePath);
        }
        catch (SecurityException)
        {
            throw new InstallationIntegrityCheckException(
                source,
                relativePath,
                $"File not found in manifest: {relativePath}");
        }
    }
}
