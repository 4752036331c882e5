/*
 * Unit tests for rules the package manager applies: parsing the command line, mapping each
 * exception kind to its own pipe error case, keeping paths inside their parent, cancelling a
 * launch, checking file hashes through the manifest, and the order in which the state tracker
 * sends progress. Most tests call one helper directly. The tests that need files create their own
 * Library, which is deleted when the test ends. SlowBss answers each request on a later thread, so
 * the tracker test also covers replies that arrive out of step with the sends.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Google.Play.Games.PackageManager.Exe.Api;
using Google.Play.Games.PackageManager.Exe.Api.DownloadCommand;
using Google.Play.Games.PackageManager.Exe.Api.InstallFiles;
using Google.Play.Games.PackageManager.Exe.Impl.Cli;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Protobuf;
using Xunit;
using Case = Google.Play.Games.PackageManager.Exe.Ipc.PpmCommandError.ErrorOneofCase;

namespace Ppm.Tests;

public sealed class RulesTests
{
    /// <summary>
    /// Every option the parser needs, as name/value pairs; skipping the first two entries drops
    /// --pipeName and its value.
    /// </summary>
    private static readonly string[] RequiredOptions =
    {
        "--pipeName", "ppm-pipe", "--logPath", "/tmp/logs", "--bssPath", "/opt/bss", "--ppmCommandReceiveTimeoutMs", "30000",
        "--crashpad-pipe-name", "crash", "--crashpad-handler-exe-path", "crashpad.exe", "--hpe-version", "1.2",
        "--product-name", "PPM",
    };

    [Fact]
    public void CliParsesEveryOptionAndGivesDefaultsWhenOneIsMissing()
    {
        // Appends a flag that takes no value.
        var parsed = new PpmCommandCli(new UnparsedArgs(RequiredOptions.Append("--enable-elevated-crashpad").ToArray())).ParseArgs();

        Assert.Equal(("ppm-pipe", "/tmp/logs", "/opt/bss"), (parsed.PipeName, parsed.LogPath, parsed.BssPath));
        // 30000 milliseconds parse to a 30-second timeout.
        Assert.Equal(TimeSpan.FromSeconds(30), parsed.PpmCommandReceiveTimeout);
        Assert.True(parsed.EnableElevatedCrashpad);
        // An option that is not given parses as null.
        Assert.Null(parsed.GlobalAnnotationsBase64);
        // Without --pipeName, ParseArgs returns the default value rather than throwing.
        Assert.Equal(default, new PpmCommandCli(new UnparsedArgs(RequiredOptions.Skip(2).ToArray())).ParseArgs());
    }

    [Fact]
    public void EachExceptionKindIsAnsweredAsItsOwnErrorCase()
    {
        // The indices used after the loop refer to this order: 13 is the HTTP error, 17 the
        // integrity error and 18 the delta-patching error.
        var cases = new (Exception Exception, Case Expected)[]
        {
            (new OperationCanceledException(), Case.OperationCancelled),
            (new ArgumentNullException("x"), Case.ArgumentError),
            (new FileNotFoundException(), Case.FileNotFoundError),
            (new PathTooLongException(), Case.PathTooLongError),
            (new IOException(), Case.IoError),
            (new SecurityException(), Case.SecurityError),
            (new InvalidOperationException(), Case.UnknownError),
            (new SignatureMismatchException("m"), Case.SignatureMismatchError),
            (new ElevationRequiredException("m"), Case.ElevationRequiredError),
            (new PpmInternalException("m", null), Case.InternalError),
            (new DownloadOperationException("m"), Case.DownloadOperationError),
            (new NetworkingException("m", null), Case.NetworkingError),
            (new ResumeDownloadException("m"), Case.ResumeDownloadError),
            (new HttpException(new HttpResponseMessage(HttpStatusCode.NotFound)), Case.HttpError),
            (new OutOfDiskException("m"), Case.OutOfDiskError),
            (new CrcMismatchException("m"), Case.CrcMismatchError),
            (new FileLockedException("m", null), Case.FileLockedError),
            (new InstallationIntegrityCheckException(InstallationIntegrityCheckException.ManifestSource.Installed, "a.pak", "m"),
                Case.InstallationIntegrityCheckError),
            (new DeltaPatchingException(3), Case.DeltaPatchingError),
        };
        // Subclasses keep their own case: ArgumentNullException maps to ArgumentError, while
        // FileNotFoundException and PathTooLongException do not fall back to IoError;
        // InvalidOperationException, which has no case of its own, becomes UnknownError.
        foreach (var (exception, expected) in cases)
        {
            // Answered over the pipe, so the error goes through its wire form.
            var error = PpmCommandError.Parser.ParseFrom(exception.Serialize().ToByteArray());
            Assert.Equal(expected, error.ErrorCase);
        }

        // The integrity error's source and relative path survive the round trip through bytes.
        var integrity = PpmCommandError.Parser.ParseFrom(cases[17].Exception.Serialize().ToByteArray()).InstallationIntegrityCheckError;
        Assert.Equal((InstallationIntegrityCheckError.Types.ManifestSource.Installed, "a.pak"), (integrity.Source, integrity.RelativePath));
        // NotFound is carried as status code 404, and the delta error keeps its exit code of 3.
        Assert.Equal(404, cases[13].Exception.Serialize().HttpError.StatusCode);
        Assert.Equal(3, cases[18].Exception.Serialize().DeltaPatchingError.ExitCode);
    }

    [Fact]
    public void PathsStayInsideTheirParent()
    {
        string root = Path.Combine(Path.GetTempPath(), "library");

        // Under the root, matched without regard to case; "library2" shares the prefix but is a
        // sibling, ".." climbs out, and the root is not under itself.
        Assert.True(PathHelpers.IsPathUnder(Path.Combine(root, "games", "pkg"), root));
        Assert.True(PathHelpers.IsPathUnder(Path.Combine(root.ToUpperInvariant(), "x"), root));
        Assert.False(PathHelpers.IsPathUnder(root + "2" + Path.DirectorySeparatorChar + "x", root));
        Assert.False(PathHelpers.IsPathUnder(Path.Combine(root, "..", "x"), root));
        Assert.False(PathHelpers.IsPathUnder(root, root));
        // Ids containing a separator, "..", "." or nothing at all are refused with
        // SecurityException.
        Assert.Throws<SecurityException>(() => PathHelpers.GetInstallRoot(root, "a/b"));
        Assert.Throws<SecurityException>(() => PathHelpers.GetDownloadPath(root, "pkg", ".."));
        Assert.Throws<SecurityException>(() => PathHelpers.GetInstallRoot(root, "."));
        Assert.Throws<SecurityException>(() => PathHelpers.GetDownloadPath(root, "pkg", ""));
        // Strips the leading "base" segment and returns the rest with the platform separator; a
        // path outside base throws ArgumentException.
        Assert.Equal(Path.Combine("dir", "a.exe"), PathHelpers.GetRelativePathToBaseDirectory("base/dir/a.exe"));
        Assert.Throws<ArgumentException>(() => PathHelpers.GetRelativePathToBaseDirectory("other/a.exe"));
    }

    [Fact]
    public async Task LaunchWithACancelledTokenLeavesNoProcessRunning()
    {
        using var library = new Library();
        // The script sleeps half a second and then writes the marker named by its first argument.
        string script = library.Write("late.sh", "sleep 0.5\necho ran > \"$1\"\n");
        string marker = library.PathOf("ran");
        var launcher = new SimpleProcessLauncher(new FileSystem(), new JobObject(), new SimpleProcessWrapperFactory());

        // The token is already cancelled when ExecuteAsync is called.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            launcher.ExecuteAsync(new ProcessStartInfo(script, marker), new CancellationToken(true)));

        // Waits well past the script's sleep, so a process that was left running would have
        // written the marker by now.
        await Task.Delay(1500);
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void ManifestOpensOnlyListedFilesWithTheirHash()
    {
        using var library = new Library();
        // The manifest lists game.exe, data.pak and the config; the file written next is not
        // listed.
        Installed.Package(library, new(), ("game.exe", "game"), ("data.pak", "data"));
        library.Write("games/pkg/base/unlisted.txt", "x");
        var manifest = ManifestWrapper.Deserialize(library.Root, "pkg", new FileSystem(), new TestTink(true));

        // A listed file whose hash matches opens with its content.
        using (var stream = manifest.VerifyHashAndOpen(library.PathOf("games", "pkg", "base", "game.exe")))
        {
            Assert.Equal("game", new StreamReader(stream).ReadToEnd());
        }
        // Only base files are returned, in manifest order and without the "base/" prefix; the
        // config is left out.
        Assert.Equal(new[] { "game.exe", "data.pak" }, manifest.GetBaseFileRelativePaths());
        // Changing the content after the manifest was made breaks the hash, so opening the file
        // fails.
        library.Write("games/pkg/base/data.pak", "changed");
        Assert.Throws<SecurityException>(() => manifest.VerifyHashAndOpen(library.PathOf("games", "pkg", "base", "data.pak")));
        Assert.Throws<SecurityException>(() => manifest.VerifyHashAndOpen(library.PathOf("games", "pkg", "base", "unlisted.txt")));
        // A relative path that climbs out of base is refused even though it points at a real
        // package file.
        Assert.Throws<SecurityException>(() => manifest.GetExpectedCrcForBaseFile(Path.Combine("..", "WpkManifest.pb")));
    }

    [Fact]
    public async Task TrackerSendsEveryStateInOrderBeforeItStops()
    {
        // Replies arrive 20 ms after each send, so the sends and their answers overlap.
        var bss = new SlowBss();
        using var stateTracker = new StateTracker(bss, GracefulShutdownToken.CreateForTests(CancellationToken.None));
        // Creating the tracker sends a first state with 0 completed.
        var tracker = stateTracker.CreateUninstallStateTracker(totalOperations: 3);
        for (int completed = 1; completed <= 3; completed++)
        {
            tracker.SetOperationProgress(completed);
        }
        // While the uninstall tracker is live, a second tracker of another kind is refused.
        Assert.Throws<InvalidOperationException>(() => stateTracker.CreateFinalizeStateTracker(1));

        await stateTracker.StopAsync();

        // All four states arrive in order, and all of them have been sent by the time StopAsync
        // returns.
        Assert.Equal(new[] { 0, 1, 2, 3 }, bss.Sent.Cast<UninstallStatusState>().Select(s => s.CompletedOperations));
    }

    /// <summary>
    /// A BSS that answers each state a little later, as one over a pipe does.
    /// </summary>
    private sealed class SlowBss : IIpcDispatcher<PackageManagerDatagram>
    {
        /// <summary>
        /// A concurrent queue, since callbacks and sends may run on different threads.
        /// </summary>
        public ConcurrentQueue<object> Sent { get; } = new();

        public void Request<TRequest, TResponse>(IIpcMethod<TRequest, TResponse, PackageManagerDatagram> method,
            TRequest request, Action<TResponse> callback) where TRequest : IMessage<TRequest> where TResponse : IMessage<TResponse>
        {
            Sent.Enqueue(request);
            // Parsing zero bytes yields an empty response message, which is delivered from a
            // thread-pool continuation.
            Task.Delay(20).ContinueWith(_ => callback(method.ResponseParser.ParseFrom(Array.Empty<byte>())));
        }
    }
}
