/*
 * Reads a package's managed install download config from its path under the library root. The file
 * is opened through the manifest's VerifyHashAndOpen and parsed as protobuf.
 */
using System.IO.Abstractions;
using Google.Play.Pcnative.Packaging.Format.Protos;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    public sealed class ManagedInstallConfigUtil
    {
        private readonly IFileSystem _fileSystem;

        public ManagedInstallConfigUtil(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public ManagedInstallDownloadConfig DeserializeConfig(string libraryRoot, string packageName,
            ManifestWrapper manifest)
        {
            var configPath = PathHelpers.GetDownloadConfigPath(libraryRoot, packageName);
            // The stream is disposed when the method returns, after ParseFrom has read it.
            using var ms = manifest.VerifyHashAndOpen(configPath);
            return ManagedInstallDownloadConfig.Parser.ParseFrom(ms);
        }
    }
}
