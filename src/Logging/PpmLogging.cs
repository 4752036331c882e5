using System;
using System.IO;
using Google.Play.Games.Logging;

namespace Google.Play.Games.PackageManager.Exe.Impl.Logging
{
    /// <summary>
    /// The program's log set-up: every logger writes to one file per run in the --logPath folder.
    /// </summary>
    public static class PpmLogging
    {
        public static void Initialize(string logPath)
        {
            Directory.CreateDirectory(logPath);
            Logger.LogFilePath = Path.Combine(logPath,
                $"ppm-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
        }
    }
}
