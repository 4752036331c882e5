/*
 * Tests the install-files command. Files are first placed under downloads/pkg/2.0/extracted, where
 * a finished download would leave them; InstallFilesAsync then moves them into games/pkg, applies
 * delta operations, writes an uninstall registry entry and reports one InstallFilesStatusState.
 * InstallAsync builds the command over the real file system and process launcher, with a TestTink
 * given the verifies flag so the signature path can be driven both ways. Update tests start from a
 * package put in place by Installed.Package, with a patch made by running the bsdiff tool on the
 * test machine. Each test has its own Library, disposed afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.PackageManager.Exe.Api;
using Google.Play.Games.PackageManager.Exe.Api.InstallFiles;
using Google.Play.Games.PackageManager.Exe.Impl.Cli;
using Google.Play.Games.PackageManager.Exe.Impl.InstallFiles;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Play.Pcnative.Packaging.Format.Protos;
using Xunit;

namespace Ppm.Tests;

public sealed class InstallFilesTests : IDisposable
{
    private readonly Library _library = new();

    private Task InstallAsync(bool verifies = true, bool enableIntegrityCheck = false)
    {
        // The BSS folder is the test's output folder, which holds the Service.exe and zucchini.exe stand-ins.
        var parsedArgs = new ParsedArgs("pipe", "logs", AppContext.BaseDirectory, TimeSpan.FromSeconds(1), "crashpad",
            "crashpad.exe", "1.0", "PPM");
        var fileSystem = new FileSystem();
        var preparer = new InstallationPreparer(fileSystem,
            new SimpleProcessLauncher(fileSystem, new JobObject(), new SimpleProcessWrapperFactory()), parsedArgs,
            new TestTink(verifies));
        // The signature bytes {7, 7} are expected back as WpkManifest.pb.sig, and the installation
        // size 8192 as an EstimatedSize of 8, that is, 8192 divided by 1024.
        return new InstallFilesCommand(fileSystem, parsedArgs, _library.StateTracker, _library.Registry,
                new DelayerLite(), preparer)
            .InstallFilesAsync(_library.Root, "pkg", "2.0", new byte[] { 7, 7 }, "My Game", 8192, "icon.ico",
                enableIntegrityCheck);
    }

    /// <summary>
    /// Paths are relative to the extracted folder, so package files go under base/, and the config
    /// is always written beside them as ManagedInstallDownloadConfig.pb.
    /// </summary>
    private void Extract(ManagedInstallDownloadConfig config, params (string RelativePath, string Content)[] files)
    {
        foreach (var (relativePath, content) in files)
        {
            _library.Write($"downloads/pkg/2.0/extracted/{relativePath}", content);
        }
        _library.Write("downloads/pkg/2.0/extracted/ManagedInstallDownloadConfig.pb", config);
    }

    [Fact]
    public async Task FreshInstallMovesTheTreeInAndReportsIt()
    {
        // An install operation that requires elevation is what makes the reported FinalizeStatus
        // FailedWithRequiredOperations here, while the update test, which has no operations,
        // expects Success.
        var config = new ManagedInstallDownloadConfig
        {
            LauncherPath = "bin/game.exe",
            LifecycleOperations = new() { InstallOperations = { new InstallOperation { OperationIdentifier = "fw", RequiresElevation = true } } },
        };
        config.LauncherArguments.Add("--fullscreen");
        // LauncherPath is relative to base, so the state must name games/pkg/base/bin/game.exe;
        // the empty WpkManifest.pb must still be carried over to games/pkg.
        Extract(config, ("base/bin/game.exe", "game"), ("base/data.pak", "data"), ("WpkManifest.pb", ""));

        await InstallAsync();

        Assert.Equal("game", File.ReadAllText(_library.PathOf("games", "pkg", "base", "bin", "game.exe")));
        Assert.True(File.Exists(_library.PathOf("games", "pkg", "ManagedInstallDownloadConfig.pb")));
        Assert.True(File.Exists(_library.PathOf("games", "pkg", "WpkManifest.pb")));
        Assert.Equal(new byte[] { 7, 7 }, File.ReadAllBytes(_library.PathOf("games", "pkg", "WpkManifest.pb.sig")));
        var state = Assert.Single(await _library.StatesAsync<InstallFilesStatusState>());
        Assert.Equal(_library.PathOf("games", "pkg", "base", "bin", "game.exe"), state.LauncherPath);
        Assert.Equal(new[] { "--fullscreen" }, state.Arguments);
        Assert.Equal(_library.PathOf("games", "pkg"), state.InstallationRootPath);
        Assert.Equal("2.0", state.Version);
        Assert.Equal(InstallFilesStatusState.Types.FinalizeStatus.FailedWithRequiredOperations, state.FinalizeStatus);
        using var entry = _library.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\pkg");
        Assert.Equal("My Game", entry.GetValue("DisplayName"));
        Assert.Equal(8, entry.GetValue("EstimatedSize"));
    }

    [Fact]
    public async Task UpdateAppliesDeltaOperationsAndKeepsSkippedFiles()
    {
        // Each installed file exercises one rule: settings.cfg is protected by a skip-update
        // attribute, old.txt is deleted, from.txt is moved, and game.bin is patched.
        Installed.Package(_library, new ManagedInstallDownloadConfig(),
            ("settings.cfg", "user settings"), ("old.txt", "old"), ("from.txt", "moved content"), ("game.bin", "game version one"));
        string newBinary = _library.Write("new-game.bin", "game version two, patched");
        Directory.CreateDirectory(_library.PathOf("downloads", "pkg", "2.0", "extracted", "patch"));
        // bsdiff takes the old file, the new file and the patch file to write; the patch is put in
        // extracted/patch beside DeltaUpdateConfig.pb, whose PatchFilePath names it relative to
        // that folder.
        Process.Start("bsdiff", new[] { _library.PathOf("games", "pkg", "base", "game.bin"), newBinary,
            _library.PathOf("downloads", "pkg", "2.0", "extracted", "patch", "game.bin.patch") })!.WaitForExit();
        var delta = new DeltaUpdateConfig();
        delta.PatchOperation.Add(new PatchOperation { SourcePath = "game.bin", PatchFilePath = "game.bin.patch" });
        delta.DeleteOperation.Add(new DeleteOperation { SourcePath = "old.txt" });
        delta.MoveOperation.Add(new MoveOperation { SourcePath = "from.txt", DestinationPath = "moved/to.txt" });
        _library.Write("downloads/pkg/2.0/extracted/patch/DeltaUpdateConfig.pb", delta);
        var config = new ManagedInstallDownloadConfig();
        // The skip-update attribute must keep the installed "user settings" even though the
        // download carries "default settings" for the same path.
        config.FileAttributes.Add(new FileAttribute
        {
            FileIdentifier = new FileIdentifier { RelativeFilePath = "settings.cfg" },
            Attribute = FileAttribute.Types.Attribute.FileAttributeSkipUpdate,
        });
        // new.txt exists only in the new download and must appear in the installed tree.
        Extract(config, ("base/settings.cfg", "default settings"), ("base/new.txt", "new"));

        await InstallAsync();

        string InstalledFile(string path) => _library.PathOf("games", "pkg", "base", path);
        Assert.Equal("user settings", File.ReadAllText(InstalledFile("settings.cfg")));
        Assert.Equal("new", File.ReadAllText(InstalledFile("new.txt")));
        Assert.False(File.Exists(InstalledFile("old.txt")));
        Assert.False(File.Exists(InstalledFile("from.txt")));
        Assert.Equal("moved content", File.ReadAllText(InstalledFile("moved/to.txt")));
        Assert.Equal("game version two, patched", File.ReadAllText(InstalledFile("game.bin")));
        Assert.Equal(InstallFilesStatusState.Types.FinalizeStatus.Success,
            Assert.Single(await _library.StatesAsync<InstallFilesStatusState>()).FinalizeStatus);
    }

    [Fact]
    public async Task IntegrityCheckRefusesAFileTheManifestDoesNotVouchFor()
    {
        Extract(new ManagedInstallDownloadConfig(), ("base/game.exe", "game"));
        // Flipping the lowest bit of the recorded Crc32C makes the manifest disagree with
        // base/game.exe. The test expects the failure on the Target side for "game.exe", relative
        // to base, with nothing installed and no state reported.
        var manifest = Wpk.Manifest(_library.PathOf("downloads", "pkg", "2.0", "extracted"), "base/game.exe");
        manifest.ManifestEntry[0].Crc32C ^= 1;
        _library.Write("downloads/pkg/2.0/extracted/WpkManifest.pb", manifest);

        var failure = await Assert.ThrowsAsync<InstallationIntegrityCheckException>(() => InstallAsync(enableIntegrityCheck: true));

        Assert.Equal(InstallationIntegrityCheckException.ManifestSource.Target, failure.Side);
        Assert.Equal("game.exe", failure.RelativePath);
        Assert.False(Directory.Exists(_library.PathOf("games", "pkg")));
        Assert.Empty(await _library.StatesAsync<InstallFilesStatusState>());
    }

    [Fact]
    public async Task IntegrityCheckRefusesAnUnsignedManifest()
    {
        // With an empty manifest and a TestTink that does not verify, the signature check must
        // fail before games/pkg is created.
        Extract(new ManagedInstallDownloadConfig(), ("base/game.exe", "game"), ("WpkManifest.pb", ""));

        await Assert.ThrowsAsync<SignatureMismatchException>(() => InstallAsync(verifies: false, enableIntegrityCheck: true));

        Assert.False(Directory.Exists(_library.PathOf("games", "pkg")));
    }

    public void Dispose() => _library.Dispose();
}
