/*
 * Adds an inbound allow rule for a package's executable through the Windows Firewall COM API. The
 * public method resolves the file identifier to a path, requires the file to exist, names the rule
 * after the package, and turns access-denied failures into ElevationRequiredException. The private
 * overload creates the policy and rule COM objects from their ProgIDs, fills in the rule, adds it
 * to the policy and releases both objects in a finally block.
 */
using System;
using Google.Hpe.Utils;
using Google.Play.Games.PackageManager.Exe.Api;
using Google.Play.Games.PackageManager.Exe.Impl.Shared;
using Google.Play.Pcnative.Packaging.Format.Protos;
using System.IO;
using System.IO.Abstractions;
using NetFwTypeLib;

namespace Google.Play.Games.PackageManager.Exe.Impl.FinalizeInstallation
{
public class FirewallRulesManager
{
    private readonly IFileSystem _fileSystem;

    public FirewallRulesManager(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public void AddFirewallRule(
        RegisterFirewallException firewallRule, string libraryRoot, string packageName)
    {
        string executablePath = PathHelpers.GetFullPath(
            firewallRule.FileIdentifier,
            libraryRoot,
            packageName);

        if (!_fileSystem.File.Exists(executablePath))
        {
            throw new FileNotFoundException("Can't create firewall rule for non-existent file: " + executablePath);
        }

        // Every rule added for a package gets the package name as its name.
        string ruleName = packageName;

        try
        {
            AddFirewallRule(ruleName, executablePath);
        }
        catch (UnauthorizedAccessException)
        {
            throw new ElevationRequiredException(
                "adding firewall rules require admin privileges");
        }
    }

    private void AddFirewallRule(string ruleName, string executablePath)
    {
        // Start as null so the finally block releases only the objects actually created; if
        // creating the rule fails, the policy is still released.
        INetFwPolicy2 firewallPolicy = null;
        INetFwRule firewallRule = null;
        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(
                policyType);

            var ruleType = Type.GetTypeFromProgID("HNetCfg.FwRule");
            firewallRule = (INetFwRule)Activator.CreateInstance(ruleType);

            firewallRule.Name = ruleName;
            firewallRule.ApplicationName = executablePath;
            // TCP only, inbound, enabled and allowing traffic for the named executable.
            firewallRule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
            firewallRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
            firewallRule.Enabled = true;
            firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
            // 0x7fffffff (NET_FW_PROFILE2_ALL) applies the rule to all firewall profiles.
            firewallRule.Profiles = 0x7fffffff;

            // Adding the rule to the policy's collection is the step that registers it with the
            // firewall.
            firewallPolicy.Rules.Add(firewallRule);
        }
        finally
        {
            // FinalReleaseComObject drops the COM references right away instead of waiting for
            // garbage collection.
            if (firewallRule != null)
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(firewallRule);
            }
            if (firewallPolicy != null)
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(firewallPolicy);
            }
        }
    }
}
}
