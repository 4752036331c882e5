/*
 * Gives each failure PPM reports its own exception type, and each type turns itself into an IPC
 * error through Serialize, which sets exactly one property of a new PpmCommandError. Most types
 * fill that property through ToPpmError, which carries only a debug text; the HTTP, delta-patching
 * and integrity types build richer error messages that add a status code, an exit code, or a
 * manifest side and path. The base class holds only the message and the inner exception, so code
 * that catches PpmException can answer the BSS without knowing the concrete kind.
 */
using System;
using System.Net.Http;
using Google.Play.Games.PackageManager.Exe.Ipc;

namespace Google.Play.Games.PackageManager.Exe.Api
{
    /// <summary>
    /// A failure PPM knows by kind; each kind is answered to the BSS as its own error case.
    /// </summary>
    public abstract class PpmException : Exception
    {
        protected PpmException(string message, Exception innerException = null) : base(message, innerException)
        {
        }

        public abstract PpmCommandError Serialize();

        /// <summary>
        /// Exception.ToString gives the type name, the message, any inner exception and the stack
        /// trace, so the debug text is fuller than Message alone.
        /// </summary>
        protected PpmError ToPpmError() => new PpmError { DebugMessage = ToString() };
    }

    public sealed class SignatureMismatchException(string message) : PpmException(message)
    {
        public override PpmCommandError Serialize() => new() { SignatureMismatchError = ToPpmError() };
    }

    public sealed class ElevationRequiredException(string message) : PpmException(message)
    {
        public override PpmCommandError Serialize() => new() { ElevationRequiredError = ToPpmError() };
    }

    /// <summary>
    /// Unlike the base constructor, where the inner exception defaults to null, this one takes it
    /// as a parameter. It then reaches the BSS inside the debug text through ToString.
    /// </summary>
    public sealed class PpmInternalException(string message, Exception innerException)
        : PpmException(message, innerException)
    {
        public override PpmCommandError Serialize() => new() { InternalError = ToPpmError() };
    }

}

namespace Google.Play.Games.PackageManager.Exe.Api.DownloadCommand
{
    public sealed class DownloadOperationException(string message) : PpmException(message)
    {
        public override PpmCommandError Serialize() => new() { DownloadOperationError = ToPpmError() };
    }

    public sealed class NetworkingException(string message, Exception innerException)
        : PpmException(message, innerException)
    {
        public override PpmCommandError Serialize() => new() { NetworkingError = ToPpmError() };
    }

    public sealed class ResumeDownloadException(string message) : PpmException(message)
    {
        public override PpmCommandError Serialize() => new() { ResumeDownloadError = ToPpmError() };
    }

    /// <summary>
    /// The message is built from the response before the base constructor runs. For status 404 with
    /// the reason phrase "Not Found", it reads "HTTP request failed with status 404 (Not Found)."
    /// Only the status code is kept, not the response itself.
    /// </summary>
    public sealed class HttpException(HttpResponseMessage response)
        : PpmException($"HTTP request failed with status {(int)response.StatusCode} ({response.ReasonPhrase}).")
    {
        public int StatusCode { get; } = (int)response.StatusCode;

        public override PpmCommandError Serialize() =>
            new() { HttpError = new HttpError { StatusCode = StatusCode, DebugMessage = ToString() } };
    }

    public sealed class OutOfDiskException(string message) : PpmException(message)
    {
        public override PpmCommandError Serialize() => new() { OutOfDiskError = ToPpmError() };
    }

    public sealed class CrcMismatchException(string message) : PpmException(message)
    {
        public override PpmCommandError Serialize() => new() { CrcMismatchError = ToPpmError() };
    }

}

namespace Google.Play.Games.PackageManager.Exe.Api.InstallFiles
{
    public sealed class FileLockedException(string message, Exception innerException)
        : PpmException(message, innerException)
    {
        public override PpmCommandError Serialize() => new() { FileLockedError = ToPpmError() };
    }

    /// <summary>
    /// A file that does not match the manifest of one side of an install: the installed package's
    /// or the target version's.
    /// </summary>
    public sealed class InstallationIntegrityCheckException(
        InstallationIntegrityCheckException.ManifestSource source, string relativePath, string message)
        : PpmException(message)
    {
        public enum ManifestSource { Installed, Target }

        public ManifestSource Side { get; } = source;
        public string RelativePath { get; } = relativePath;

        /// <summary>
        /// Only two sides exist, so any value other than Installed maps to Target. The relative
        /// path goes out as its own field beside the debug text.
        /// </summary>
        public override PpmCommandError Serialize() => new()
        {
            InstallationIntegrityCheckError = new InstallationIntegrityCheckError
            {
                Source = Side == ManifestSource.Installed
                    ? InstallationIntegrityCheckError.Types.ManifestSource.Installed
                    : InstallationIntegrityCheckError.Types.ManifestSource.Target,
                RelativePath = RelativePath,
                DebugMessage = ToString(),
            }
        };
    }

    /// <summary>
    /// The patch tool failed with an exit code that names no manifest side.
    /// </summary>
    public sealed class DeltaPatchingException(int exitCode)
        : PpmException($"Delta patching failed with exit code {exitCode}.")
    {
        public int ExitCode { get; } = exitCode;

        /// <summary>
        /// The exit code travels as its own field of DeltaPatchingError, next to the debug text
        /// that also contains it.
        /// </summary>
        public override PpmCommandError Serialize() =>
            new() { DeltaPatchingError = new DeltaPatchingError { ExitCode = ExitCode, DebugMessage = ToString() } };
    }
}
