// The commands' interfaces, as the BSS's PPM calls them.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.PackageManager.Exe.Api.DownloadCommand
{
    public interface IDownloadCommand
    {
        /// <summary>
        /// These values arrive over IPC in PpmCommand.Types.Download, where the URL is a plain
        /// string and the size is a nullable long that stays null when its field is absent.
        /// </summary>
        Task DownloadAsync(Uri wpkUrl, string libraryRootPath, string packageName, string version,
            long? wpkSizeBytes = null, bool skipDecompressionCrcCheck = false,
            CancellationToken cancellationToken = default);
    }

    public interface IHttpDownloader
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption,
            CancellationToken cancellationToken);
    }

    /// <summary>
    /// Forwards each call unchanged to the HttpClient given to its constructor. It keeps no other
    /// state and never disposes that client, so the client's lifetime stays with whoever created
    /// it.
    /// </summary>
    public sealed class HttpDownloader(HttpClient httpClient) : IHttpDownloader
    {
        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption,
            CancellationToken cancellationToken) => httpClient.SendAsync(request, completionOption, cancellationToken);
    }
}

namespace Google.Play.Games.PackageManager.Exe.Api.InstallFiles
{
    public interface IInstallFilesCommand
    {
        /// <summary>
        /// Its parameters arrive from the BSS in PpmCommand.Types.InstallFiles, in the same order
        /// as that message's fields 1 to 8.
        /// </summary>
        Task InstallFilesAsync(string libraryRoot, string packageName, string version, byte[] manifestSignature,
            string gameTitle, long installationSize, string iconPath, bool enableIntegrityCheck,
            CancellationToken cancellationToken = default);
    }
}

namespace Google.Play.Games.PackageManager.Exe.Api.FinalizeInstallationCommand
{
    public interface IFinalizeInstallationCommand
    {
        Task FinalizeInstallationAsync(string libraryRoot, string packageName,
            CancellationToken cancellationToken = default);
    }
}

namespace Google.Play.Games.PackageManager.Exe.Api.UninstallCommand
{
    public interface IUninstallCommand
    {
        Task UninstallAsync(string libraryRoot, string packageName, bool runUninstallOperations,
            CancellationToken cancellationToken = default);
    }
}

namespace Google.Play.Games.PackageManager.Exe.Api.CleanupCommand
{
    public interface ICleanupCommand
    {
        /// <summary>
        /// Unlike the other commands, this one is synchronous and takes no cancellation token. Its
        /// two arguments come from PpmCommand.Types.Cleanup.
        /// </summary>
        void Cleanup(string libraryRoot, string packageName);
    }
}
