/*
 * Loads a signed package manifest, checks its signature against the embedded public key before
 * parsing it, and indexes its entries by absolute path under a chosen root directory. Deserialize
 * reads the manifest and its signature file from an installed package's root. DeserializeExtracted
 * reads the manifest from a version's extracted download folder and takes the signature from the
 * caller. Building the index rewrites each entry's FilePath in place to native separators, and
 * then keys it by Path.GetFullPath under the root, ignoring case. Every later lookup resolves its
 * input the same way, and any path missing from the index throws SecurityException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using Google.Play.Games.PackageManager.Exe.Api;
using Google.Protobuf;
using Play.Pcnative.Packaging.Format.Proto.Download;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    /// <summary>
    /// Provides utilities that make it easier to read and verify information in a WpkManifest.  Should only be created
    /// after the manifest signature is validated.
    /// </summary>
    public sealed class ManifestWrapper
    {
        // Info from `keyviewer`
        private static readonly byte[] _publicKey = Convert.FromBase64String(
            "CJuF0r0BEpYBCokBCjV0eXBlLmdvb2dsZWFwaXMuY29tL2dvb2dsZS5jcnlwdG8udGluay5FY2RzYVB1YmxpY0tl" +
            "eRJOEgYIAxACGAIaIQDtBqkWvClLK1Oak7YjwomizBqn2zfaZyAGt2OKZrLPXyIhAB7zsTriSWSeFuJN3Ehw" +
            "qYRtelAJTCHtllx8WHhcDZ31GAMQARibhdK9ASAB");

        /// <summary>
        /// Root that manifest entry paths are relative to; base-file lookups add the "base" folder
        /// under it.
        /// </summary>
        private readonly string _manifestEntriesRootDir;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Keys are fully resolved absolute paths compared with OrdinalIgnoreCase, so "X\A.DLL" and
        /// "x\a.dll" find the same entry.
        /// </summary>
        private readonly Dictionary<string, WpkManifestEntry> _entriesByFullPath;

        /// <summary>
        /// Takes an already-parsed manifest and does no signature check of its own.
        /// </summary>
        internal ManifestWrapper(
            WpkManifest manifest,
            string manifestEntriesRootDir,
            IFileSystem fileSystem)
        {
            _manifestEntriesRootDir = manifestEntriesRootDir;
            _fileSystem = fileSystem;
            _entriesByFullPath = CreateEntriesByFullPath(manifest, manifestEntriesRootDir);
        }

        private ManifestWrapper(string manifestEntriesRootDir,
                                string manifestPath,
                                byte[] signature,
                                IFileSystem fileSystem,
                                ITinkWrapper tinkWrapper)
        {
            // Read manifest and verify
            byte[] manifestBytes = fileSystem.File.ReadAllBytes(manifestPath);
            // Verification runs on the raw bytes before they are parsed, so unsigned or altered
            // content never reaches the protobuf parser.
            if (!tinkWrapper.VerifyPublicKey(manifestBytes, signature, _publicKey))
            {
                throw new SignatureMismatchException("Manifest signature verification failed for " + manifestPath);
            }

            // Parses the same bytes that were verified, not a second read of the file.
            WpkManifest manifest = WpkManifest.Parser.ParseFrom(manifestBytes);

            _manifestEntriesRootDir = manifestEntriesRootDir;
            _fileSystem = fileSystem;
            _entriesByFullPath = CreateEntriesByFullPath(manifest, manifestEntriesRootDir);
        }

        /**
         * Delayed load
         */
        public static ManifestWrapper Deserialize(string libraryRoot,
                                                  string packageName,
                                                  IFileSystem fileSystem,
                                                  ITinkWrapper tinkWrapper)
        {
            // GetInstallRoot validates packageName and throws SecurityException for an empty name,
            // ".", "..", or a name containing a directory separator.
            string installRoot = PathHelpers.GetInstallRoot(libraryRoot, packageName);
            string manifestPath = PathHelpers.GetWpkManifestPath(libraryRoot, packageName);
            string signaturePath = PathHelpers.GetWpkManifestSignaturePath(libraryRoot, packageName);

            // Read signature file
            byte[] signature = fileSystem.File.ReadAllBytes(signaturePath);

            // The install root is both where the manifest sits and the root that entry paths
            // resolve against.
            return new ManifestWrapper(installRoot, manifestPath, signature, fileSystem, tinkWrapper);
        }

        public static ManifestWrapper DeserializeExtracted(string libraryRoot,
                                                           string packageName,
                                                           string version,
                                                           byte[] manifestSignature,
                                                           IFileSystem fileSystem,
                                                           ITinkWrapper tinkWrapper)
        {
            // Entry paths here resolve under the extracted folder inside the version's download
            // folder, not under the install root.
            string extractedPath = PathHelpers.GetExtractedPath(libraryRoot, packageName, version);
            string manifestPath = PathHelpers.GetExtractedWpkManifestPath(libraryRoot, packageName, version);
            return new ManifestWrapper(extractedPath, manifestPath, manifestSignature, fileSystem, tinkWrapper);
        }

        /// <summary>
        /// Example on Windows: root C:\lib\games\pkg and "bin\a.dll" resolve to
        /// C:\lib\games\pkg\base\bin\a.dll, which matches a manifest entry "base/bin/a.dll".
        /// </summary>
        public uint GetExpectedCrcForBaseFile(string relativePathToBase)
        {
            string fullPath = Path.GetFullPath(Path.Combine(PathHelpers.GetBasePath(_manifestEntriesRootDir), relativePathToBase));
            if (!_entriesByFullPath.TryGetValue(fullPath, out WpkManifestEntry entry))
            {
                throw new SecurityException("Attempted to get a file not listed in the manifest: " + fullPath);
            }

            return entry.Crc32C;
        }

        /// <summary>
        /// Uses the same resolution as GetExpectedCrcForBaseFile but returns false instead of
        /// throwing.
        /// </summary>
        public bool ContainsBaseFile(string relativePathToBase)
        {
            string fullPath = Path.GetFullPath(Path.Combine(PathHelpers.GetBasePath(_manifestEntriesRootDir), relativePathToBase));
            return _entriesByFullPath.ContainsKey(fullPath);
        }

        /// <summary>
        /// Returned paths are relative to the base folder, so they can go straight back into
        /// ContainsBaseFile or GetExpectedCrcForBaseFile.
        /// </summary>
        public IEnumerable<string> GetBaseFileRelativePaths()
        {
            foreach (WpkManifestEntry entry in _entriesByFullPath.Values)
            {
                // Some files in the manifest are not in the "base" directory.
                // Trim ones that aren't before returning.
                if (PathHelpers.IsUnderBaseDirectory(entry.FilePath))
                {
                    // For example, "base\bin\a.dll" becomes "bin\a.dll".
                    yield return PathHelpers.GetRelativePathToBaseDirectory(entry.FilePath);
                }
            }
        }

        /// <summary>
        /// The caller owns the returned stream. It is positioned at 0 and has already been read
        /// once in full to hash it.
        /// </summary>
        public FileSystemStream VerifyHashAndOpen(string fullPath)
        {
            // The lookup runs before the file is opened, so a path missing from the manifest
            // throws without touching the file.
            byte[] expectedHash = GetExpectedHash(fullPath);
            FileSystemStream fileStream = _fileSystem.File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using (SHA256 sha256 = SHA256.Create())
            {
                if (!sha256.ComputeHash(fileStream).SequenceEqual(expectedHash))
                {
                    // A stream that fails the check is closed here so that it is not leaked when
                    // the exception is thrown.
                    fileStream.Dispose();
                    throw new SecurityException("File hash does not match manifest: " + fullPath);
                }

                // ComputeHash leaves the stream at its end, so it is rewound for the caller.
                fileStream.Position = 0;
                return fileStream;
            }
        }

        internal byte[] GetExpectedHash(string fullPath)
        {
            // Resolves "..", relative segments and separator differences so the key has the same
            // form as the index.
            string normalizedPath = Path.GetFullPath(fullPath);
            if (!_entriesByFullPath.TryGetValue(normalizedPath, out WpkManifestEntry entry))
            {
                throw new SecurityException("Attempted to open a file not listed in the manifest: " + fullPath);
            }

            // The manifest stores the SHA-256 digest as Base64. A malformed value throws
            // FormatException here.
            return Convert.FromBase64String(entry.Sha256Hash);
        }

        /// <summary>
        /// Converts Manifest entry paths and join it with manifestDir to create full path. This is required
        /// for two reasons.,
        ///          * Hash validation on WtAggregateImage requires linux format (with `/` instead of `\`)
        ///          * Call to Path.Combine() later checks for parent directory escapes but it fails due
        ///            to mix of `/` and `\` on Win11.
        /// </summary>
        private static void NormalizeManifestPaths(WpkManifest manifest)
        {
            // Changes the parsed manifest object in place, so callers that still hold it see
            // native paths afterwards.
            foreach (WpkManifestEntry entry in manifest.ManifestEntry)
            {
                entry.FilePath = PathHelpers.ToNativePath(entry.FilePath);
            }
        }

        private static Dictionary<string, WpkManifestEntry> CreateEntriesByFullPath(WpkManifest manifest, string manifestDir)
        {
            NormalizeManifestPaths(manifest);
            // ToDictionary throws ArgumentException if two entries resolve to the same full path,
            // case ignored.
            return manifest.ManifestEntry.ToDictionary(
                e => Path.GetFullPath(Path.Combine(manifestDir, e.FilePath)),
                e => e,
                StringComparer.OrdinalIgnoreCase);
        }
    }
}
