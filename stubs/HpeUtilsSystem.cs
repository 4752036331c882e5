// Stand-in for Google.Hpe.Utils' Windows parts (registry, processes and job objects, kernel32),
// which can't be had here: the registry is kept on disk, processes run through
// System.Diagnostics.Process, and the job object is a plain stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Google.Hpe.Utils
{
    public interface IRegistry
    {
        IRegistryKey ClassesRoot { get; }
        IRegistryKey CurrentConfig { get; }
        IRegistryKey CurrentUser { get; }
        IRegistryKey LocalMachine { get; }
        IRegistryKey PerformanceData { get; }
        IRegistryKey Users { get; }
    }

    public interface IRegistryKey : IDisposable
    {
        IRegistryKey CreateSubKey(string subKey);
        void SetValue(string name, object value, RegistryValueKind valueKind = RegistryValueKind.Unknown);
        object GetValue(string name);
        void DeleteSubKey(string subKey);
        void DeleteSubKeyTree(string subKey);
    }

    /// <summary>
    /// The Windows registry kept on disk: a folder per key (names matched case-insensitively), the
    /// key's values in its <c>values.json</c>.
    /// </summary>
    public sealed class DiskRegistry : IRegistry
    {
        public DiskRegistry(string rootDirectory)
        {
            ClassesRoot = new DiskRegistryKey(Path.Combine(rootDirectory, "HKEY_CLASSES_ROOT"));
            CurrentConfig = new DiskRegistryKey(Path.Combine(rootDirectory, "HKEY_CURRENT_CONFIG"));
            CurrentUser = new DiskRegistryKey(Path.Combine(rootDirectory, "HKEY_CURRENT_USER"));
            // All six hives, LocalMachine included, are folders under one root. With
            // ForCurrentUser each user therefore gets a separate LocalMachine, unlike Windows,
            // where HKEY_LOCAL_MACHINE is shared by every user of the machine.
            LocalMachine = new DiskRegistryKey(Path.Combine(rootDirectory, "HKEY_LOCAL_MACHINE"));
            PerformanceData = new DiskRegistryKey(Path.Combine(rootDirectory, "HKEY_PERFORMANCE_DATA"));
            Users = new DiskRegistryKey(Path.Combine(rootDirectory, "HKEY_USERS"));
        }

        /// <summary>
        /// The registry of this user, under the user's profile folder.
        /// </summary>
        public static DiskRegistry ForCurrentUser() => new DiskRegistry(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ppm-registry"));

        public IRegistryKey ClassesRoot { get; }
        public IRegistryKey CurrentConfig { get; }
        public IRegistryKey CurrentUser { get; }
        public IRegistryKey LocalMachine { get; }
        public IRegistryKey PerformanceData { get; }
        public IRegistryKey Users { get; }
    }

    internal sealed class DiskRegistryKey : IRegistryKey
    {
        private const string ValuesFile = "values.json";
        private readonly string _directory;

        public DiskRegistryKey(string directory)
        {
            _directory = directory;
        }

        public IRegistryKey CreateSubKey(string subKey)
        {
            string directory = _directory;
            foreach (string name in SplitPath(subKey))
            {
                directory = FindChild(directory, name) ?? Directory.CreateDirectory(Path.Combine(directory, name)).FullName;
            }
            Directory.CreateDirectory(directory);
            return new DiskRegistryKey(directory);
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind = RegistryValueKind.Unknown)
        {
            Directory.CreateDirectory(_directory);
            var values = ReadValues();
            values.RemoveAll(v => string.Equals(v.Name, name ?? "", StringComparison.OrdinalIgnoreCase));
            values.Add(value switch
            {
                _ when valueKind == RegistryValueKind.DWord || value is int => new StoredValue(name ?? "", "dword",
                    value is uint u ? unchecked((int)u).ToString() : Convert.ToInt32(value).ToString()),
                long or ulong => new StoredValue(name ?? "", "qword", Convert.ToInt64(value).ToString()),
                _ => new StoredValue(name ?? "", "string", Convert.ToString(value)),
            });
            File.WriteAllText(Path.Combine(_directory, ValuesFile), JsonSerializer.Serialize(values));
        }

        public object GetValue(string name)
        {
            var value = ReadValues().FirstOrDefault(v => string.Equals(v.Name, name ?? "", StringComparison.OrdinalIgnoreCase));
            return value?.Kind switch
            {
                "dword" => int.Parse(value.Data),
                "qword" => long.Parse(value.Data),
                "string" => value.Data,
                _ => null,
            };
        }

        public void DeleteSubKey(string subKey)
        {
            string directory = Find(subKey) ?? throw new ArgumentException($"Registry key {subKey} does not exist.");
            if (Directory.EnumerateDirectories(directory).Any())
            {
                throw new InvalidOperationException($"Registry key {subKey} has subkeys and cannot be deleted.");
            }
            Directory.Delete(directory, recursive: true);
        }

        public void DeleteSubKeyTree(string subKey)
        {
            string directory = Find(subKey) ?? throw new ArgumentException($"Registry key {subKey} does not exist.");
            Directory.Delete(directory, recursive: true);
        }

        public void Dispose()
        {
            // Every change is already on disk.
        }

        private string Find(string subKey)
        {
            string directory = _directory;
            foreach (string name in SplitPath(subKey))
            {
                directory = directory == null ? null : FindChild(directory, name);
            }
            return directory;
        }

        private static string FindChild(string directory, string name) =>
            !Directory.Exists(directory)
                ? null
                : Directory.EnumerateDirectories(directory)
                    .FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase));

        private static string[] SplitPath(string subKey) =>
            subKey.Split('\\', StringSplitOptions.RemoveEmptyEntries);

        private List<StoredValue> ReadValues()
        {
            string path = Path.Combine(_directory, ValuesFile);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<StoredValue>>(File.ReadAllText(path))
                : new List<StoredValue>();
        }

        private sealed record StoredValue(string Name, string Kind, string Data);
    }

    public interface IJobObject
    {
        IJobObject CreateChildObject();
    }

    /// <summary>
    /// Plain stand-in for a Windows job object: it holds no processes.
    /// </summary>
    public sealed class JobObject : IJobObject
    {
        public IJobObject CreateChildObject() => new JobObject();
    }

    public interface IProcessWrapper
    {
        int ExitCode { get; }
        void Start();
        void Exit();
        Task WaitForExitAsync(CancellationToken cancellationToken);
    }

    public interface ISimpleProcessWrapperFactory
    {
        IProcessWrapper CreateProcess(IJobObject jobObject, ProcessStartInfo startInfo);
    }

    public sealed class SimpleProcessWrapperFactory : ISimpleProcessWrapperFactory
    {
        public IProcessWrapper CreateProcess(IJobObject jobObject, ProcessStartInfo startInfo) =>
            new ProcessWrapper(startInfo);
    }

    internal sealed class ProcessWrapper : IProcessWrapper
    {
        private readonly Process _process = new Process();

        public ProcessWrapper(ProcessStartInfo startInfo)
        {
            // A file with no run bit (a package's .exe here is a shell script) runs through /bin/sh.
            if (!OperatingSystem.IsWindows() && File.Exists(startInfo.FileName) &&
                (File.GetUnixFileMode(startInfo.FileName) &
                 (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) == 0)
            {
                startInfo.Arguments = $"\"{startInfo.FileName}\" {startInfo.Arguments}";
                startInfo.FileName = "/bin/sh";
            }
            _process.StartInfo = startInfo;
        }

        public int ExitCode => _process.ExitCode;

        public void Start() => _process.Start();

        public void Exit()
        {
            try
            {
                _process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // Not started, or already exited.
            }
        }

        public Task WaitForExitAsync(CancellationToken cancellationToken) => _process.WaitForExitAsync(cancellationToken);
    }
}

namespace Google.Hpe.Utils.SystemNative
{
    public interface IKernel32NativeMethods
    {
        SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
    }

    /// <summary>
    /// CreateFile as the program uses it, on a directory: opened read-only with libc open; an
    /// invalid handle and errno as the last error on failure.
    /// </summary>
    public sealed class Kernel32NativeMethods : IKernel32NativeMethods
    {
        private const int ORdOnly = 0;
        private const int OCloExec = 0x80000;

        // O_DIRECTORY differs between Linux's ARM and x86 ABIs.
        private static readonly int ODirectory =
            RuntimeInformation.ProcessArchitecture is Architecture.Arm64 or Architecture.Arm ? 0x4000 : 0x10000;

        /// <summary>
        /// This stub uses only fileName. The access, share, disposition, flag and template
        /// arguments are ignored, and the path is always opened read-only as a directory. Windows
        /// CreateFile acts on each of those arguments.
        /// </summary>
        public SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile)
        {
            int fd = open(fileName, ORdOnly | ODirectory | OCloExec);
            return new SafeFileHandle(fd, ownsHandle: true);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);
    }
}
