using System.Security.Principal;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    public static class PpmUtils
    {
        /// <summary>
        /// True only when the current token holds the Administrator role; under UAC, a non-elevated
        /// admin returns false.
        /// </summary>
        public static bool IsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
