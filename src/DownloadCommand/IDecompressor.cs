/*
 * Contract for extracting a WPK archive into a directory while reporting to a progress tracker,
 * from either an archive file path or an open stream.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.DownloadCommand;

using System.IO;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;

public interface IDecompressor {
  Task DecompressWpkAsync(string sourceArchivePath,
                          string destinationDirectory,
                          IProgressTracker progressTracker,
                          bool skipDecompressionCrcCheck = false,
                          CancellationToken cancellationToken = default);

  /// <summary>
  /// Unlike the file form, the stream form needs the total uncompressed size passed in. Both forms
  /// default to not skipping the CRC check and accept a cancellation token.
  /// </summary>
  Task StreamDecompressWpkAsync(Stream inputStream,
                                string destinationDirectory,
                                IProgressTracker progressTracker,
                                long totalUncompressedSize,
                                bool skipDecompressionCrcCheck = false,
                                CancellationToken cancellationToken = default);
}
