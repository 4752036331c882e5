/*
 * Immutable holder for parsed command-line settings, with the timeout already converted to a
 * TimeSpan. A default instance has null strings and a zero timeout.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Cli;

using System;
using System.CommandLine;

public readonly record struct ParsedArgs(string PipeName, string LogPath, string BssPath, TimeSpan PpmCommandReceiveTimeout, string CrashpadPipeName, string CrashpadHandlerExePath, string HpeVersion, string ProductName, string? GlobalAnnotationsBase64 = null, string? CrashReportLogFileName = null, bool EnableElevatedCrashpad = false);
