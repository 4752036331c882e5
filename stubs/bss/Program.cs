// Stand-in for the BSS (the client service, Service.exe), which is not rebuilt here: it creates
// the pipe, starts the real PPM with every required option, sends one command, answers and prints
// each state PPM reports, prints the result and exits with PPM's exit code.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Google.Play.Games.Ipc;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Protobuf;

const string Usage = """
    Service download      <libraryRoot> <packageName> <version> <wpkUrl> [--size BYTES] [--skip-crc-check]
    Service install-files <libraryRoot> <packageName> <version> <gameTitle> <installationSize> [--icon PATH] [--signature FILE] [--integrity-check]
    Service finalize      <libraryRoot> <packageName>
    Service uninstall     <libraryRoot> <packageName> [--run-uninstall-operations]
    Service cleanup       <libraryRoot> <packageName>
    """;

var positional = args.Where((arg, i) => !arg.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--") || !HasValue(args[i - 1]))).ToArray();
string Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
bool Flag(string name) => args.Contains(name);
static bool HasValue(string option) => option is "--size" or "--icon" or "--signature";

PpmCommand command = (positional.FirstOrDefault(), positional.Length) switch
{
    ("download", 5) => new PpmCommand
    {
        Download = new()
        {
            LibraryRootPath = positional[1], PackageName = positional[2], Version = positional[3], WpkUrl = positional[4],
            WpkSizeBytes = Option("--size") is string size ? long.Parse(size) : null,
            SkipDecompressionCrcCheck = Flag("--skip-crc-check"),
        }
    },
    ("install-files", 6) => new PpmCommand
    {
        InstallFiles = new()
        {
            LibraryRoot = positional[1], PackageName = positional[2], Version = positional[3], GameTitle = positional[4],
            InstallationSize = long.Parse(positional[5]), IconPath = Option("--icon") ?? "",
            ManifestSignature = Option("--signature") is string signature ? File.ReadAllBytes(signature) : [],
            EnableIntegrityCheck = Flag("--integrity-check"),
        }
    },
    ("finalize", 3) => new PpmCommand { FinalizeInstallation = new() { LibraryRoot = positional[1], PackageName = positional[2] } },
    ("uninstall", 3) => new PpmCommand
    {
        Uninstall = new()
        {
            LibraryRoot = positional[1], PackageName = positional[2], RunUninstallOperations = Flag("--run-uninstall-operations"),
        }
    },
    ("cleanup", 3) => new PpmCommand { Cleanup = new() { LibraryRoot = positional[1], PackageName = positional[2] } },
    _ => null,
};
if (command == null)
{
    Console.Error.WriteLine(Usage);
    return 2;
}

string pipeName = $"ppm-{Guid.NewGuid():N}";
using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
string bssPath = AppContext.BaseDirectory;
var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
{
    ArgumentList =
    {
        Path.Combine(bssPath, "Ppm.dll"),
        "--pipeName", pipeName,
        "--logPath", Path.Combine(positional[1], "logs"),
        "--bssPath", bssPath,
        "--ppmCommandReceiveTimeoutMs", "30000",
        "--crashpad-pipe-name", "none",
        "--crashpad-handler-exe-path", "none",
        "--hpe-version", "0.0.0-bss-stand-in",
        "--product-name", "PPM",
    },
    RedirectStandardError = true,
};
using var ppm = Process.Start(startInfo);
// PPM's own log lines go to its log file; its stderr is kept off this program's output.
_ = ppm.StandardError.ReadToEndAsync();
await pipe.WaitForConnectionAsync();

var dispatcher = new StreamIpcDispatcher<PackageManagerDatagram>(pipe);
void PrintStates<TState>(IIpcMethod<TState, EmptyResponse, PackageManagerDatagram> method) where TState : IMessage<TState> =>
    dispatcher.Handle(method, state =>
    {
        Console.WriteLine($"state {typeof(TState).Name} {Describe(state)}");
        return Task.FromResult(new EmptyResponse());
    });
PrintStates(IpcMethods.DownloadStatusStateMethod);
PrintStates(IpcMethods.InstallFilesStatusStateMethod);
PrintStates(IpcMethods.FinalizeStatusStateMethod);
PrintStates(IpcMethods.UninstallStatusStateMethod);
var result = new TaskCompletionSource<PpmCommandResult>();
_ = dispatcher.RunAsync().ContinueWith(_ => result.TrySetResult(null));
dispatcher.Request(IpcMethods.PpmCommandMethod, command, r => result.TrySetResult(r));

PpmCommandResult answer = await result.Task;
if (answer?.Error is PpmCommandError error)
{
    object details = typeof(PpmCommandError).GetProperty(error.ErrorCase.ToString()).GetValue(error);
    string message = (string)details.GetType().GetProperty("DebugMessage").GetValue(details);
    Console.WriteLine($"result {error.ErrorCase} {message.Split('\n')[0].Trim()}");
}
else
{
    Console.WriteLine(answer == null ? "result none: PPM closed the pipe without answering" : "result ok");
}
await ppm.WaitForExitAsync();
return ppm.ExitCode;

static string Describe(object message) => string.Join(" ", message.GetType()
    .GetProperties(BindingFlags.Public | BindingFlags.Instance)
    .Select(p => p.GetValue(message) is var value && value is IEnumerable list and not string
        ? $"{p.Name}=[{string.Join(",", list.Cast<object>())}]"
        : $"{p.Name}={value}"));
