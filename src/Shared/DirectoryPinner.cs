/*
 * Keeps every ancestor directory of a file path open through Win32 handles, so other processes
 * cannot delete or rename those directories until the returned object is disposed.
 * PinParentDirectories collects full paths from the file's own directory up to the root.
 * DirectoryPinHandle then opens them in that order through the injected kernel32 wrapper, and the
 * caller owns the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Google.Hpe.Utils;
using Google.Hpe.Utils.SystemNative;
using Microsoft.Win32.SafeHandles;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    public sealed class DirectoryPinner : IDirectoryPinner
    {
        private readonly IKernel32NativeMethods _kernel32NativeMethods;

        public DirectoryPinner(IKernel32NativeMethods kernel32NativeMethods)
        {
            _kernel32NativeMethods = Require.NotNull(kernel32NativeMethods);
        }

        /// <summary>
        /// Example: C:\Games\App\bin\game.exe yields C:\Games\App\bin, C:\Games\App, C:\Games and
        /// C:\. Relative paths resolve against the current directory.
        /// </summary>
        public IDisposable PinParentDirectories(string filePath)
        {
            var directoriesToPin = new List<string>();
            var parentDirPath = Path.GetDirectoryName(filePath);
            // A bare file name gives an empty directory name and a root or null path gives null;
            // in both cases the returned handle pins nothing.
            if (parentDirPath != null && parentDirPath.Length > 0)
            {
                var currentDirInfo = new DirectoryInfo(parentDirPath);
                // Parent becomes null once the root is reached, which ends the walk.
                while (currentDirInfo != null)
                {
                    directoriesToPin.Add(currentDirInfo.FullName);
                    currentDirInfo = currentDirInfo.Parent;
                }
            }

            return new DirectoryPinHandle(directoriesToPin, _kernel32NativeMethods);
        }

        class DirectoryPinHandle : IDisposable
        {
            // https://docs.microsoft.com/en-us/windows/win32/FileIO/file-security-and-access-rights
            private const uint GenericRead = 0x80000000;

            // https://docs.microsoft.com/en-us/windows/win32/api/fileapi/nf-fileapi-createfilea#FILE_SHARE_READ
            private const uint FileShareRead = 0x00000001;

            // https://docs.microsoft.com/en-us/windows/win32/api/fileapi/nf-fileapi-createfilea#FILE_SHARE_WRITE
            private const uint FileShareWrite = 0x00000002;

            private const uint OpenExisting = 3;

            // https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-createfilea#FILE_FLAG_BACKUP_SEMANTICS
            private const uint FileFlagBackupSemantics = 0x02000000;

            // https://docs.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-createfilea#FILE_FLAG_OPEN_REPARSE_POINT
            private const uint FileFlagOpenReparsePoint = 0x00200000;

            private readonly List<SafeFileHandle> _handles = new List<SafeFileHandle>();

            public DirectoryPinHandle(IEnumerable<string> directories,
                IKernel32NativeMethods kernel32NativeMethods)
            {
                foreach (var dir in directories)
                {
                    // Sharing only read access blocks other opens that ask for write or delete
                    // rights. Backup semantics is needed to open a directory handle, and the
                    // reparse-point flag opens a junction or link itself rather than its target.
                    var handle = kernel32NativeMethods.CreateFile(
                        dir,
                        GenericRead,
                        FileShareRead,
                        IntPtr.Zero,
                        OpenExisting,
                        FileFlagBackupSemantics | FileFlagOpenReparsePoint,
                        IntPtr.Zero);

                    if (handle.IsInvalid)
                    {
                        // Captured before Dispose, whose native close calls could replace the last
                        // error.
                        var lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                        // Closes the handles already opened, because a throwing constructor leaves
                        // the caller nothing to dispose.
                        Dispose();
                        throw new IOException(
                            $"Failed to lock directory for TOCTOU mitigation: {dir}. " +
                            $"Win32Error: {lastError}");
                    }

                    _handles.Add(handle);
                }
            }

            public void Dispose()
            {
                foreach (var handle in _handles)
                {
                    handle.Dispose();
                }

                // Clearing the list makes a second Dispose call do nothing.
                _handles.Clear();
            }
        }
    }
}
