/*
 * Wraps the raw argument array that PpmCommandCli stores and parses later.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Cli;

using System.CommandLine;

public readonly record struct UnparsedArgs(string[] Args);
