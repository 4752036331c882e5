using System.Security.Principal;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    public static class PpmUtils
    {
        /// <summary>
        /// True only when the current token holds the Administrator role; under UAC, a non-elevated
        /// admin returns false. Off Windows, true for a privileged (root) process.
        /// </summary>
        public static bool IsAdmin()
        {
            if (!System.OperatingSystem.IsWindows())
            {
                return System.Environment.IsPrivilegedProcess;
            }
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity)
                .IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
