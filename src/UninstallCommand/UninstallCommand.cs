/*
 * Uninstalls a package. It loads the signed manifest, runs the package's uninstall operations,
 * reverts recorded firewall-registration install operations, clears the applied-operations
 * registry record, and deletes the install directory and the Add/Remove Programs entry. Progress
 * is reported through an uninstall state tracker. If the manifest is missing or fails its
 * signature check, or the caller turns operations off, only the deletion step runs. An operation
 * that needs elevation while not running as admin throws out of UninstallAsync before any
 * deletion.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.Logging;
using Google.Play.Games.PackageManager.Exe.Api;
using Google.Play.Games.PackageManager.Exe.Api.UninstallCommand;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using Google.Play.Pcnative.Packaging.Format.Protos;

namespace Google.Play.Games.PackageManager.Exe.Impl.UninstallCommand
{
    public sealed class UninstallCommand : IUninstallCommand
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IFileSystem _fileSystem;
        private readonly RegistryOperations _registryOperations;
        private readonly IThirdPartyProcessLauncher _processLauncher;
        private readonly ITinkWrapper _tinkWrapper;
        private readonly ManagedInstallConfigUtil _managedInstallConfigUtil;
        private readonly IStateTracker _stateTracker;

        /// <summary>
        /// Evaluated once when the command is constructed; init lets an object initializer override
        /// it.
        /// </summary>
        internal bool RunningAsAdmin { get; init; } = PpmUtils.IsAdmin();

        public UninstallCommand(IFileSystem fileSystem, IRegistry registry, IThirdPartyProcessLauncher processLauncher,
            IStateTracker stateTracker, ITinkWrapper tinkWrapper)
        {
            _fileSystem = fileSystem;
            _registryOperations = new RegistryOperations(registry);
            _processLauncher = processLauncher;
            _tinkWrapper = tinkWrapper;
            _managedInstallConfigUtil = new ManagedInstallConfigUtil(_fileSystem);
            _stateTracker = Require.NotNull(stateTracker);
        }

        /// <summary>
        /// When runUninstallOperations is false or the manifest cannot be loaded, the method goes
        /// straight to deleting files. Otherwise the progress total counts each operation plus one
        /// for deletion.
        /// </summary>
        public async Task UninstallAsync(string libraryRoot, string packageName, bool runUninstallOperations,
            CancellationToken cancellationToken = default)
        {
            _log.Info($"Starting uninstall for {packageName}. Admin: {RunningAsAdmin}");

            // Try to read manifest. If manifest cannot be verified, all uninstall operations
            // will be ignored.
            ManifestWrapper? manifest = null;
            try
            {
                manifest = ManifestWrapper.Deserialize(
                    libraryRoot, packageName, _fileSystem, _tinkWrapper);
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException
                                          or SignatureMismatchException)
            {
                _log.Error($"Manifest verification failed. Not running any uninstall operations. {e}");
                // Forcing the flag off keeps the null manifest from reaching DeserializeConfig
                // below. Any other exception from Deserialize propagates.
                runUninstallOperations = false;
            }

            if (!runUninstallOperations)
            {
                _log.Info($"Deleting files without running uninstall operations.");
                IUninstallStateTracker deleteTracker;
                try
                {
                    // 1 operation for deleting files.
                    deleteTracker = _stateTracker.CreateUninstallStateTracker(totalOperations: 1);
                }
                catch (Exception e)
                {
                    throw new PpmInternalException("Failed to create uninstall state tracker.", e);
                }

                // DeleteFiles logs a failed directory deletion instead of throwing, so progress
                // still reaches 1 of 1.
                DeleteFiles(libraryRoot, packageName);
                deleteTracker.SetOperationProgress(1);
                return;
            }

            // manifest is non-null here, because every path that leaves it null also turns
            // runUninstallOperations off.
            var config = _managedInstallConfigUtil.DeserializeConfig(libraryRoot, packageName, manifest);

            // Opened before any operation runs and disposed when the method ends.
            // UndoInstallOperations reads it to learn which install operations were applied.
            using var appliedOperationsKey = _registryOperations.GetAppliedOperationsRegKey(packageName);
            // A config with no LifecycleOperations yields empty arrays, which leaves deletion as
            // the only counted operation.
            var uninstallOperations = config.LifecycleOperations?.UninstallOperations.ToArray() ??
                                      Array.Empty<UninstallOperation>();
            // Only firewall-exception registrations are taken from the install operations for
            // reverting.
            var installOperations = config.LifecycleOperations?.InstallOperations
                                        .Where(o =>
                                            o.OperationCase ==
                                            InstallOperation.OperationOneofCase.RegisterFirewallException)
                                        .ToArray() ??
                                    Array.Empty<InstallOperation>();
            // Example: 2 uninstall operations and 1 firewall registration give 2 + 1 + 1 = 4.
            var totalOperations = installOperations.Length + uninstallOperations.Length + 1; // DeleteFiles

            IUninstallStateTracker tracker;
            try
            {
                tracker = _stateTracker.CreateUninstallStateTracker(totalOperations);
            }
            catch (Exception e)
            {
                throw new PpmInternalException("Failed to create uninstall state tracker.", e);
            }

            var completedOperations = 0;
            // Uninstall operations run first and install operations are reverted next, both before
            // DeleteFiles removes the install directory. Each step returns the running count.
            completedOperations = await RunUninstallOperationsAsync(libraryRoot, packageName, uninstallOperations,
                manifest, tracker, completedOperations, cancellationToken);

            completedOperations = UndoInstallOperations(packageName, installOperations,
                appliedOperationsKey, tracker, completedOperations);

            // Reached only if neither loop threw. An elevation or cancellation exception leaves
            // the registry record and the files in place.
            _registryOperations.RemoveAppliedOperations(packageName);
            DeleteFiles(libraryRoot, packageName);
            // Operations that failed do not advance the running count, so progress is set straight
            // to the total here.
            tracker.SetOperationProgress(totalOperations);
            _log.Info($"Uninstall completed successfully.");
        }

        /// <summary>
        /// Deletes the install directory recursively, logging rather than throwing on failure. It
        /// then removes the Add/Remove Programs entry whether or not the directory was deleted.
        /// </summary>
        private void DeleteFiles(string libraryRoot, string packageName)
        {
            try
            {
                var installRoot = PathHelpers.GetInstallRoot(libraryRoot, packageName);
                _fileSystem.Directory.Delete(installRoot, recursive: true);
                _log.Info($"Deleted {installRoot} successfully.");
            }
            catch (Exception e)
            {
                _log.Error($"failed to delete game directory: {e:full}");
            }

            _registryOperations.DeleteAddRemoveProgramEntry(packageName);
        }

        private int UndoInstallOperations(string packageName,
            InstallOperation[] installOperations, IRegistryKey appliedOperationsKey,
            IUninstallStateTracker tracker, int completedOperations)
        {
            foreach (var installOperation in installOperations)
            {
                // An operation with no applied-operations record is counted as done without being
                // reverted.
                if (!RegistryOperations.IsOperationAlreadyApplied(appliedOperationsKey,
                        installOperation.OperationIdentifier))
                {
                    tracker.SetOperationProgress(++completedOperations);
                    _log.Info($"{packageName}: Skipping unapplied operation: " +
                              $"{installOperation.OperationIdentifier}.");
                    continue;
                }

                // If the operation requires elevation and this isn't running as admin,
                // Throw an ElevationRequiredException that the caller should catch to
                // elevate and rerun
                if (installOperation.RequiresElevation && !RunningAsAdmin)
                {
                    // Thrown outside the try, so it escapes both the loop and UninstallAsync,
                    // skipping registry cleanup and file deletion.
                    throw new ElevationRequiredException(
                        "Elevation required for operation " + installOperation.OperationIdentifier);
                }

                try
                {
                    switch (installOperation.OperationCase)
                    {
                        case InstallOperation.OperationOneofCase.RegisterFirewallException:
                            throw new NotImplementedException("Register Firewall exception");
                        default:
                            throw new ArgumentOutOfRangeException(
                                nameof(installOperation.OperationCase),
                                installOperation.OperationCase, "invalid install operation");
                    }
                }
                catch (Exception e) when (e is not NotImplementedException)
                {
                    // Failures other than NotImplementedException are logged, and the loop moves
                    // on without advancing progress.
                    _log.Error($"failed to run {installOperation}: {e:full}");
                }
            }

            return completedOperations;
        }

        private async Task<int> RunUninstallOperationsAsync(string libraryRoot, string packageName,
            UninstallOperation[] uninstallOperations, ManifestWrapper manifest, IUninstallStateTracker tracker,
            int completedOperations, CancellationToken cancellationToken)
        {
            foreach (var operation in uninstallOperations)
            {
                // Cancellation is checked only between operations. It throws out of UninstallAsync
                // before any remaining operation runs and before deletion.
                cancellationToken.ThrowIfCancellationRequested();
                if (operation.RequiresElevation && !RunningAsAdmin)
                {
                    // Checked before each operation, so uninstall operations that already ran are
                    // not rolled back when this throws.
                    throw new ElevationRequiredException(
                        $"Elevation required for operation {operation.OperationCase}");
                }

                try
                {
                    switch (operation.OperationCase)
                    {
                        // An operation with no case set is counted as completed without doing
                        // anything.
                        case UninstallOperation.OperationOneofCase.None:
                            break;
                        case UninstallOperation.OperationOneofCase.ExecuteFile:
                            // Runs the file named by the operation with the library root and the
                            // loaded manifest. It is awaited, so operations run one at a time.
                            await _processLauncher.ExecuteAsync(operation.ExecuteFile, libraryRoot, packageName,
                                manifest, cancellationToken);
                            break;
                        default:
                            // An unknown case throws here and lands in the catch below, so it is
                            // logged and not counted.
                            throw new ArgumentOutOfRangeException(
                                nameof(operation.OperationCase),
                                operation.OperationCase, "invalid uninstall operation");
                    }

                    tracker.SetOperationProgress(++completedOperations);
                }
                catch (Exception e) when (e is not NotImplementedException)
                {
                    // Logged and skipped. This also catches an OperationCanceledException from
                    // ExecuteAsync; cancellation then surfaces at the check before the next
                    // operation, if one remains.
                    _log.Error($"failed to run {operation}: {e:full}");
                }
            }

            return completedOperations;
        }
    }
}
