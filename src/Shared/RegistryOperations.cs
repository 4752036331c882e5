/*
 * Makes registry changes for the install flow through an IRegistry abstraction. It applies or
 * deletes values described by UpdateRegistry protos under any of the six supported hives. It
 * records applied operation IDs as DWORD flags under a per-package key in HKCU, so an operation
 * can be skipped when it is replayed. It also creates and removes the current user's Add/Remove
 * Programs entry for a package. IsOperationAlreadyApplied reads the flag that
 * MarkOperationAsApplied writes, and RemoveAppliedOperations clears all flags for a package at
 * once.
 */
using System;
using System.IO.Abstractions;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Pcnative.Packaging.Format.Protos;
using Microsoft.Win32;

namespace Google.Play.Games.PackageManager.Exe.Impl.Shared
{
    public class RegistryOperations
    {
        /// <summary>
        /// Parent key of the per-package applied-operation keys. It is used relative to
        /// CurrentUser.
        /// </summary>
        public const string RootRegKey = @"Software\Google\Play Games\Install";

        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IRegistry _registry;

        public RegistryOperations(IRegistry registry)
        {
            _registry = registry;
        }


        /// <summary>
        /// Adds or updates a registry key from a UpdateRegistry proto.
        /// </summary>
        public void DoUpdateRegistry(UpdateRegistry update)
        {
            // CreateSubKey opens the key if it exists or creates it. A null result is turned into
            // an exception that names both parts of the key.
            IRegistryKey key = GetBaseKey(update.BaseKey).CreateSubKey(update.SubKey) ??
                               throw new Exception(string.Format("Failed to create registry key {0}\\{1}",
                                                                 update.BaseKey,
                                                                 update.SubKey));

            // Disposes the key on every exit path, including the early return and the throw below.
            using (key)
            {
                switch (update.ValueCase)
                {
                    // The DWord kind is set explicitly so that the stored type does not depend on
                    // inference from the CLR type.
                    case UpdateRegistry.ValueOneofCase.DwordValue:
                        key.SetValue(update.ValueName, update.DwordValue, RegistryValueKind.DWord);
                        _log.Debug($"{update.BaseKey}\\{update.SubKey}\\{update.ValueName} = {update.DwordValue}");
                        break;
                    case UpdateRegistry.ValueOneofCase.StringValue:
                        key.SetValue(update.ValueName, update.StringValue, RegistryValueKind.String);
                        _log.Debug($"{update.BaseKey}\\{update.SubKey}\\{update.ValueName} = {update.StringValue}");
                        break;
                    // When the oneof is unset, the subkey has still been created above, but no
                    // value is written.
                    case UpdateRegistry.ValueOneofCase.None:
                        return;
                    default:
                        // Reached only for a oneof case added to the proto that this switch does
                        // not handle.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Deletes a registry key from a UpdateRegistry proto.
        /// </summary>
        public void DoDeleteRegistry(UpdateRegistry registry)
        {
            // Removes only the named subkey under the chosen hive. RemoveAppliedOperations uses
            // DeleteSubKeyTree instead.
            GetBaseKey(registry.BaseKey).DeleteSubKey(registry.SubKey);
        }

        /// <summary>
        /// Gets the registry key for tracking applied operations.
        /// </summary>
        public IRegistryKey GetAppliedOperationsRegKey(string packageName)
        {
            string regKey = $"{RootRegKey}\\{packageName}";
            // Creates the key if it is missing, so the first query for a new package gets an empty
            // writable key rather than null.
            return _registry.CurrentUser.CreateSubKey(regKey);
        }

        /// <summary>
        /// Checks if an operation has already been applied.
        /// </summary>
        public static bool IsOperationAlreadyApplied(IRegistryKey appliedOperations, string operationId)
        {
            // A null or empty ID never counts as applied, so such operations run every time.
            // MarkOperationAsApplied likewise records nothing for them.
            if (string.IsNullOrEmpty(operationId))
            {
                return false;
            }

            object valueObj = appliedOperations.GetValue(operationId);
            // Only an int value (a DWORD read back) that is nonzero counts as applied. A missing
            // value, a string, or 0 returns false.
            if (valueObj is int valueInt)
            {
                return valueInt != 0;
            }

            return false;
        }

        /// <summary>
        /// Marks an operation as applied in the registry.
        /// </summary>
        public static void MarkOperationAsApplied(IRegistryKey appliedOperations, string operationId)
        {
            if (string.IsNullOrEmpty(operationId))
            {
                return;
            }

            // Writes int 1, the value IsOperationAlreadyApplied checks for.
            appliedOperations.SetValue(operationId, 1);
        }

        /// <summary>
        /// Gets the base key from the proto enum value.
        /// </summary>
        private IRegistryKey GetBaseKey(UpdateRegistry.Types.BaseKey baseKey)
        {
            // Maps the proto enum onto the matching hive. Any other enum value throws.
            switch (baseKey)
            {
                case UpdateRegistry.Types.BaseKey.ClassesRoot:
                    return _registry.ClassesRoot;
                case UpdateRegistry.Types.BaseKey.CurrentConfig:
                    return _registry.CurrentConfig;
                case UpdateRegistry.Types.BaseKey.CurrentUser:
                    return _registry.CurrentUser;
                case UpdateRegistry.Types.BaseKey.LocalMachine:
                    return _registry.LocalMachine;
                case UpdateRegistry.Types.BaseKey.PerformanceData:
                    return _registry.PerformanceData;
                case UpdateRegistry.Types.BaseKey.Users:
                    return _registry.Users;
                default:
                    throw new ArgumentOutOfRangeException(nameof(baseKey), baseKey, null);
            }
        }

        /// <summary>
        /// Cleans up registry entries.
        /// This deletes the applied operations registry key for the given package.
        /// </summary>
        public void RemoveAppliedOperations(string packageName)
        {
            string regKey = $"{RootRegKey}\\{packageName}";
            // Deletes the package key and everything under it, so every operation is treated as
            // not yet applied afterwards.
            _registry.CurrentUser.DeleteSubKeyTree(regKey);
        }

        /// <summary>
        /// Returns false and writes nothing when either name is blank or the service executable is
        /// missing. Otherwise it always returns true.
        /// </summary>
        public bool CreateAddRemoveProgramEntry(IFileSystem fileSystem,
                                                string packageName,
                                                string displayName,
                                                string iconPath,
                                                string bssPath,
                                                string versionName,
                                                string installLocation,
                                                long estimatedSize)
        {
            _log.Info($"Adding Add/Remove Program Entry for {packageName} - {displayName}");
            if (string.IsNullOrWhiteSpace(packageName) || string.IsNullOrWhiteSpace(displayName))
            {
                _log.Warn("Adding Add/Remove Program Entry failed - invalid parameters");
                return false;
            }

            if (!fileSystem.File.Exists(bssPath))
            {
                _log.Warn($"Adding Add/Remove Program entry failed: Service.exe not found at: {bssPath}");
                return false;
            }

            using IRegistryKey key = _registry.CurrentUser.CreateSubKey(
                $"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{packageName}");

            key.SetValue("DisplayName", displayName);
            // The executable path is quoted so that spaces in it survive, and the package name is
            // URI-escaped; for example, "a b" becomes "a%20b".
            key.SetValue("UninstallString", $"\"{bssPath}\" googleplaygames://uninstall?id={Uri.EscapeDataString(packageName)}");
            
            if (!string.IsNullOrEmpty(iconPath))
            {
                key.SetValue("DisplayIcon", iconPath);
            }
            
            // Written even when null or empty, unlike DisplayIcon.
            key.SetValue("DisplayVersion", versionName);
            key.SetValue("InstallLocation", installLocation);
            
            // Converts bytes to kilobytes with integer division; for example, 5,000,000 bytes is
            // stored as 4882. Zero or negative sizes leave the value unset.
            if (estimatedSize > 0)
            {
                // Size is in KB for this registry key
                key.SetValue("EstimatedSize", (int)(estimatedSize / 1024));
            }
            
            // Records the local date in yyyyMMdd form.
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            // NoModify and NoRepair set to 1 hide the Modify and Repair options for this entry in
            // Windows' program list.
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);

            return true;
        }

        public void DeleteAddRemoveProgramEntry(string packageName)
        {
            _log.Info($"Deleting Add/Remove Program Entry for {packageName}.");
            // Any failure, including a missing key, is logged and swallowed, so uninstall cleanup
            // continues.
            try
            {
                _registry.CurrentUser.DeleteSubKeyTree(
                    $"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{packageName}");
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to delete Add/Remove Program Entry: {ex.Message}");
            }
        }
    }
}
