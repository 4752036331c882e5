using System;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    public class SimpleProcessLauncher : ISimpleProcessLauncher
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IFileSystem _fileSystem;
        private readonly IJobObject _jobObject;
        private readonly ISimpleProcessWrapperFactory _processFactory;

        public SimpleProcessLauncher(IFileSystem fileSystem,
            IJobObject jobObject,
            ISimpleProcessWrapperFactory processFactory)
        {
            _fileSystem = Require.NotNull(fileSystem);
            _jobObject = Require.NotNull(jobObject);
            _processFactory = Require.NotNull(processFactory);
        }

        public async Task<int> ExecuteAsync(
            ProcessStartInfo startInfo,
            CancellationToken cancellationToken = default)
        {
            _log.Info($"Executing: {startInfo.FileName} {startInfo.Arguments}");
            if (!_fileSystem.File.Exists(startInfo.FileName))
            {
                throw new FileNotFoundException(startInfo.FileName);
            }

            // Each process runs in its own child job object, which is tied to the launcher's job.
            IProcessWrapper process = _processFactory.CreateProcess(_jobObject.CreateChildObject(), startInfo);
            process.Start();
            // Cancellation kills the process as well as ending the wait; a token already cancelled
            // kills it at once.
            using var registration = cancellationToken.Register(() => process.Exit());
            await process.WaitForExitAsync(cancellationToken);
            // If the token is cancelled, the call throws before the exit code is read, also when
            // the process was killed before the wait began and the wait returns.
            cancellationToken.ThrowIfCancellationRequested();
            return process.ExitCode;
        }
    }
}
