using System;
using System.IO;
using Google.Play.Pcnative.Packaging.Format.Protos;
using Security = System.Security;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    /// <summary>
    /// Includes helpers for managing files and paths shared between the sandbox and the exe.
    /// </summary>
    internal static class PathHelpers
    {
        private static readonly string _baseDirectory = "base";

        /// <summary>
        /// Removes any trailing directory separators (both '\' and '/'
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal static string TrimEndingDirectorySeparator(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            char lastChar = path[path.Length - 1];
            if (lastChar == Path.DirectorySeparatorChar || lastChar == Path.AltDirectorySeparatorChar)
            {
                return path.Substring(0, path.Length - 1);
            }

            return path;
        }

        private static void Validate(string name)
        {
            char[] invalidChars = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // Rejects a name that would stand for its parent or climb out of it; names like "..."
            // still pass.
            if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(invalidChars) != -1)
            {
                throw new Security.SecurityException("Invalid path name: " + name);
            }
        }

        /// <summary>
        /// Checks if the given path is under the given parent path.
        /// </summary>
        public static bool IsPathUnder(string path, string parentPath)
        {
            // Resolve any relative paths (e.g. "..\") before comparing.
            path = Path.GetFullPath(path);

            // Ensure that the parent path is a directory path that ends with a separator.
            parentPath = Path.GetFullPath(parentPath);
            // Without the trailing separator, "C:\games\foo" would wrongly count "C:\games\foobar"
            // as being under it.
            if (!parentPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                parentPath = parentPath + Path.DirectorySeparatorChar;
            }

            // Case-insensitive to match Windows path semantics.
            return path.StartsWith(parentPath, StringComparison.OrdinalIgnoreCase);
        }

        internal static string GetInstallRoot(string libraryRoot, string packageName)
        {
            // packageName becomes one folder level, so it is validated before being used in a
            // path.
            Validate(packageName);
            return Path.Combine(libraryRoot, "games", packageName);
        }

        internal static string GetInstallBasePath(string libraryRoot, string packageName)
        {
            return GetBasePath(GetInstallRoot(libraryRoot, packageName));
        }

        internal static string GetDownloadVersionsPath(string libraryRoot, string packageName)
        {
            Validate(packageName);
            return Path.Combine(libraryRoot, "downloads", packageName);
        }

        internal static string GetDownloadPath(string libraryRoot, string packageName, string version)
        {
            // version is validated here; packageName is validated by GetDownloadVersionsPath.
            Validate(version);
            return Path.Combine(GetDownloadVersionsPath(libraryRoot, packageName), version);
        }

        internal static string GetWpkFilePath(string libraryRoot, string packageName, string version)
        {
            // packageName reaches this file name only after GetDownloadPath has validated it.
            return Path.Combine(GetDownloadPath(libraryRoot, packageName, version), packageName + ".wpk");
        }

        internal static string GetExtractedPath(string libraryRoot, string packageName, string version)
        {
            return Path.Combine(GetDownloadPath(libraryRoot, packageName, version), "extracted");
        }

        internal static string GetExtractedBasePath(string libraryRoot, string packageName, string version)
        {
            return GetBasePath(GetExtractedPath(libraryRoot, packageName, version));
        }

        internal static string GetPatchFilesPath(string libraryRoot, string packageName, string version)
        {
            return Path.Combine(GetExtractedPath(libraryRoot, packageName, version), "patch");
        }

        /// <summary>
        /// Path to the temporary staging directory for a one-way (WT to WTS) patch download.
        /// Patch files are extracted here during the download phase and then moved to
        /// <see cref="GetPatchFilesPath"/> by Platform_VerifyDownload.
        /// </summary>
        internal static string GetTempPatchPath(string libraryRoot, string packageName, string version)
        {
            return Path.Combine(GetDownloadPath(libraryRoot, packageName, version), "patch_tmp");
        }

        internal static string GetDeltaUpdateConfigPath(string libraryRoot, string packageName, string version)
        {
            return Path.Combine(GetPatchFilesPath(libraryRoot, packageName, version), "DeltaUpdateConfig.pb");
        }

        internal static string GetDownloadConfigPath(string libraryRoot, string packageName)
        {
            return Path.Combine(GetInstallRoot(libraryRoot, packageName), "ManagedInstallDownloadConfig.pb");
        }

        internal static string GetExtractedDownloadConfigPath(string libraryRoot, string packageName, string version)
        {
            return Path.Combine(GetExtractedPath(libraryRoot, packageName, version), "ManagedInstallDownloadConfig.pb");
        }

        internal static string GetWpkManifestPath(string libraryRoot, string packageName)
        {
            return Path.Combine(GetInstallRoot(libraryRoot, packageName), "WpkManifest.pb");
        }

        internal static string GetWpkManifestSignaturePath(string libraryRoot, string packageName)
        {
            return Path.Combine(GetInstallRoot(libraryRoot, packageName), "WpkManifest.pb.sig");
        }

        internal static string GetExtractedWpkManifestPath(string libraryRoot, string packageName, string version)
        {
            return Path.Combine(GetExtractedPath(libraryRoot, packageName, version), "WpkManifest.pb");
        }

        internal static string GetInstallationPreparationMarkerPath(string libraryRoot, string packageName, string version)
        {
            return Path.Combine(GetDownloadPath(libraryRoot, packageName, version), "installation_prepare_complete.marker");
        }

        /// <summary>
        /// Takes a path and appends a (temp) extension to it. The primary reason
        /// we use this is to avoid collisions between file names and directory names.
        /// </summary>
        /// <param name="path">The base path to extend.</param>
        /// <returns>The new path.</returns>
        internal static string AppendTempExtension(string path)
        {
            return path + ".$ppm_tmp$";
        }

        public static string GetFullPath(FileIdentifier fileIdentifier, string libraryRoot, string packageName)
        {
            // RelativeFilePath is not validated, so a rooted value makes Path.Combine drop the
            // base path entirely.
            return Path.Combine(GetInstallBasePath(libraryRoot, packageName), fileIdentifier.RelativeFilePath);
        }

        public static string GetBasePath(string rootPath)
        {
            return Path.Combine(rootPath, _baseDirectory);
        }

        public static bool IsUnderBaseDirectory(string relativePathToRoot)
        {
            // Both separators are accepted because manifest paths may use either form.
            return (relativePathToRoot.StartsWith(_baseDirectory + "\\", StringComparison.OrdinalIgnoreCase)
                || relativePathToRoot.StartsWith(_baseDirectory + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets a path relative to the installation "base" directory (removing the "base" prefix)
        /// </summary>
        /// <param name="relativePathToRoot">A path relative to the installation root directory
        /// (e.g. "base/AhlBase_x64/AhlClient_X64.exe")</param>
        /// <returns>The path relative to the installation "base" directory
        /// (e.g. "AhlBase_x64/AhlClient_X64.exe")</returns>
        public static string GetRelativePathToBaseDirectory(string relativePathToRoot)
        {
            if (!IsUnderBaseDirectory(relativePathToRoot))
            {
                throw new ArgumentException(
                    "Path is not under base directory: " + relativePathToRoot,
                    "relativePathToRoot");
            }

            // Drops "base" plus one separator; for example "base/Ahl/a.exe" becomes "Ahl/a.exe",
            // which is then converted to "Ahl\a.exe".
            var pathInManifest = relativePathToRoot.Substring(_baseDirectory.Length + 1);
            return ToNativePath(pathInManifest);
        }

        /// <summary>
        /// Converts the path to the native path representation for the current OS.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string ToNativePath(string path)
        {
            // Null and empty inputs are returned unchanged rather than throwing.
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }
    }
}
