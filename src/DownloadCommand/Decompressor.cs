/*
 * Extracts a zip archive into a destination directory, either from an archive file on disk, which
 * is deleted once extraction succeeds, or from a forward-only stream whose total uncompressed size
 * the caller supplies. Both paths hand every entry to ProcessEntryAsync. It rejects entries that
 * resolve outside the destination, creates directory entries, and skips files that already exist
 * when their CRC matches or checking is deferred. Other files are written to a temporary path and
 * moved into place only after the CRC check. The progress tracker is started with the total
 * uncompressed byte count and advanced per written chunk or skipped entry. It is marked complete
 * only when the whole call succeeds.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Google.Hpe.Utils;
using Google.Play.Games.PackageManager.Exe.Api.DownloadCommand;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using ICSharpCode.SharpZipLib.Zip;
using Google.Play.Games.Logging;

namespace Google.Play.Games.PackageManager.Exe.Impl.DownloadCommand
{

/// <summary>
/// Implementation of <see cref="IDecompressor" /> (internal).
/// </summary>
public class Decompressor : IDecompressor
{
    /// <summary>
    /// Used both as the size of the shared read buffer and as the buffer size of each destination
    /// FileStream, so each read and each write moves up to 16 MiB.
    /// </summary>
    private const int DecompressorBufferSize = 16 * 1024 * 1024;
    
    private static readonly Logger _log = Logger.ForEnclosingType();
    
    private readonly IFileSystem _fileSystem;

    public Decompressor(
        IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <inheritdoc cref="IDecompressor.DecompressWpkAsync(string,string,IProgressTracker,bool,CancellationToken)" />
    public async Task DecompressWpkAsync(
        string sourceArchivePath,
        string destinationDirectory,
        IProgressTracker progressTracker,
        bool skipDecompressionCrcCheck = false,
        CancellationToken cancellationToken = default(CancellationToken))
    {
        _log.Info($"Starting decompression of '{sourceArchivePath}'...");
        var stopWatch = Stopwatch.StartNew();
        // Set only once the try body finishes, so the finally block can log the outcome and report
        // completion without catching the exception, which still propagates.
        bool success = false;
        try
        {
            await DecompressInternalAsync(
                sourceArchivePath,
                destinationDirectory,
                progressTracker,
                skipDecompressionCrcCheck,
                cancellationToken);

            _log.Info(
                $"Decompression complete. Deleting archive file: '{sourceArchivePath}'.");
            // An exception from extraction skips this line, so the archive stays on disk. An empty
            // archive returns early from DecompressInternalAsync without error and is still
            // deleted here.
            _fileSystem.File.Delete(sourceArchivePath);
            success = true;
        }
        finally
        {
            stopWatch.Stop();
            _log.Info(
                $"Decompression of '{sourceArchivePath}' completed in ",
                $"{stopWatch.ElapsedMilliseconds}ms. Success: {success}");
            // An empty archive also reaches this point with success true. The streaming variant
            // instead reports completion itself before its try block.
            if (success)
            {
                progressTracker.SetDecompressionComplete();
            }
        }
    }

    private async Task DecompressInternalAsync(
        string sourceArchivePath,
        string destinationDirectory,
        IProgressTracker progressTracker,
        bool skipDecompressionCrcCheck,
        CancellationToken cancellationToken)
    {
        // Both the file stream and the ZipArchive stay open until every entry has been processed,
        // because each entry stream reads from them.
        using var archiveStream = _fileSystem.File.OpenRead(sourceArchivePath);
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read);

        // Directory entries have length 0, so only file bytes count. Entries of 10 and 5 bytes
        // give 15. An archive holding only directories sums to 0 and returns before any directory
        // is created.
        long totalUncompressedSize = archive.Entries.Sum(
            entry => entry.Length);
        if (totalUncompressedSize == 0)
        {
            _log.Warn("Archive is empty or contains no files to decompress.");
            return;
        }

        progressTracker.StartTrackingDecompression(totalUncompressedSize);

        // to reduce the number of allocations, allocate a single buffer here and reuse
        // it for each file
        var decompressionBuffer = new byte[DecompressorBufferSize];
        foreach (var entry in archive.Entries)
        {
            // An empty Name means the full name ends in a separator, which is how this path
            // detects a directory entry.
            using var entryStream = entry.Open();
            await ProcessEntryAsync(
                entry.FullName,
                string.IsNullOrEmpty(entry.Name),
                entry.Length,
                ZipArchiveEntryCrcAccessor.GetCrc32(entry),
                entryStream,
                destinationDirectory,
                progressTracker,
                skipDecompressionCrcCheck,
                decompressionBuffer,
                cancellationToken);
        }
    }

    /// <inheritdoc cref="IDecompressor.StreamDecompressWpkAsync(Stream,string,IProgressTracker,long,bool,CancellationToken)" />
    public async Task StreamDecompressWpkAsync(
        Stream inputStream,
        string destinationDirectory,
        IProgressTracker progressTracker,
        long totalUncompressedSize,
        bool skipDecompressionCrcCheck = false,
        CancellationToken cancellationToken = default(CancellationToken))
    {
        _log.Info($"Starting streaming decompression to '{destinationDirectory}'...");
        var stopwatch = Stopwatch.StartNew();
        bool success = false;

        // The size comes from the caller rather than the stream, so zero finishes immediately
        // without reading inputStream at all.
        if (totalUncompressedSize == 0)
        {
            _log.Warn("Archive is empty or contains no files to decompress.");
            progressTracker.SetDecompressionComplete();
            return;
        }

        progressTracker.StartTrackingDecompression(totalUncompressedSize);

        try
        {
            // GetNextEntry is a synchronous call, so the whole loop runs on a thread-pool thread.
            // The token passed to Task.Run only stops a start that is already cancelled; later
            // cancellation is seen inside ProcessEntryAsync.
            await Task.Run(async () =>
            {
                using var zipStream = new ZipInputStream(inputStream);
                // Allocated once per call and reused by every entry. The loop awaits each entry
                // before taking the next, so the buffer is never used concurrently.
                var decompressionBuffer = new byte[DecompressorBufferSize];
                ZipEntry? entry;
                // Entries arrive in stream order, and zipStream itself is passed as the entry
                // stream, reading only the current entry's data. For a skipped entry nothing is
                // read here, and the next GetNextEntry call moves past its data.
                while ((entry = zipStream.GetNextEntry()) != null)
                {
                    await ProcessEntryAsync(
                        entry.Name,
                        entry.IsDirectory,
                        entry.Size,
                        // An entry whose CRC follows its data has none yet: 0 leaves the check to
                        // the zip stream, which compares it once the entry is read.
                        entry.HasCrc ? (uint)entry.Crc : 0,
                        zipStream,
                        destinationDirectory,
                        progressTracker,
                        skipDecompressionCrcCheck,
                        decompressionBuffer,
                        cancellationToken);
                }
            }, cancellationToken);
            
            success = true;
        }
        finally
        {
            stopwatch.Stop();
            _log.Info($"Decompressed to '{destinationDirectory}'. Elapsed: {stopwatch.ElapsedMilliseconds}ms. Success: {success}");
            if (success)
            {
                progressTracker.SetDecompressionComplete();
            }
        }
    }

    private async Task ProcessEntryAsync(
        string entryName,
        bool isDirectory,
        long entryLength,
        uint expectedCrc32,
        Stream entryStream,
        string destinationDirectory,
        IProgressTracker progressTracker,
        bool skipDecompressionCrcCheck,
        byte[] decompressionBuffer,
        CancellationToken cancellationToken)
    {
        // Checked once per entry before any file work; the reads and writes below also receive the
        // token.
        cancellationToken.ThrowIfCancellationRequested();

        // GetFullPath folds ".." segments, and Combine returns a rooted entry name unchanged. With
        // destination C:\lib, the entry "..\x.dll" resolves to C:\x.dll and fails the check below.
        string fullDecompressionPath = _fileSystem.Path.GetFullPath(
            _fileSystem.Path.Combine(destinationDirectory, entryName));

        if (!PathHelpers.IsPathUnder(fullDecompressionPath, destinationDirectory))
        {
            throw new SecurityException(
                "Attempted to extract file outside of the destination directory: " +
                entryName);
        }

        // Directory entries only create the folder and add no progress, since they carry no data.
        if (isDirectory)
        {
            _fileSystem.Directory.CreateDirectory(fullDecompressionPath);
            return;
        }

        // A file reaches its final path only through the Move at the end, so a file found here is
        // normally one already fully extracted, and a repeated run skips it.
        if (_fileSystem.File.Exists(fullDecompressionPath))
        {
            if (skipDecompressionCrcCheck)
            {
                _log.Info($"Skipping '{entryName}' because it already exists and ",
                    "integrity check is deferred.");
                // Progress still advances by the full entry length so the total can reach 100%.
                progressTracker.UpdateDecompressionProgress(entryLength);
                return;
            }
            // An expected CRC of 0, as streaming entries without a leading CRC pass, makes
            // VerifyCrcAsync return true, so such existing files are kept.
            if (await VerifyCrcAsync(fullDecompressionPath, expectedCrc32, cancellationToken))
            {
                _log.Info($"Skipping '{entryName}' because it already exists and CRC matches.");
                progressTracker.UpdateDecompressionProgress(entryLength);
                return;
            }
            else
            {
                _log.Info($"Corruption detected. " + 
                    $"Deleting file and re-decompressing.");
                _fileSystem.File.Delete(fullDecompressionPath);
            }
        }

        // The path is under destinationDirectory, so it always has a parent directory name.
        string directoryPath = _fileSystem.Path.GetDirectoryName(fullDecompressionPath)!;
        _fileSystem.Directory.CreateDirectory(directoryPath);

        // Data goes to the temporary path first, so an interrupted write leaves only the temporary
        // file. FileMode.Create truncates it on the next attempt.
        string tempDecompressionPath =
            PathHelpers.AppendTempExtension(fullDecompressionPath);

        using (var destinationStream = _fileSystem.FileStream.New(
                   tempDecompressionPath,
                   FileMode.Create,
                   FileAccess.Write,
                   FileShare.None,
                   DecompressorBufferSize,
                   useAsync: true))
        {
            try
            {
                int bytesDecompressed;
                // ReadAsync returns 0 at the end of the entry. Progress counts decompressed bytes,
                // matching the uncompressed total passed to StartTrackingDecompression.
                while ((bytesDecompressed = await entryStream.ReadAsync(
                           decompressionBuffer,
                           0,
                           decompressionBuffer.Length,
                           cancellationToken)) > 0)
                {
                    await destinationStream.WriteAsync(
                        decompressionBuffer, 0, bytesDecompressed, cancellationToken);
                    progressTracker.UpdateDecompressionProgress(bytesDecompressed);
                }
            }
            catch (ZipException ex) when (ex.Message.Contains("CRC mismatch"))
            {
                throw new CrcMismatchException("CRC32 checksum mismatch for '" + entryName + "'");
            }
        }

        // Recomputes the CRC from the bytes actually written. With skipDecompressionCrcCheck no
        // check runs and the file is moved as is.
        if (!skipDecompressionCrcCheck && 
            !(await VerifyCrcAsync(tempDecompressionPath, expectedCrc32, cancellationToken)))
        {
            throw new CrcMismatchException("CRC32 checksum mismatch for '" + entryName + "'");
        }

        // Runs after the destination stream is disposed, so the temporary file is closed. Any
        // earlier file at the final path was deleted above.
        _fileSystem.File.Move(tempDecompressionPath, fullDecompressionPath);
    }

    private async Task<bool> VerifyCrcAsync(
        string filePath, uint expectedCrc32, CancellationToken cancellationToken = default(CancellationToken))
    {
        using var fileStream = _fileSystem.File.OpenRead(filePath);

        // 0 is taken as an unknown CRC and accepted whatever the content. For an empty file 0 is
        // also the true CRC32, so the error is logged only for non-empty files.
        if (expectedCrc32 == 0)
        {
            if (fileStream.Length > 0)
            {
                _log.Error($"CRC32 should not be 0 for a non-empty file: " +
                    $"'{filePath}'.", " Skipping CRC check.");
            }
            return true;
        }

        // Reads the file from its start to the end through the already opened stream.
        var actualCrc32 = await Crc32.ComputeCrc32IeeeChecksumAsync(
            fileStream, cancellationToken);
        
        bool crcMatches = expectedCrc32 == actualCrc32;
        if (!crcMatches)
        {
            _log.Warn($"CRC mismatch for '{filePath}'. " + 
                $"expected: {expectedCrc32}, ", $"actual: {actualCrc32}");
        }
        return crcMatches;
    }
}
}
