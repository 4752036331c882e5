/*
 * Tests the download command against a WpkServer serving a zip package built by Wpk.Zip. They
 * check the files unpacked under downloads/pkg/1.0/extracted, that the .wpk file and older version
 * folders are gone after success, the DownloadStatusState values reported through the library's
 * state tracker, and the exceptions raised for server errors, entry paths outside the destination
 * and CRC mismatches. xUnit makes a new instance per test, so each test gets its own Library,
 * HttpClient and lazily built DownloadCommand, all released in Dispose. The last test drives the
 * Decompressor directly over an anonymous pipe.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using Google.Hpe.Utils.Timing;
using Google.Play.Games.PackageManager.Exe.Api.DownloadCommand;
using Google.Play.Games.PackageManager.Exe.Impl.DownloadCommand;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Xunit;
using Status = Google.Play.Games.PackageManager.Exe.Ipc.DownloadStatusState.Types.Status;
using Mode = Google.Play.Games.PackageManager.Exe.Ipc.DownloadStatusState.Types.PpmDownloadMode;

namespace Ppm.Tests;

public sealed class DownloadTests : IDisposable
{
    /// <summary>
    /// The totalUncompressedSize of 14 used in StreamIsUnpackedAsItIsRead equals the lengths of
    /// "game" (4) and "level data" (10) together.
    /// </summary>
    private static readonly (string Name, byte[] Data)[] Entries =
    {
        ("base/game.exe", Wpk.Bytes("game")), ("base/data/level.pak", Wpk.Bytes("level data")),
        ("WpkManifest.pb", Array.Empty<byte>()),
    };
    private static readonly byte[] Package = Wpk.Zip(Entries);

    private readonly Library _library = new();
    private readonly HttpClient _httpClient = new();

    private string WpkPath => _library.PathOf("downloads", "pkg", "1.0", "pkg.wpk");
    private string Extracted(string relativePath) => _library.PathOf("downloads", "pkg", "1.0", "extracted", relativePath);

    private DownloadCommand _command;

    /// <summary>
    /// The ??= keeps one DownloadCommand per test instance, so repeated downloads in a test, such
    /// as the three in ServerErrorsStopTheDownload, reuse the same command. The size argument is
    /// passed on as the expected package size; CompleteFileIsNotDownloadedAgain is the only test
    /// that gives it.
    /// </summary>
    private Task DownloadAsync(WpkServer server, long? size = null) =>
        (_command ??= new DownloadCommand(new HttpDownloader(_httpClient), new Decompressor(new FileSystem()),
                new ProgressTracker(new StopwatchTimer(), _library.StateTracker), new FileSystem()))
            .DownloadAsync(server.Url, _library.Root, "pkg", "1.0", size);

    [Fact]
    public async Task NewDownloadIsUnpackedAndReportsEachPhase()
    {
        using var server = new WpkServer(Package);
        // A folder for an older version is planted so the test can check that a successful
        // download removes it.
        _library.Write("downloads/pkg/0.9/old.txt", "old version");

        await DownloadAsync(server);

        Assert.Equal("level data", File.ReadAllText(Extracted("base/data/level.pak")));
        Assert.False(File.Exists(WpkPath));
        Assert.False(Directory.Exists(_library.PathOf("downloads", "pkg", "0.9")));
        var states = await _library.StatesAsync<DownloadStatusState>();
        // Dropping Unspecified and repeated values reduces the stream of progress states to its
        // phases, which must appear exactly in this order.
        Assert.Equal(new[] { Status.Downloading, Status.DownloadComplete, Status.Decompressing, Status.DecompressionComplete },
            states.Select(s => s.Status).Where(s => s != Status.Unspecified).Distinct());
        Assert.Equal(Mode.NewDownload, states.Last().DownloadMode);
    }

    [Fact]
    public async Task PartialFileIsResumedWithRange()
    {
        using var server = new WpkServer(Package);
        // Leaving the first 100 bytes of the package on disk makes the command continue from
        // there; the test expects a full extraction and Resume as the reported mode.
        _library.Write("downloads/pkg/1.0/pkg.wpk", Package.Take(100).ToArray());

        await DownloadAsync(server);

        Assert.Equal("game", File.ReadAllText(Extracted("base/game.exe")));
        Assert.Equal(Mode.Resume, (await _library.StatesAsync<DownloadStatusState>()).Last().DownloadMode);
    }

    [Fact]
    public async Task CompleteFileIsNotDownloadedAgain()
    {
        using var server = new WpkServer(Package);
        _library.Write("downloads/pkg/1.0/pkg.wpk", Package);

        // With the whole package already on disk and its size given, the server must get no
        // request at all and the reported mode is None, yet the package is still unpacked.
        await DownloadAsync(server, Package.Length);

        Assert.Equal(0, server.Requests);
        Assert.True(File.Exists(Extracted("base/game.exe")));
        Assert.Equal(Mode.None, (await _library.StatesAsync<DownloadStatusState>()).Last().DownloadMode);
    }

    [Fact]
    public async Task ServerErrorsStopTheDownload()
    {
        // A response without a length fails with DownloadOperationException before anything is
        // unpacked.
        using var server = new WpkServer(Package) { SendLength = false };
        await Assert.ThrowsAsync<DownloadOperationException>(() => DownloadAsync(server));

        server.SendLength = true;
        server.ForcedStatus = HttpStatusCode.InternalServerError;
        Assert.Equal(500, (await Assert.ThrowsAsync<HttpException>(() => DownloadAsync(server))).StatusCode);

        // A 10-byte partial file makes the next attempt a resume, and the forced 416 answer to it
        // must surface as ResumeDownloadException.
        _library.Write("downloads/pkg/1.0/pkg.wpk", Package.Take(10).ToArray());
        server.ForcedStatus = HttpStatusCode.RequestedRangeNotSatisfiable;
        await Assert.ThrowsAsync<ResumeDownloadException>(() => DownloadAsync(server));
    }

    [Fact]
    public async Task EntryOutsideTheDestinationIsRefused()
    {
        // The entry name climbs out of the extracted folder, so it would resolve to
        // downloads/pkg/1.0/escaped.txt, the path checked afterwards.
        using var server = new WpkServer(Wpk.Zip(("../escaped.txt", Wpk.Bytes("x"))));

        await Assert.ThrowsAsync<SecurityException>(() => DownloadAsync(server));

        Assert.False(File.Exists(_library.PathOf("downloads", "pkg", "1.0", "escaped.txt")));
        // The downloaded package is expected to stay on disk when unpacking is refused.
        Assert.True(File.Exists(WpkPath));
    }

    [Fact]
    public async Task CorruptEntryFailsTheCrcCheck()
    {
        byte[] package = Wpk.Zip(("base/game.exe", Wpk.Bytes("game data")));
        // The stored CRC is made wrong in the local header (offset 14) and the central directory.
        package[14] ^= 0xFF;
        // The single central directory header lies just before the 22-byte end record and is 46
        // bytes plus the 13-byte name, so it starts 81 bytes from the end, with its CRC-32 at
        // offset 16. This arithmetic holds only for one entry with no extra field or comment.
        int central = package.Length - 22 - (46 + "base/game.exe".Length);
        package[central + 16] ^= 0xFF;
        using var server = new WpkServer(package);

        await Assert.ThrowsAsync<CrcMismatchException>(() => DownloadAsync(server));

        // An entry whose CRC does not match must not be left in the extracted folder.
        Assert.False(File.Exists(Extracted("base/game.exe")));
    }

    [Fact]
    public async Task StreamIsUnpackedAsItIsRead()
    {
        var tracker = new ProgressTracker(new StopwatchTimer(), _library.StateTracker);
        // The zip is written by another task while the decompressor reads from the other pipe end,
        // so the input cannot be seeked or read ahead to its end; disposing the writing end inside
        // the task is what ends the input stream.
        using var pipe = new AnonymousPipeServerStream(PipeDirection.Out);
        using var input = new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle);
        var writing = Task.Run(() =>
        {
            using (pipe)
            {
                Wpk.Zip(pipe, Entries);
            }
        });

        await new Decompressor(new FileSystem()).StreamDecompressWpkAsync(input,
            _library.PathOf("out"), tracker, totalUncompressedSize: 14);
        // Awaiting the writer after decompression surfaces any exception it threw.
        await writing;

        Assert.Equal("level data", File.ReadAllText(_library.PathOf("out", "base", "data", "level.pak")));
        // The stream-only path still reports DecompressionComplete as its final state.
        Assert.Equal(Status.DecompressionComplete, (await _library.StatesAsync<DownloadStatusState>()).Last().Status);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
        _library.Dispose();
    }
}
