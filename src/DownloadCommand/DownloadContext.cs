using System;
using System.IO;

namespace Google.Play.Games.PackageManager.Exe.Impl.DownloadCommand;

// Record easily equals all fields, tests use equality.
public readonly record struct DownloadContext(Int64 StartOffset, FileMode FileMode, Int64 TotalFileSize);
