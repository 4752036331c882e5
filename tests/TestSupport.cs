/*
 * Test helpers: a temp library root with a disk-backed registry and a state tracker over a
 * dispatcher that records each request, a signature check with a fixed answer, builders for zip
 * archives and manifests, a loopback HTTP server for a single file, and a routine that lays out an
 * installed package. Installed.Package writes the files through Library.Write and then hashes them
 * with Wpk.Manifest, so the manifest matches whatever was written before it. WpkServer serves its
 * bytes on a background loop until it is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Ipc;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using Google.Play.Games.PackageManager.Exe.Ipc;
using Google.Protobuf;
using Play.Pcnative.Packaging.Format.Proto.Download;

namespace Ppm.Tests;

/// <summary>
/// A library root in a fresh temp folder, with its own registry and the state tracker the program
/// would create, over a dispatcher that records what reaches the BSS.
/// </summary>
public sealed class Library : IDisposable
{
    /// <summary>
    /// Root, Bss and the registry folder depend on property initializers, which run before this
    /// body, so the folder can be created first.
    /// </summary>
    public Library()
    {
        Directory.CreateDirectory(Root);
        Registry = new DiskRegistry(Path.Combine(Root, "registry"));
        StateTracker = new StateTracker(Bss, GracefulShutdownToken.CreateForTests(CancellationToken.None));
    }

    /// <summary>
    /// A GUID in "N" form gives each instance its own folder.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ppm-tests", Guid.NewGuid().ToString("N"));
    public IRegistry Registry { get; }
    public RecordingBss Bss { get; } = new();
    public StateTracker StateTracker { get; }

    /// <summary>
    /// Prepends Root to the parts; because Path.Combine drops everything before a rooted part, an
    /// absolute part would replace Root.
    /// </summary>
    public string PathOf(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());

    public string Write(string relativePath, string text) => Write(relativePath, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Creates the parent folders, so nested paths such as downloads/pkg/1.0/... work; returns the
    /// full path.
    /// </summary>
    public string Write(string relativePath, byte[] data)
    {
        string path = PathOf(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Writes the protobuf's serialized bytes.
    /// </summary>
    public string Write(string relativePath, IMessage message) => Write(relativePath, message.ToByteArray());

    /// <summary>
    /// The states sent to the BSS once the tracker is stopped, as the program stops it.
    /// </summary>
    public async Task<List<T>> StatesAsync<T>()
    {
        // Stops the tracker first, so every queued state has been sent; call this only after the
        // command under test has finished.
        await StateTracker.StopAsync();
        return Bss.Sent.OfType<T>().ToList();
    }

    /// <summary>
    /// Disposes the tracker before deleting the folder, which also removes the registry files.
    /// </summary>
    public void Dispose()
    {
        StateTracker.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// Records each request and answers it at once on the caller's thread with an empty response.
/// </summary>
public sealed class RecordingBss : IIpcDispatcher<PackageManagerDatagram>
{
    public ConcurrentQueue<object> Sent { get; } = new();

    public void Request<TRequest, TResponse>(IIpcMethod<TRequest, TResponse, PackageManagerDatagram> method,
        TRequest request, Action<TResponse> callback) where TRequest : IMessage<TRequest> where TResponse : IMessage<TResponse>
    {
        Sent.Enqueue(request);
        callback(method.ResponseParser.ParseFrom(Array.Empty<byte>()));
    }
}

/// <summary>
/// The signature check's answer, set by the test: the vendor's key verifies no manifest made here.
/// </summary>
public sealed class TestTink(bool verifies) : ITinkWrapper
{
    /// <summary>
    /// Ignores its inputs and returns the value the test chose.
    /// </summary>
    public bool VerifyPublicKey(byte[] payload, byte[] signature, byte[] publicKey) => verifies;
}

public static class Wpk
{
    /// <summary>
    /// Writes into a seekable memory buffer and returns its bytes.
    /// </summary>
    public static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var buffer = new MemoryStream();
        Zip(buffer, entries);
        return buffer.ToArray();
    }

    /// <summary>
    /// Writes the archive to <paramref name="output" />; where it can't seek, each entry's CRC and
    /// sizes follow its data.
    /// </summary>
    public static void Zip(Stream output, params (string Name, byte[] Data)[] entries)
    {
        // leaveOpen keeps the caller's stream open; disposing the archive at the end of the method
        // writes the central directory before the byte-array overload reads the buffer.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var (name, data) in entries)
        {
            // In create mode only one entry may be open at a time, so each entry stream is
            // disposed before the next is created.
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(data);
        }
    }

    public static byte[] Bytes(string text) => System.Text.Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// A manifest listing the files under <paramref name="root" /> by their path from it.
    /// </summary>
    public static WpkManifest Manifest(string root, params string[] relativePaths)
    {
        // Reads each file now, so the files must already hold their final content; paths are
        // stored exactly as given, relative to root.
        var manifest = new WpkManifest();
        foreach (string relativePath in relativePaths)
        {
            byte[] data = File.ReadAllBytes(Path.Combine(root, relativePath));
            manifest.ManifestEntry.Add(new WpkManifestEntry
            {
                FilePath = relativePath,
                Sha256Hash = Convert.ToBase64String(SHA256.HashData(data)),
                Crc32C = Crc32.ComputeCrc32CChecksumAsync(new MemoryStream(data), default).Result,
            });
        }
        return manifest;
    }
}

/// <summary>
/// A loopback HTTP server for one file: it honours Range requests with 206 unless a status is forced.
/// </summary>
public sealed class WpkServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly byte[] _content;

    public WpkServer(byte[] content)
    {
        _content = content;
        // Binds port 0 on loopback to get a free port from the system, then releases it for
        // HttpListener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = new Uri($"http://127.0.0.1:{port}/pkg.wpk");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The serving loop runs in the background; its task is discarded.
        _ = ServeAsync();
    }

    public Uri Url { get; }
    /// <summary>
    /// When set, this status replaces the normal 200 or 206; with SendLength false, the body is
    /// sent chunked with no Content-Length.
    /// </summary>
    public HttpStatusCode? ForcedStatus { get; set; }
    public bool SendLength { get; set; } = true;
    public int Requests => _requests;
    private int _requests;

    private async Task ServeAsync()
    {
        // The loop ends when GetContextAsync throws, as it does once Dispose closes the listener.
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            Interlocked.Increment(ref _requests);
            var response = context.Response;
            string range = context.Request.Headers["Range"];
            // Reads only the start of an open range: "bytes=100-" gives 100.
            int start = range == null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
            response.StatusCode = (int)(ForcedStatus ?? (range == null ? HttpStatusCode.OK : HttpStatusCode.PartialContent));
            if (response.StatusCode == 206)
            {
                // For a body of 1000 bytes and a start of 100, this sends "bytes 100-999/1000".
                response.Headers["Content-Range"] = $"bytes {start}-{_content.Length - 1}/{_content.Length}";
            }
            else
            {
                // Any status other than 206 sends from the start, so a forced 200 returns the
                // whole file even when a range was asked for.
                start = 0;
            }
            // Statuses of 300 and above get no body.
            if (response.StatusCode < 300)
            {
                if (SendLength)
                {
                    // In the example above, the length sent is 900.
                    response.ContentLength64 = _content.Length - start;
                }
                else
                {
                    response.SendChunked = true;
                }
                await response.OutputStream.WriteAsync(_content.AsMemory(start));
            }
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public static class Installed
{
    /// <summary>
    /// Installs pkg by hand: its base files, config, manifest (listing them all) and a signature.
    /// </summary>
    public static void Package(Library library, Google.Play.Pcnative.Packaging.Format.Protos.ManagedInstallDownloadConfig config,
        params (string RelativePath, string Content)[] baseFiles)
    {
        // Base files go under games/pkg/base.
        foreach (var (relativePath, content) in baseFiles)
        {
            library.Write($"games/pkg/base/{relativePath}", content);
        }
        library.Write("games/pkg/ManagedInstallDownloadConfig.pb", config);
        // Paths are relative to games/pkg: each base file with a "base/" prefix, plus the config;
        // the manifest and signature themselves are not listed.
        var listed = baseFiles.Select(f => $"base/{f.RelativePath}").Append("ManagedInstallDownloadConfig.pb").ToArray();
        // Written after the files and the config, so the recorded hashes match them.
        library.Write("games/pkg/WpkManifest.pb", Wpk.Manifest(library.PathOf("games", "pkg"), listed));
        // The signature bytes are arbitrary; TestTink decides whether they verify.
        library.Write("games/pkg/WpkManifest.pb.sig", new byte[] { 1, 2, 3 });
    }
}
