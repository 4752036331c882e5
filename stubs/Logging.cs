// Stand-in for Google.Play.Games.Logging (the client's logger), which can't be had here: each line
// goes to stderr and, once the program names one, to its log file.
using System;
using System.Diagnostics;
using System.IO;

namespace Google.Play.Games.Logging
{
    public sealed class Logger
    {
        private static readonly object FileLock = new object();
        private readonly string _name;
        private readonly TimeProvider _clock;

        private Logger(string name, TimeProvider clock)
        {
            _name = name;
            _clock = clock ?? TimeProvider.System;
        }

        /// <summary>
        /// The file every logger appends to; null writes to stderr only.
        /// </summary>
        public static string LogFilePath { get; set; }

        public static Logger ForEnclosingType(TimeProvider clock = null) =>
            new Logger(new StackFrame(1).GetMethod()?.DeclaringType?.Name ?? "PPM", clock);

        public void Debug(params string[] parts) => Write("D", parts);

        public void Info(params string[] parts) => Write("I", parts);

        public void Warn(params string[] parts) => Write("W", parts);

        public void Error(params string[] parts) => Write("E", parts);

        private void Write(string level, string[] parts)
        {
            string line = $"{_clock.GetLocalNow():yyyy-MM-dd HH:mm:ss.fff} {level} {_name}: {string.Concat(parts)}";
            lock (FileLock)
            {
                Console.Error.WriteLine(line);
                if (LogFilePath != null)
                {
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
        }
    }
}
