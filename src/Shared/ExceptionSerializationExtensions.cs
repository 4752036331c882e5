/*
 * Maps an exception to the IPC error message by its type. The exception's full ToString text goes
 * into the DebugMessage of the matching error field, and a PpmException supplies its own mapping.
 */
using System;
using System.IO;
using System.Security;
using Google.Play.Games.PackageManager.Exe.Api;
using Google.Play.Games.PackageManager.Exe.Ipc;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    public static class ExceptionSerializationExtensions
    {
        public static PpmCommandError Serialize(this Exception exception)
        {
            // Arms are tried from top to bottom, so FileNotFoundException and PathTooLongException
            // must stay above IOException, their base class. Subclasses such as
            // ArgumentNullException or TaskCanceledException fall into their base arm, and
            // anything unmatched becomes UnknownError.
            return exception switch
            {
                PpmException ppmException => ppmException.Serialize(),
                OperationCanceledException => new PpmCommandError()
                {
                    OperationCancelled = new PpmError() { DebugMessage = exception.ToString() }
                },
                ArgumentException => new PpmCommandError()
                    { ArgumentError = new PpmError() { DebugMessage = exception.ToString() } },
                FileNotFoundException => new PpmCommandError()
                    { FileNotFoundError = new PpmError() { DebugMessage = exception.ToString() } },
                PathTooLongException => new PpmCommandError()
                    { PathTooLongError = new PpmError() { DebugMessage = exception.ToString() } },
                IOException => new PpmCommandError()
                    { IoError = new PpmError() { DebugMessage = exception.ToString() } },
                SecurityException => new PpmCommandError()
                    { SecurityError = new PpmError() { DebugMessage = exception.ToString() } },
                _ => new PpmCommandError()
                    { UnknownError = new PpmError() { DebugMessage = exception.ToString() } },
            };
        }
    }
}
