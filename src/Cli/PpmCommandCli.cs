/*
 * Defines the executable's command-line options and parses the stored raw arguments with
 * System.CommandLine. The constructor creates eleven options: eight required strings, two optional
 * strings and an optional bool. It registers each one as a global option on this root command.
 * ParseArgs runs the parser and reads each option back; if any required value is null, it returns
 * a default ParsedArgs instead of throwing. ShowHelp uses its own parser that only prints help.
 */
namespace Google.Play.Games.PackageManager.Exe.Impl.Cli;

using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;

public sealed class PpmCommandCli : RootCommand {
  private const string CommandDescription = @"Play Package Manager";

  public PpmCommandCli(UnparsedArgs unparsedArgs)
      : base(description: CommandDescription) {
    // IsRequired makes an absent option a parse error in the ParseResult, and its value then reads
    // back as null.
    _pipeNameOption = new Option<string>("--pipeName", description: "The name of the named pipe.") { IsRequired = true };
    _logPathOption = new Option<string>("--logPath", description: "The path where PPM should locate the logs.") { IsRequired = true };
    _bssPathOption = new Option<string>("--bssPath", description: "Path where Service.exe is located.") { IsRequired = true };
    // The timeout is taken as a string and only converted in ParseArgs with long.Parse, so
    // non-numeric text fails there rather than as a parse error.
    _ppmCommandReceiveTimeoutMsOption = new Option<string>("--ppmCommandReceiveTimeoutMs", description: "The timeout in milliseconds to wait to receive the PPM command to execute.") { IsRequired = true };
    _crashpadPipeNameOption = new Option<string>("--crashpad-pipe-name", description: "The name of the crashpad handler pipe.") { IsRequired = true };
    _crashpadHandlerExePathOption = new Option<string>("--crashpad-handler-exe-path", description: "The path to the crashpad_handler.exe.") { IsRequired = true };
    _hpeVersionOption = new Option<string>("--hpe-version", description: "The version of the Battlestar client.") { IsRequired = true };
    _productNameOption = new Option<string>("--product-name", description: "The product name.") { IsRequired = true };
    // The last three options are optional: when absent, the two strings read back as null and the
    // bool as false.
    _globalAnnotationsOption = new Option<string>("--global-annotations", description: "Base64 encoded JSON of global annotations for crash reporting.");
    _crashReportLogFileNameOption = new Option<string>("--crash-report-log-file-name", description: "The file name for the crash reporter's stderr redirection.");
    _enableElevatedCrashpadOption = new Option<bool>("--enable-elevated-crashpad", description: "Enable crashpad reporting for the elevated process.");
    _unparsedArgs = unparsedArgs;
    // Global options apply to this root command and to any subcommand later added to it.
    AddGlobalOption(_pipeNameOption);
    AddGlobalOption(_logPathOption);
    AddGlobalOption(_bssPathOption);
    AddGlobalOption(_ppmCommandReceiveTimeoutMsOption);
    AddGlobalOption(_crashpadPipeNameOption);
    AddGlobalOption(_crashpadHandlerExePathOption);
    AddGlobalOption(_hpeVersionOption);
    AddGlobalOption(_productNameOption);
    AddGlobalOption(_globalAnnotationsOption);
    AddGlobalOption(_crashReportLogFileNameOption);
    AddGlobalOption(_enableElevatedCrashpadOption);
  }

