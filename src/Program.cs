/*
 * Runs the package manager as a child of the BSS. It parses its arguments, connects as client to
 * the named pipe they give, waits a limited time for one command, runs it and exits. Main bridges
 * the IPC dispatcher with two task sources: the handler for the command method completes
 * commandReceived and hands back commandAnswered's task. The BSS's request therefore stays open
 * until Main sets the result. RunAsync builds each command on concrete implementations and runs
 * the one the command's case selects. A SIGTERM or the pipe closing starts the graceful shutdown,
 * whose token cancels both the wait and the running command.
 */
using System;
using System.IO.Abstractions;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Ipc;
using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Api.DownloadCommand;
using Google.Play.Games.PackageManager.Exe.Impl.Cli;
using Google.Play.Games.PackageManager.Exe.Impl.Logging;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using Google.Play.Games.PackageManager.Exe.Ipc;

namespace Google.Play.Games.PackageManager.Exe.Impl
{
    /// <summary>
    /// The start: PPM connects to the BSS's pipe, receives one command, runs it while its states go
    /// to the BSS, answers the command with its result and exits (0 on success).
    /// </summary>
    public static class Program
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        public static async Task<int> Main(string[] args)
        {
            var cli = new PpmCommandCli(new UnparsedArgs(args));
            ParsedArgs parsedArgs = cli.ParseArgs();
            // Without a pipe name there is nothing to receive a command from. Help is shown and
            // the exit code is 1, before logging is even set up.
            if (parsedArgs.PipeName == null)
            {
                cli.ShowHelp();
                return 1;
            }

            PpmLogging.Initialize(parsedArgs.LogPath);
            var shutdownSource = new GracefulShutdownTokenSource();
            // Setting Cancel stops the runtime's default ending of the process on SIGTERM. The
            // command is instead cancelled through the shutdown token and can still report its
            // result. Disposal at the end of Main removes the registration.
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                shutdownSource.InitiateGracefulShutdown();
            });

            using var pipe = new NamedPipeClientStream(".", parsedArgs.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // This source is linked to the shutdown token, so either the timeout or a shutdown
            // cancels both the connect and the wait for a command.
            using var receiveTimeout = CancellationTokenSource.CreateLinkedTokenSource(shutdownSource.Token);
            receiveTimeout.CancelAfter(parsedArgs.PpmCommandReceiveTimeout);
            // RunContinuationsAsynchronously keeps code awaiting these sources from running inline
            // on the thread that completes them, such as the dispatcher's read loop.
            var commandReceived = new TaskCompletionSource<PpmCommand>(TaskCreationOptions.RunContinuationsAsynchronously);
            var commandAnswered = new TaskCompletionSource<PpmCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var dispatcher = new StreamIpcDispatcher<PackageManagerDatagram>(pipe);
            // If the method is called again, TrySetResult keeps only the first command. Every call
            // is answered with the same single result.
            dispatcher.Handle(IpcMethods.PpmCommandMethod, command =>
            {
                commandReceived.TrySetResult(command);
                return commandAnswered.Task;
            });
            PpmCommand command;
            try
            {
                // The read loop is started only after the connection succeeds, because the
                // dispatcher reads from this pipe stream.
                await pipe.ConnectAsync(receiveTimeout.Token);
                // The BSS closing the pipe starts the graceful shutdown, which cancels the command.
                _ = dispatcher.RunAsync().ContinueWith(_ => shutdownSource.InitiateGracefulShutdown());
                // On timeout or shutdown, WaitAsync (or the connect above) throws
                // OperationCanceledException. The catch turns that into exit code 1, and no
                // command runs.
                command = await commandReceived.Task.WaitAsync(receiveTimeout.Token);
            }
            catch (OperationCanceledException)
            {
                _log.Error($"No command received from the BSS within {parsedArgs.PpmCommandReceiveTimeout} ",
                    "or before shutdown.");
                return 1;
            }

            _log.Info($"Received command {command.CommandCase}.");
            // The tracker is created only once a command is in hand. It sends states over the same
            // dispatcher and gets the graceful-shutdown token to stop its sends.
            using var stateTracker = new StateTracker(dispatcher, new GracefulShutdownToken(shutdownSource));
            // The result starts as success. Any exception from RunAsync, cancellation included,
            // sets Error in the oneof instead, so ResultCase becomes Error and the exit code 1.
            var result = new PpmCommandResult { Success = new EmptyResponse() };
            try
            {
                await RunAsync(command, parsedArgs, stateTracker, shutdownSource.Token);
            }
            catch (Exception e)
            {
                _log.Error($"Command {command.CommandCase} failed: {e}");
                result.Error = e.Serialize();
            }

            // The tracker's last state reaches the BSS before the command's result.
            await stateTracker.StopAsync();
            // Setting the result completes the task the command handler returned, which lets the
            // dispatcher send the answer. WhenAnsweredAsync then waits for that send, so the
            // process does not exit before the answer goes out.
            commandAnswered.SetResult(result);
            await dispatcher.WhenAnsweredAsync();
            _log.Info($"Command {command.CommandCase} finished: {result.ResultCase}.");
            return result.ResultCase == PpmCommandResult.ResultOneofCase.Success ? 0 : 1;
        }

        /// <summary>
        /// Creates the command's classes on this machine's implementations and runs it.
        /// </summary>
        private static async Task RunAsync(PpmCommand command, ParsedArgs parsedArgs, IStateTracker stateTracker,
            CancellationToken cancellationToken)
        {
            // All of these are built before the switch, though each case uses only some of them;
            // one process runs one command.
            IFileSystem fileSystem = new FileSystem();
            IRegistry registry = DiskRegistry.ForCurrentUser();
            ITinkWrapper tinkWrapper = new TinkWrapper(new TinkInterop());
            IJobObject jobObject = new JobObject();
            ISimpleProcessWrapperFactory processFactory = new SimpleProcessWrapperFactory();
            IThirdPartyProcessLauncher thirdPartyProcessLauncher = new ThirdPartyProcessLauncher(fileSystem, jobObject,
                processFactory, new DirectoryPinner(new Kernel32NativeMethods()));
            switch (command.CommandCase)
            {
                case PpmCommand.CommandOneofCase.Download:
                    var download = command.Download;
                    // The HttpClient exists only for the download and is disposed when it ends,
                    // whether the download succeeds or throws.
                    using (var httpClient = new HttpClient())
                    {
                        // A malformed WpkUrl makes the Uri constructor throw UriFormatException.
                        // Main reports it as the command's error.
                        await new DownloadCommand.DownloadCommand(new HttpDownloader(httpClient),
                                new DownloadCommand.Decompressor(fileSystem),
                                new DownloadCommand.ProgressTracker(new StopwatchTimer(), stateTracker), fileSystem)
                            .DownloadAsync(new Uri(download.WpkUrl), download.LibraryRootPath, download.PackageName,
                                download.Version, download.WpkSizeBytes, download.SkipDecompressionCrcCheck,
                                cancellationToken);
                    }
                    break;
                case PpmCommand.CommandOneofCase.InstallFiles:
                    var install = command.InstallFiles;
                    // Installation gets its own SimpleProcessLauncher on the shared job object and
                    // factory, not the third-party launcher that finalize and uninstall use.
                    var preparer = new InstallFiles.InstallationPreparer(fileSystem,
                        new SimpleProcessLauncher(fileSystem, jobObject, processFactory), parsedArgs, tinkWrapper);
                    await new InstallFiles.InstallFilesCommand(fileSystem, parsedArgs, stateTracker, registry,
                            new DelayerLite(), preparer)
                        .InstallFilesAsync(install.LibraryRoot, install.PackageName, install.Version,
                            install.ManifestSignature, install.GameTitle, install.InstallationSize, install.IconPath,
                            install.EnableIntegrityCheck, cancellationToken);
                    break;
                case PpmCommand.CommandOneofCase.FinalizeInstallation:
                    var finalize = command.FinalizeInstallation;
                    await new FinalizeInstallation.FinalizeInstallationCommand(fileSystem, registry,
                            thirdPartyProcessLauncher, stateTracker, tinkWrapper)
                        .FinalizeInstallationAsync(finalize.LibraryRoot, finalize.PackageName, cancellationToken);
                    break;
                case PpmCommand.CommandOneofCase.Uninstall:
                    var uninstall = command.Uninstall;
                    await new UninstallCommand.UninstallCommand(fileSystem, registry, thirdPartyProcessLauncher,
                            stateTracker, tinkWrapper)
                        .UninstallAsync(uninstall.LibraryRoot, uninstall.PackageName,
                            uninstall.RunUninstallOperations, cancellationToken);
                    break;
                case PpmCommand.CommandOneofCase.Cleanup:
                    // Cleanup is the only synchronous command. It receives no state tracker or
                    // token, so once started nothing here can cancel it.
                    new CleanupCommand.CleanupCommand(fileSystem)
                        .Cleanup(command.Cleanup.LibraryRoot, command.Cleanup.PackageName);
                    break;
                default:
                    // An unset or unrecognized command case lands here. Main turns the exception
                    // into the error result.
                    throw new ArgumentException($"Unknown command: {command.CommandCase}");
            }
        }
    }
}
