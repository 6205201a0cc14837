/*
 * Wraps the Windows Firewall COM API to switch the firewall for the private, public and domain
 * profiles together and to manage outbound per-application allow and block rules by name. Each
 * operation creates its own NetFwPolicy2 object. EnsureAdmin and RequireAdmin relaunch the program
 * through the runas verb and end the current process when it is not running as administrator.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using NetFwTypeLib;

public static class FirewallHelper
{
    /// <summary>
    /// When not elevated, this starts a new copy of the executable with the runas verb and exits at
    /// once with code 0, so nothing after the call runs in the unelevated process.
    /// </summary>
    public static void EnsureAdmin()
    {
        if (!IsRunAsAdmin())
        {
            Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName)
            {
                Verb = "runas",
                UseShellExecute = true
            });
            Environment.Exit(0);
        }
    }

    private static bool IsRunAsAdmin()
    {
        var id = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(id);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static INetFwPolicy2 GetPolicy()
    {
        return new NetFwPolicy2();
    }

    public static bool IsFirewallEnabled()
    {
        var policy = GetPolicy();
        // Enabled only while all three profiles that SetFirewall writes are on.
        return policy.get_FirewallEnabled(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE)
            && policy.get_FirewallEnabled(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC)
            && policy.get_FirewallEnabled(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN);
    }

    /// <summary>
    /// The profiles are written one after another. If a later write throws, the earlier profiles
    /// keep their new state.
    /// </summary>
    public static void SetFirewall(bool enabled)
    {
        var policy = GetPolicy();
        policy.set_FirewallEnabled(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE, enabled);
        policy.set_FirewallEnabled(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC, enabled);
        policy.set_FirewallEnabled(NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN, enabled);
    }

    /// <summary>
    /// Removing any rule with the same name first keeps at most one rule per name. The rule covers
    /// outbound traffic of exePath only.
    /// </summary>
    public static void AllowApp(string ruleName, string exePath)
    {
        var policy = GetPolicy();
        RemoveRule(ruleName);

        INetFwRule rule = new NetFwRule();
        rule.Name = ruleName;
        rule.Description = "Allowed app by application";
        rule.ApplicationName = exePath;
        rule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
        rule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
        rule.Enabled = true;

        policy.Rules.Add(rule);
    }

    /// <summary>
    /// Same steps as AllowApp, but with the block action. A name previously used for an allow rule
    /// is replaced by a block rule.
    /// </summary>
    public static void BlockApp(string ruleName, string exePath)
    {
        var policy = GetPolicy();
        RemoveRule(ruleName);

        INetFwRule rule = new NetFwRule();
        rule.Name = ruleName;
        rule.Description = "Blocked app by application";
        rule.ApplicationName = exePath;
        rule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
        rule.Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
        rule.Enabled = true;

        policy.Rules.Add(rule);
    }

    public static void RemoveRule(string ruleName)
    {
        var policy = GetPolicy();
        try
        {
            // Removal is by name; the exception for a name with no rule is swallowed.
            policy.Rules.Remove(ruleName);
        }
        catch { /* rule may not exist */ }
    }

    public static bool RuleExists(string ruleName)
    {
        var policy = GetPolicy();
        foreach (var r in policy.Rules)
        {
            // Names are matched case-insensitively.
            if (((INetFwRule)r).Name.Equals(ruleName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Behaves exactly like EnsureAdmin.
    /// </summary>
    public static void RequireAdmin()
    {
        if (!IsRunAsAdmin())
        {
            Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName)
            {
                Verb = "runas",
                UseShellExecute = true
            });
            Environment.Exit(0);
        }
    }
}
