using System;
using System.IO;
using System.IO.Abstractions;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.PackageManager.Exe.Api;
using Google.Play.Games.PackageManager.Exe.Api.DownloadCommand;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Games.Logging;

namespace Google.Play.Games.PackageManager.Exe.Impl.DownloadCommand;

/// <summary>
/// Downloads a package's WPK into the library, resuming from an existing partial file when the
/// server returns 206, then hands the file to the decompressor.
/// </summary>
public sealed class DownloadCommand : IDownloadCommand
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// HRESULT for a full disk, matched against IOException.HResult so that only that case turns
    /// into OutOfDiskException.
    /// </summary>
    private const Int32 HResultErrorDiskFull = -2147024784;

    // Using a buffer size of 16 MB for faster downloads from SPS.
    // For large files this reduces syscall overhead.
    private const Int32 DownloadBufferSize = 16 * 1024 * 1024; 

    // Dependencies
    private readonly IHttpDownloader _httpDownloader;
    private readonly IDecompressor _decompressor;
    private readonly IProgressTracker _progressTracker;
    private readonly IFileSystem _fileSystem;

    /// <summary>
    /// With 206, Content-Range carries the whole file size and Content-Length only the chunk size.
    /// Example: resuming at 600 of 1000 bytes gives Content-Length 400 and Content-Range
    /// 600-999/1000, so 1000 is returned.
    /// </summary>
    internal static Int64 DetermineTotalFileSize(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            // When you send a Range request, the server responds with a 206 Partial Content status code.
            // In this case, the Content-Length header no longer refers to the whole file size - instead,
            // it refers to the size of the chunk being sent in the response.
            Int64? range = response.Content?.Headers?.ContentRange?.Length;
            // Content-Range header provides the entire file size
            // ContentRange is of the form {first-byte}-{last-byte}/{total-length}
            if (range.HasValue)
            {
                // A 206 without a total length in Content-Range falls through to Content-Length,
                // which is then the chunk size rather than the whole file.
                return range.Value;
            }
        }

        // The Content-Length refers to the whole file size if the server gets a regular get request.
        Int64? length = response.Content?.Headers?.ContentLength;
        if (length.HasValue)
        {
            return length.Value;
        }

        // Both progress percentages divide by this size, so a missing size must stop the download
        // before anything is written.
        throw new DownloadOperationException("Total file size not provided by server.");
    }

    public DownloadCommand(
        IHttpDownloader httpDownloader,
        IDecompressor decompressor,
        IProgressTracker progressTracker,
        IFileSystem fileSystem)
    {
        _httpDownloader = httpDownloader;
        _decompressor = decompressor;
        _progressTracker = progressTracker;
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Other version directories are deleted before any network call, so this run never restores
    /// them, even if it later fails.
    /// </summary>
    public async Task DownloadAsync(
        Uri wpkUrl,
        string libraryRootPath,
        string packageName,
        string version,
        Int64? wpkSizeBytes = null,
        Boolean skipDecompressionCrcCheck = false,
        CancellationToken cancellationToken = default)
    {
        _log.Info($"Downloading started for {packageName} version {version}.");
        string outputDownloadPath = PathHelpers.GetDownloadPath(libraryRootPath, packageName, version);
        string wpkPath = PathHelpers.GetWpkFilePath(libraryRootPath, packageName, version);
        string extractedPath = PathHelpers.GetExtractedPath(libraryRootPath, packageName, version);
        _fileSystem.Directory.CreateDirectory(outputDownloadPath);

        var otherVersionsPath = PathHelpers.GetDownloadVersionsPath(libraryRootPath, packageName);
        var directories = _fileSystem.Directory.GetDirectories(otherVersionsPath);
        foreach (var dir in directories)
        {
            // Full paths are compared case-insensitively so the target version's own directory is
            // never deleted, even when it is spelled differently.
            if (Path.GetFullPath(dir).Equals(Path.GetFullPath(outputDownloadPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                _log.Info($"Cleaning up other version: {dir}");
                _fileSystem.Directory.Delete(dir, recursive: true);
            }
            catch (Exception ex)
            {
                // A directory that cannot be deleted, for example because it is locked, does not
                // stop the download of the requested version.
                _log.Warn($"Ignoring exception when cleaning up other versions: {ex}");
            }
        }

        // A missing WPK next to an existing extracted directory is taken as a finished earlier
        // run, so the decompressor is never called in that case.
        if (!_fileSystem.File.Exists(wpkPath) && _fileSystem.Directory.Exists(extractedPath))
        {
            _log.Info($"WPK is missing but extracted directory exists. Assuming decompression completed. ",
                $"Skipping download and decompression.");
            _progressTracker.SetDownloadComplete();
            _progressTracker.SetDecompressionComplete();
            return;
        }

        try
        {
            await DownloadWpkAsync(wpkUrl, wpkPath, wpkSizeBytes, cancellationToken);
        }
        catch (HttpRequestException e)
        {
            // Only connection failures during the request become NetworkingException; read errors
            // are wrapped later, in ReadFromHttpStreamAsync.
            throw new NetworkingException("Failed to connect to server.", e);
        }

        await _decompressor.DecompressWpkAsync(wpkPath, extractedPath, _progressTracker, 
            skipDecompressionCrcCheck, cancellationToken);
    }

    /// <summary>
    /// The size of the file already on disk is used as the resume offset; the server's status code
    /// then decides whether to append or overwrite.
    /// </summary>
    private async Task DownloadWpkAsync(Uri url,
        string fullWpkFilePath,
        Int64? wpkSizeBytes,
        CancellationToken cancellationToken)
    {
        // 1. Determine the starting byte: If the file exists, we're resuming.
        Int64 startOffset = GetInitialStartOffset(fullWpkFilePath);

        // Without an expected size, a file that is already complete still sends a Range request
        // starting at its own length, which may come back as 416.
        if (wpkSizeBytes.HasValue)
        {
            Int64 expectedSize = wpkSizeBytes.Value;
            if (startOffset == expectedSize)
            {
                _log.Info($"WPK file is already fully downloaded. Skipping download.");
                _progressTracker.SetDownloadMode(DownloadStatusState.Types.PpmDownloadMode.None);
                _progressTracker.SetDownloadComplete();
                return;
            }
            // A file larger than the expected size cannot be resumed, so it throws instead of
            // overwriting.
            if (startOffset > expectedSize)
            {
                throw new DownloadOperationException(
                    $"Size of wpk on disk ({startOffset}) is bigger than size from request {wpkSizeBytes}");
            }
        }

        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);

        // With no partial file, no Range header is sent, so a 206 reply is not expected.
        if (startOffset > 0)
        {
            // 2. Add the Range header for resuming: Range: bytes={startOffset}-
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(startOffset, null);
        }

        // 3. Send request and get response headers immediately.
        //    HttpCompletionOption.ResponseHeadersRead prevents buffering the entire response.
        using HttpResponseMessage response =
            await _httpDownloader.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        // HandleResponseStatusAndSetDownloadParams replaces this value based on the status code.
        FileMode fileMode = FileMode.Create;  // Default is to overwrite the file from the beginning;

        HandleResponseStatusAndSetDownloadParams(response, ref startOffset, ref fileMode);

        Int64 totalFileSize = DetermineTotalFileSize(response);
        _log.Info($"Total file size of WPK: {ByteSizeFormatter.SizeSuffix(totalFileSize)}");

        var downloadContext = new DownloadContext(startOffset, fileMode, totalFileSize);

        await DownloadStreamLoopAsync(downloadContext, response, fullWpkFilePath, cancellationToken);
    }

    /// <summary>
    /// The switch below handles only success codes; 416 and non-2xx codes have already thrown. On
    /// return, startOffset and fileMode match what the server is actually sending.
    /// </summary>
    private void HandleResponseStatusAndSetDownloadParams(HttpResponseMessage response,
        ref Int64 startOffset, ref FileMode fileMode)
    {
        _log.Info($"Server responded with: {response.StatusCode}");
        // 4. Handle the response status code
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // Server couldn't honor the Range request. This might happen if the file changed
            // or the requested range is invalid. Fall back to a full download.
            throw new ResumeDownloadException($"server couldn't resume from byte {startOffset}");
        }
        else if (!response.IsSuccessStatusCode)
        {
            // Handle other potential errors
            throw new HttpException(response);
        }
        // If the server didn't start supporting resuming range requests, it
        // needs to respond with OK.
        // If the server did start supporting range requests, it needs to
        // respond with 206 to signal it is respecting our request.

        switch (response.StatusCode)
        {
            case HttpStatusCode.OK:
                // A 200 reply to a Range request carries the whole file, so appending it would
                // duplicate the first startOffset bytes.
                if (startOffset > 0)
                {
                    _log.Warn($"Server sent full content despite Range request. Overwriting partial file.");
                }
                // Server either ignored the Range header or doesn't support it, sending the full file.
                // Overwrite the local file.
                startOffset = 0;
                _progressTracker.SetDownloadMode(DownloadStatusState.Types.PpmDownloadMode.NewDownload);
                fileMode = FileMode.Create;
                break;
            case HttpStatusCode.PartialContent:
                // Server honored the Range request and is sending the corresponding part.
                // The Content-Length header here refers to the length of the *requested chunk* (e.g., the delta).
                // Append data to the existing file.
                if (startOffset == 0)
                {
                    _log.Warn($"startOffset shouldn't be 0, appending anyways.");
                }

                _log.Info($"Server accepted Range request. Resuming download.");
                _progressTracker.SetDownloadMode(DownloadStatusState.Types.PpmDownloadMode.Resume);
                fileMode = FileMode.Append;
                break;
            // Any other 2xx is treated as a full body: the offset is reset and the file is
            // truncated.
            default:
                // This case is less common but possible with unforeseen server behavior or proxies.
                // Treat unexpected success codes (like 2xx other than OK/PartialContent) cautiously.
                _log.Warn($"Received unexpected HTTP code {response.StatusCode}. Assuming new download.");
                startOffset = 0; // Assume we need to start over
                _progressTracker.SetDownloadMode(DownloadStatusState.Types.PpmDownloadMode.NewDownload);
                fileMode = FileMode.Create;
                break;
        }
    }

    /// <summary>
    /// Returns 0 when there is no file; otherwise returns the file's current length in bytes.
    /// </summary>
    private Int64 GetInitialStartOffset(string fullWpkFilePath)
    {
        if (_fileSystem.File.Exists(fullWpkFilePath))
        {
            Int64 existingLength = _fileSystem.FileInfo.New(fullWpkFilePath).Length;
            _log.Info($"Attempting to resume partial download. Current file size: ",
                $"{ByteSizeFormatter.SizeSuffix(existingLength)}");
            return existingLength;
        }

        _log.Info($"No partial file found. Starting new download.");
        return 0L;
    }

    private async Task DownloadStreamLoopAsync(DownloadContext downloadContext, HttpResponseMessage response,
        string fullWpkFilePath, CancellationToken cancellationToken)
    {
        // Open the local file stream in append or write mode based on server response
        using FileSystemStream wpkFileStream = InitializeFileStream(fullWpkFilePath, downloadContext);

        // Get the HTTP response stream
        using Stream httpStream = await response.Content.ReadAsStreamAsync().WaitAsync(cancellationToken);

        // Tracking starts only after the file and stream are open, so the progress base comes from
        // the final context.
        _progressTracker.StartTrackingDownload(downloadContext);

        // Download the response stream to disk
        Byte[] buffer = new Byte[DownloadBufferSize];
        var downloadStopWatch = System.Diagnostics.Stopwatch.StartNew();
        _log.Info($"Starting to read from network stream...");
        Boolean success = false;
        try
        {
            Int32 bytesRead;
            while ((bytesRead = await ReadFromHttpStreamAsync(httpStream, buffer, cancellationToken)) > 0)
            {
                await WriteToLocalStreamAsync(wpkFileStream, buffer, bytesRead, cancellationToken);
                _progressTracker.UpdateDownloadProgress(bytesRead);
            }

            // Reached only when the stream ends with zero bytes; a shortened body is not an error
            // here, and the tracker just logs it as incomplete.
            _progressTracker.SetDownloadComplete(response.StatusCode);
            success = true;
        }
        finally
        {
            downloadStopWatch.Stop();
            _log.Info($"Total download Time: {downloadStopWatch.Elapsed.TotalMilliseconds:F4} ms. ",
                $"Success: {success}");
        }
    }

    private static async Task<Int32> ReadFromHttpStreamAsync(Stream httpStream, Byte[] buffer,
        CancellationToken cancellationToken)
    {
        try
        {
            return await httpStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
        }
        catch (IOException e)
        {
            // Read failures are wrapped as NetworkingException so callers can tell them apart from
            // disk errors.
            throw new NetworkingException("Network error while downloading wpk: " + e.Message, e);
        }
    }

    private static async Task WriteToLocalStreamAsync(FileSystemStream wpkZipFileStream, Byte[] buffer,
        Int32 bytesToWrite, CancellationToken cancellationToken)
    {
        try
        {
            await wpkZipFileStream.WriteAsync(buffer, 0, bytesToWrite, cancellationToken);
        }
        catch (IOException e) when (e.HResult == HResultErrorDiskFull)
        {
            throw new OutOfDiskException("Ran out of disk space while downloading file.");
        }
    }

    private FileSystemStream InitializeFileStream(string filePath, DownloadContext context)
    {
        var fileStream = _fileSystem.FileStream.New(
            filePath,
            context.FileMode,
            FileAccess.Write,
            FileShare.None,
            bufferSize: DownloadBufferSize,
            useAsync: true);
        // Append mode already positions the stream at the end of the file; the seek makes the
        // write position match the offset the server resumed from.
        if (context.StartOffset > 0 && context.FileMode == FileMode.Append)
        {
            _log.Info($"Resuming download. Seeking to offset {context.StartOffset}.");
            fileStream.Seek(context.StartOffset, SeekOrigin.Begin);
        }

        return fileStream;
    }
}
