using System;
using System.IO.Compression;
using System.Reflection;
using Google.Play.Games.Logging;

namespace Google.Play.Games.PackageManager.Exe.Impl.DownloadCommand;

// Note: as per https://github.com/dotnet/runtime/issues/6825 .NET doesn't provide an easy
// way to validate entry's CRC32. This class is in place to handle this validation manually
// because the DTF expect the layout to align with the .wpk spec, which specifies that the
// CRC value must be populated: https://developer.android.com/guide/playcore/wpk#working_with_wpk_files
//
// If in the future .NET does provide an easy way to validate an entry's CRC32, this class can be removed.
public static class ZipArchiveEntryCrcAccessor
{
    private static readonly Logger _log = Logger.ForEnclosingType();
    /// <summary>
    /// Private field of ZipArchiveEntry read through reflection; it is null if the field is absent
    /// or the lookup failed.
    /// </summary>
    private static readonly FieldInfo? _crc32Field;

    static ZipArchiveEntryCrcAccessor()
    {
        try
        {
            _crc32Field = typeof(ZipArchiveEntry).GetField(
                "_crc32",
                BindingFlags.NonPublic | BindingFlags.Instance);

            if (_crc32Field == null)
            {
                _log.Error($"Failed to find '_crc32' field on ZipArchiveEntry. Treating it as 0.");
            }
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to initialize ZipArchiveEntryCrcAccessor. CRC32 checks will not ",
              $"be available. {ex:full}");
            _crc32Field = null;
        }
    }

    /// <summary>
    /// Returns 0 whenever the CRC cannot be read, so 0 also covers an unavailable value and callers
    /// cannot tell the two cases apart.
    /// </summary>
    public static UInt32 GetCrc32(ZipArchiveEntry entry)
    {
        try
        {
            // Any value that is not a UInt32, including a field of another type, also yields 0.
            return _crc32Field?.GetValue(entry) is UInt32 crc ? crc : 0;
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to get CRC32 from ZipArchiveEntry '{entry.FullName}'. ",
            $"Defaulting to 0. {ex:full}");
            return 0;
        }
    }
}