  /// <summary>
  /// Parses the command-line options for the executable.
  /// </summary>
  /// <returns>ParsedArgs.</returns>
  public ParsedArgs ParseArgs() {
    // Each call parses the stored arguments again, so the result always reflects the arguments
    // passed at construction.
    ParseResult result = ProcessPpmCommandLine();
    string? logPath = result.GetValueForOption(_logPathOption);
    // Required values are checked one by one, and the first null returns default(ParsedArgs).
    // Callers can detect this case, for example, by a null PipeName.
    if (logPath == null) {
      return default;
    }

    string? pipeName = result.GetValueForOption(_pipeNameOption);
    if (pipeName == null) {
      return default;
    }

    string? bssPath = result.GetValueForOption(_bssPathOption);
    if (bssPath == null) {
      return default;
    }

    string? crashpadHandlerExePath = result.GetValueForOption(_crashpadHandlerExePathOption);
    if (crashpadHandlerExePath == null) {
      return default;
    }

    string? crashpadPipeName = result.GetValueForOption(_crashpadPipeNameOption);
    if (crashpadPipeName == null) {
      return default;
    }

    string? hpeVersion = result.GetValueForOption(_hpeVersionOption);
    if (hpeVersion == null) {
      return default;
    }

    string? productName = result.GetValueForOption(_productNameOption);
    if (productName == null) {
      return default;
    }

    string? ppmCommandReceiveTimeoutMs = result.GetValueForOption(_ppmCommandReceiveTimeoutMsOption);
    if (ppmCommandReceiveTimeoutMs == null) {
      return default;
    }

    // long.Parse throws FormatException on non-numeric text and OverflowException outside the long
    // range. For example, "30000" becomes a 30-second TimeSpan.
    return new ParsedArgs(
      PipeName: pipeName,
      LogPath: logPath,
      BssPath: bssPath,
      PpmCommandReceiveTimeout: TimeSpan.FromMilliseconds(long.Parse(ppmCommandReceiveTimeoutMs)),
      CrashpadPipeName: crashpadPipeName,
      CrashpadHandlerExePath: crashpadHandlerExePath,
      HpeVersion: hpeVersion,
      ProductName: productName,
      GlobalAnnotationsBase64: result.GetValueForOption(_globalAnnotationsOption),
      CrashReportLogFileName: result.GetValueForOption(_crashReportLogFileNameOption),
      EnableElevatedCrashpad: result.GetValueForOption(_enableElevatedCrashpadOption)
    );
  }

  /// <summary>
  /// Help, parse-error reporting, cancellation on termination and the exception handler are
  /// middleware. Parse only builds the ParseResult, so that middleware acts only if the result is
  /// invoked.
  /// </summary>
  public ParseResult ProcessPpmCommandLine() => new CommandLineBuilder(this)
      .UseHelp()
      .UseParseErrorReporting()
      .CancelOnProcessTermination()
      .UseExceptionHandler(OnExceptionParsingArguments)
      .Build()
      .Parse(_unparsedArgs.Args);

  /// <summary>
  /// Builds a separate parser with only help enabled and invokes it on a literal --help, so help is
  /// printed whatever the stored arguments are.
  /// </summary>
  public void ShowHelp() => new CommandLineBuilder(this)
      .UseHelp()
      .Build()
      .Parse("--help")
      .Invoke();

  /// <summary>
  /// An exception during invocation only sets exit code 1; it is neither rethrown nor logged here.
  /// </summary>
  private static void OnExceptionParsingArguments(Exception e, System.CommandLine.Invocation.InvocationContext context) {
    context.ExitCode = 1;
  }

  /// <summary>
  /// Raw arguments from construction, reparsed on every ProcessPpmCommandLine call.
  /// </summary>
  private readonly UnparsedArgs _unparsedArgs;
  private readonly Option<string> _pipeNameOption;
  private readonly Option<string> _logPathOption;
  private readonly Option<string> _bssPathOption;
  private readonly Option<string> _ppmCommandReceiveTimeoutMsOption;
  private readonly Option<string> _crashpadPipeNameOption;
  private readonly Option<string> _crashpadHandlerExePathOption;
  private readonly Option<string> _hpeVersionOption;
  private readonly Option<string> _productNameOption;
  private readonly Option<string> _globalAnnotationsOption;
  private readonly Option<string> _crashReportLogFileNameOption;
  private readonly Option<bool> _enableElevatedCrashpadOption;
}
