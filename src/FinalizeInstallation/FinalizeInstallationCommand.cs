/*
 * Applies a package's install-time lifecycle operations: it loads the manifest and managed install
 * config, then runs each install operation in order by launching an executable, updating the
 * registry or adding a firewall rule. Every operation that has an identifier is recorded as 1
 * under a per-package key in the current user's registry once it succeeds. A later run skips
 * recorded operations, while operations without an identifier run every time. Progress goes to a
 * finalize state tracker sized to the number of operations.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.PackageManager.Exe.Api;
using Google.Play.Games.PackageManager.Exe.Api.FinalizeInstallationCommand;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using System.IO.Abstractions;
using Google.Play.Games.Logging;
using Google.Play.Pcnative.Packaging.Format.Protos;

namespace Google.Play.Games.PackageManager.Exe.Impl.FinalizeInstallation
{
public sealed class FinalizeInstallationCommand :
    IFinalizeInstallationCommand
{

    private static readonly Logger _log = Logger.ForEnclosingType();

    /// <summary>
    /// Init-only, so it can be set when the object is created; otherwise it is computed once per
    /// instance.
    /// </summary>
    internal bool RunningAsAdmin { get; init; } = PpmUtils.IsAdmin();

    private readonly IFileSystem _fileSystem;
    private readonly IRegistry _registry;

    private readonly RegistryOperations _registryOperations;
    private readonly IThirdPartyProcessLauncher _processLauncher;
    private readonly ITinkWrapper _tinkWrapper;
    private readonly IStateTracker _stateTracker;
    private readonly FirewallRulesManager _firewallRulesManager;
    private readonly ManagedInstallConfigUtil _managedInstallConfigUtil;

    public FinalizeInstallationCommand(
        IFileSystem fileSystem,
        IRegistry registry,
        IThirdPartyProcessLauncher processLauncher,
        IStateTracker? stateTracker,
        ITinkWrapper tinkWrapper)
    {
        _fileSystem = fileSystem;
        _registry = registry;
        _registryOperations = new RegistryOperations(_registry);
        _processLauncher = processLauncher;
        _tinkWrapper = tinkWrapper;
        _stateTracker = Require.NotNull(stateTracker);
        _firewallRulesManager = new FirewallRulesManager(_fileSystem);
        _managedInstallConfigUtil = new ManagedInstallConfigUtil(_fileSystem);
    }

    public async Task FinalizeInstallationAsync(
        string libraryRoot,
        string packageName,
        CancellationToken cancellationToken = default(CancellationToken))
    {

        _log.Info(
            $"Starting finalize installation for {packageName}. Admin: {RunningAsAdmin}");

        var manifest = ManifestWrapper.Deserialize(
            libraryRoot,
            packageName,
            _fileSystem,
            _tinkWrapper);

        var installConfig = _managedInstallConfigUtil.DeserializeConfig(
            libraryRoot, packageName, manifest);

        // Opened, and created if missing, before any operation runs, and disposed when the method
        // ends.
        using var appliedOperations = GetAppliedOperationsRegKey(packageName);
        // A config without lifecycle operations gives zero operations, so nothing runs and
        // progress is set to 0 of 0.
        var ops = installConfig.LifecycleOperations?.InstallOperations.ToArray()
            ?? Array.Empty<InstallOperation>();

        IFinalizeStateTracker? stateTracker = null;
        // Any failure creating the tracker is wrapped in PpmInternalException with the original as
        // inner exception.
        try
        {
            stateTracker = _stateTracker.CreateFinalizeStateTracker(ops.Length);
        }
        catch (Exception e)
        {
            throw new PpmInternalException("Failed to create finalize state tracker.", e);
        }

        int stepCompleted = 0;
        // Only records that uninstall will need elevation; uninstall operations are not run here.
        // The == true comparison treats missing lifecycle operations as false.
        if (installConfig.LifecycleOperations?.UninstallOperations.Any(o => o.RequiresElevation) == true)
        {
            stateTracker.SetUninstallRequiresElevation();
        }

        foreach (var op in ops)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Skipped operations still advance the counter so it ends at ops.Length. With three
            // operations and the first already applied, progress goes 1, 2, 3.
            if (IsOperationAlreadyApplied(appliedOperations, op.OperationIdentifier))
            {
                stateTracker.SetOperationProgress(++stepCompleted);
                _log.Info($"{packageName}: Skipping {op.OperationIdentifier}.");
                continue;     // skip if the operation is already applied
            }

            // Checked after the skip test, so an elevated operation applied earlier does not
            // require admin on a rerun.
            if (op.RequiresElevation && !RunningAsAdmin)
            {
                throw new ElevationRequiredException(
                    "Elevation required for operation " + op.OperationIdentifier);
            }

            switch (op.OperationCase)
            {
                case InstallOperation.OperationOneofCase.ExecuteFile:
                    await _processLauncher.ExecuteAsync(
                        op.ExecuteFile,
                        libraryRoot,
                        packageName,
                        manifest,
                        cancellationToken);
                    break;
                
                case InstallOperation.OperationOneofCase.UpdateRegistry:
                    _registryOperations.DoUpdateRegistry(op.UpdateRegistry);
                    break;

                case InstallOperation.OperationOneofCase.RegisterFirewallException:
                    _firewallRulesManager.AddFirewallRule(
                        op.RegisterFirewallException, libraryRoot, packageName);
                    break;

                // A no-op with an identifier is still recorded as applied below.
                case InstallOperation.OperationOneofCase.None:
                    // ignore no-op
                    break;

                // An unknown kind stops the loop; operations before it stay recorded and this one
                // is not, so a rerun starts again from it.
                default:
                    throw new ArgumentOutOfRangeException(
                        $"invalid install operation: {op.OperationCase}");
            }

            // if it succeeded, we mark the operation as applied.
            MarkOperationAsApplied(appliedOperations, op.OperationIdentifier);

            stateTracker.SetOperationProgress(++stepCompleted);
        }

        // With zero operations this is the only progress report.
        stateTracker.SetOperationProgress(ops.Length); // set 100% completed
        _log.Info("Finalize installation completed successfully.");
    }

    /// <summary>
    /// Only a nonzero integer value counts as applied. A missing value, a value of another type, or
    /// an empty identifier all give false.
    /// </summary>
    private static bool IsOperationAlreadyApplied(
        IRegistryKey appliedOperations, string? operationId)
    {
        if (string.IsNullOrEmpty(operationId))
        {
            return false;
        }
        return appliedOperations.GetValue(operationId) is int value
            && value != 0;
    }

    /// <summary>
    /// Operations without an identifier are never recorded, so they run again on every finalize.
    /// </summary>
    private static void MarkOperationAsApplied(IRegistryKey appliedOperations, string? operationId)
    {
        if (string.IsNullOrEmpty(operationId))
        {
            return;
        }
        appliedOperations.SetValue(operationId, 1);
    }

    private IRegistryKey GetAppliedOperationsRegKey(string packageName)
    {
        // One subkey per package under the shared root, so each package keeps its own set of
        // applied operations.
        string keyPath = $"{RegistryOperations.RootRegKey}\\{packageName}";
        return _registry.CurrentUser.CreateSubKey(keyPath);
    }
}
}
