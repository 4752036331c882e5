/*
 * Exercises the finalize, uninstall and cleanup commands against the package "pkg", written by
 * hand into a fresh temp library that has its own disk-backed registry. Each test builds a config
 * of lifecycle operations with Installed.Package and runs a command with a TestTink that accepts
 * or rejects the manifest signature. It then checks the script's log, the registry and the last
 * progress state the recording dispatcher received. Each script appends "ran" to the path passed
 * as its first argument, so the number of log lines shows how often it ran. xUnit creates a new
 * instance per test, so each test gets its own Library, deleted in Dispose.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Google.Play.Games.PackageManager.Exe.Api;
using Google.Play.Games.PackageManager.Exe.Impl.CleanupCommand;
using Google.Play.Games.PackageManager.Exe.Impl.FinalizeInstallation;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using Google.Play.Games.PackageManager.Exe.Impl.UninstallCommand;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Pcnative.Packaging.Format.Protos;
using Google.Protobuf;
using Xunit;

namespace Ppm.Tests;

public sealed class LifecycleTests : IDisposable
{
    /// <summary>
    /// Key where the commands record the identifier of each applied operation as a value of 1, as
    /// the finalize and uninstall tests check.
    /// </summary>
    private const string AppliedOperationsKey = @"Software\Google\Play Games\Install\pkg";
    /// <summary>
    /// Uninstall entry for pkg; the uninstall test expects the command to remove it.
    /// </summary>
    private const string AddRemoveProgramsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\pkg";
    private readonly Library _library = new();

    /// <summary>
    /// Builds a fresh launcher for each command from the real file system, job object and process
    /// factory.
    /// </summary>
    private static IThirdPartyProcessLauncher ProcessLauncher() => new ThirdPartyProcessLauncher(new FileSystem(),
        new JobObject(), new SimpleProcessWrapperFactory(), new DirectoryPinner(new Kernel32NativeMethods()));

    /// <summary>
    /// Builds a tracker over a caller-supplied dispatcher, so that several runs, each with its own
    /// tracker, can record into one dispatcher.
    /// </summary>
    private static StateTracker NewStateTracker(RecordingBss bss) =>
        new(bss, GracefulShutdownToken.CreateForTests(CancellationToken.None));

    /// <summary>
    /// The path is relative, and Installed.Package places the scripts under base; the log path goes
    /// in as the script's argument.
    /// </summary>
    private static ExecuteFile Script(string relativePath, string arguments) =>
        new() { FileIdentifier = new FileIdentifier { RelativeFilePath = relativePath }, Arguments = arguments };

    /// <summary>
    /// Opens the key through CreateSubKey, so the key is made if it is absent; the tests expect a
    /// value that was never written to read as null.
    /// </summary>
    private object RegistryValue(string key, string name)
    {
        using var registryKey = _library.Registry.CurrentUser.CreateSubKey(key);
        return registryKey.GetValue(name);
    }

    [Fact]
    public async Task FinalizeRunsOperationsInOrderAndResumesAfterElevation()
    {
        // Three operations in order: a registry write, an elevated script, then a second registry
        // write.
        string log = _library.PathOf("setup.log");
        var operations = new LifecycleOperations
        {
            InstallOperations =
            {
                new InstallOperation
                {
                    OperationIdentifier = "registry",
                    UpdateRegistry = new UpdateRegistry
                    {
                        BaseKey = UpdateRegistry.Types.BaseKey.CurrentUser, SubKey = @"Software\Game", ValueName = "Level", DwordValue = 7,
                    },
                },
                new InstallOperation { OperationIdentifier = "setup", RequiresElevation = true, ExecuteFile = Script("setup.sh", log) },
                new InstallOperation
                {
                    OperationIdentifier = "path",
                    UpdateRegistry = new UpdateRegistry
                    {
                        BaseKey = UpdateRegistry.Types.BaseKey.CurrentUser, SubKey = @"Software\Game", ValueName = "Path", StringValue = "C:\\Game",
                    },
                },
            },
        };
        Installed.Package(_library, new ManagedInstallDownloadConfig { LifecycleOperations = operations },
            ("setup.sh", "echo ran >> \"$1\"\n"));

        // The first run is not elevated, so it must stop at the second operation with
        // ElevationRequiredException.
        await Assert.ThrowsAsync<ElevationRequiredException>(() =>
            new FinalizeInstallationCommand(new FileSystem(), _library.Registry, ProcessLauncher(), _library.StateTracker, new TestTink(true))
                { RunningAsAdmin = false }.FinalizeInstallationAsync(_library.Root, "pkg"));
        // The operation before the elevated one was applied, and neither the script nor the later
        // write ran.
        Assert.Equal(7, RegistryValue(@"Software\Game", "Level"));
        Assert.Null(RegistryValue(@"Software\Game", "Path"));
        Assert.False(File.Exists(log));

        var bss = new RecordingBss();
        // Two elevated runs share one dispatcher; the second shows that operations already
        // recorded as applied are skipped rather than repeated.
        for (int run = 0; run < 2; run++)
        {
            using var stateTracker = NewStateTracker(bss);
            await new FinalizeInstallationCommand(new FileSystem(), _library.Registry, ProcessLauncher(), stateTracker, new TestTink(true))
                { RunningAsAdmin = true }.FinalizeInstallationAsync(_library.Root, "pkg");
            // Stopping each tracker before the next run makes all of its states reach the
            // dispatcher.
            await stateTracker.StopAsync();
        }

        // One line means the script ran exactly once across the three runs.
        Assert.Equal(new[] { "ran" }, File.ReadAllLines(log));
        Assert.Equal("C:\\Game", RegistryValue(@"Software\Game", "Path"));
        Assert.Equal(1, RegistryValue(AppliedOperationsKey, "setup"));
        // The last finalize state reports all three operations as completed.
        var last = bss.Sent.OfType<FinalizeStatusState>().Last();
        Assert.Equal((3, 3), (last.CompletedOperations, last.TotalOperations));
    }

    [Fact]
    public async Task FinalizeRecordsAnOperationOfNoKnownKindWithoutRunningIt()
    {
        // A kind this version does not know is dropped when the config is read, leaving no kind.
        var operation = InstallOperation.Parser.ParseFrom(
            new InstallOperation { OperationIdentifier = "future" }.ToByteArray().Concat(new byte[] { 0x4A, 0x00 }).ToArray());
        Installed.Package(_library, new ManagedInstallDownloadConfig
        {
            LifecycleOperations = new() { InstallOperations = { operation } },
        });

        await new FinalizeInstallationCommand(new FileSystem(), _library.Registry, ProcessLauncher(), _library.StateTracker, new TestTink(true))
            .FinalizeInstallationAsync(_library.Root, "pkg");

        // The operation reaches the command with no kind set, yet it is still recorded as applied
        // under its identifier and counted as completed.
        Assert.Equal(InstallOperation.OperationOneofCase.None, operation.OperationCase);
        Assert.Equal(1, RegistryValue(AppliedOperationsKey, "future"));
        Assert.Equal(1, (await _library.StatesAsync<FinalizeStatusState>()).Last().CompletedOperations);
    }

    [Fact]
    public async Task FinalizeRefusesAManifestTheVendorDidNotSign()
    {
        // TestTink(false) below makes the signature check fail.
        string log = _library.PathOf("setup.log");
        Installed.Package(_library, new ManagedInstallDownloadConfig
        {
            LifecycleOperations = new() { InstallOperations = { new InstallOperation { ExecuteFile = Script("setup.sh", log) } } },
        }, ("setup.sh", "echo ran >> \"$1\"\n"));

        // A failing signature check aborts finalize before any operation runs, so the log is never
        // created.
        await Assert.ThrowsAsync<SignatureMismatchException>(() =>
            new FinalizeInstallationCommand(new FileSystem(), _library.Registry, ProcessLauncher(), _library.StateTracker, new TestTink(false))
                .FinalizeInstallationAsync(_library.Root, "pkg"));

        Assert.False(File.Exists(log));
    }

    [Fact]
    public async Task UninstallRunsUninstallOperationsThenDeletesThePackage()
    {
        // Uninstall test: one uninstall script, a previously applied operation and an uninstall
        // entry, all of which must be gone afterwards.
        string log = _library.PathOf("uninstall.log");
        Installed.Package(_library, new ManagedInstallDownloadConfig
        {
            LifecycleOperations = new() { UninstallOperations = { new UninstallOperation { ExecuteFile = Script("uninstall.sh", log) } } },
        }, ("uninstall.sh", "echo ran >> \"$1\"\n"));
        // Seeds the applied-operations key so the test can check that uninstall removes it.
        new RegistryOperations(_library.Registry).GetAppliedOperationsRegKey("pkg").SetValue("setup", 1);
        _library.Registry.CurrentUser.CreateSubKey(AddRemoveProgramsKey).SetValue("DisplayName", "My Game");

        await new UninstallCommand(new FileSystem(), _library.Registry, ProcessLauncher(), _library.StateTracker, new TestTink(true))
            .UninstallAsync(_library.Root, "pkg", runUninstallOperations: true);

        Assert.Equal(new[] { "ran" }, File.ReadAllLines(log));
        Assert.False(Directory.Exists(_library.PathOf("games", "pkg")));
        // DeleteSubKey throws ArgumentException for a key that does not exist, which is how these
        // two lines check that both keys were removed.
        Assert.Throws<ArgumentException>(() => _library.Registry.CurrentUser.DeleteSubKey(AddRemoveProgramsKey));
        Assert.Throws<ArgumentException>(() => _library.Registry.CurrentUser.DeleteSubKey(AppliedOperationsKey));
        var last = (await _library.StatesAsync<UninstallStatusState>()).Last();
        // Two in all: the one script plus one more step; the unverified case below counts 1, with
        // the script skipped.
        Assert.Equal((2, 2), (last.CompletedOperations, last.TotalOperations));
    }

    [Fact]
    public async Task UninstallOnlyDeletesFilesWhenTheManifestDoesNotVerify()
    {
        // With the signature rejected, uninstall does not throw: it skips the script but still
        // deletes the package folder.
        string log = _library.PathOf("uninstall.log");
        Installed.Package(_library, new ManagedInstallDownloadConfig
        {
            LifecycleOperations = new() { UninstallOperations = { new UninstallOperation { ExecuteFile = Script("uninstall.sh", log) } } },
        }, ("uninstall.sh", "echo ran >> \"$1\"\n"));

        await new UninstallCommand(new FileSystem(), _library.Registry, ProcessLauncher(), _library.StateTracker, new TestTink(false))
            .UninstallAsync(_library.Root, "pkg", runUninstallOperations: true);

        Assert.False(File.Exists(log));
        Assert.False(Directory.Exists(_library.PathOf("games", "pkg")));
        var last = (await _library.StatesAsync<UninstallStatusState>()).Last();
        Assert.Equal((1, 1), (last.CompletedOperations, last.TotalOperations));
    }

    [Fact]
    public void CleanupDeletesOnlyThePackagesDownloads()
    {
        // Two download folders; only the one for pkg may be removed.
        _library.Write("downloads/pkg/1.0/extracted/base/game.exe", "game");
        _library.Write("downloads/other/1.0/other.wpk", "other");
        var cleanup = new CleanupCommand(new FileSystem());

        cleanup.Cleanup(_library.Root, "pkg");
        // The second call finds no folder and must not throw.
        cleanup.Cleanup(_library.Root, "pkg");

        Assert.False(Directory.Exists(_library.PathOf("downloads", "pkg")));
        Assert.True(File.Exists(_library.PathOf("downloads", "other", "1.0", "other.wpk")));
        // A package id of ".." would resolve above downloads/other, so it is refused with
        // SecurityException and the folder survives.
        Assert.Throws<SecurityException>(() => cleanup.Cleanup(_library.PathOf("downloads", "other"), ".."));
        Assert.True(Directory.Exists(_library.PathOf("downloads", "other")));
    }

    /// <summary>
    /// Removes the temp library, including its registry folder.
    /// </summary>
    public void Dispose() => _library.Dispose();
}
