using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Renvivo.GarroTo.Desktop;

/// <summary>
/// Tells us, without asking the user to type anything, whether the Windows firewall
/// will let another device reach this server's port.
///
/// The read consults the live policy (HNetCfg.FwPolicy2 over COM, no admin needed). It matches
/// enabled inbound TCP rules on the active, enforcing profiles, either by executable (on its ports) or, for
/// rules with an empty <c>ApplicationName</c>, by local port. Any matching BLOCK rule wins;
/// otherwise any matching ALLOW rule means the port is open; otherwise nothing covers it.
///
/// When the policy cannot be read at all, callers get <see cref="FwVerdict.Unknown"/>.
///
/// Pure decision logic (<see cref="Decide"/>, <see cref="SameExe"/>, <see cref="PortIn"/>)
/// is unit-testable with hand-built rules, no firewall needed.
/// </summary>
public static class FirewallCheck
{
    // NET_FW_RULE_PROTOCOL values (netfw.h).
    public const int ProtoTcp = 6;
    public const int ProtoAny = 256;

    // Name of the rule added by AskToAllow.
    public const string RuleName = "Norvirex Server";

    /// <summary>
    /// Decide whether <paramref name="rules"/> let <paramref name="exePath"/> accept inbound
    /// TCP <paramref name="port"/> on any of <paramref name="onProfiles"/> (bitmask of
    /// <c>NET_FW_PROFILE2_*</c>).
    ///
    /// <para>
    /// <list type="bullet">
    ///   <item>No profiles given → <see cref="FwVerdict.Allowed"/>;</item>
    ///   <item>Any enabled BLOCK rule matching the exe or the port → <see cref="FwVerdict.Blocked"/>
    ///         (a block wins over an allow, as the firewall does);</item>
    ///   <item>Else an enabled ALLOW rule matching the exe or the port → <see cref="FwVerdict.Allowed"/>;</item>
    ///   <item>Else <see cref="FwVerdict.NoRule"/>.</item>
    /// </list>
    /// Matching is by exe (same file, on any port or one its ports cover) OR, for rules with an empty
    /// <c>ApplicationName</c>, by port.</para>
    /// </summary>
    public static FwVerdict Decide(int onProfiles, IEnumerable<FwRule> rules, string exePath, int port)
    {
        if (onProfiles == 0)
            return FwVerdict.Allowed; // no enforcing profile: nothing filters the port
        var candidates = rules.Where(r =>
            r.Enabled &&
            r.Inbound &&
            (r.Profiles & onProfiles) != 0 &&
            (r.Protocol == ProtoTcp || r.Protocol == ProtoAny) &&
            (SameExe(r.Application, exePath) && (string.IsNullOrWhiteSpace(r.LocalPorts) || PortIn(r.LocalPorts, port))
             || (string.IsNullOrWhiteSpace(r.Application) && PortIn(r.LocalPorts, port))))
            .ToList();
        // Any BLOCK wins.
        if (candidates.Any(r => !r.Allow))
            return FwVerdict.Blocked;
        // Otherwise any ALLOW → Allowed, else NoRule.
        return candidates.Any(r => r.Allow) ? FwVerdict.Allowed : FwVerdict.NoRule;
    }

    /// <summary>
    /// Same executable, tolerating whitespace, quoting and environment-variable spellings a
    /// rule may carry (<c>%ProgramFiles%</c>, quoted or not); case-insensitive.
    /// <para>Both sides are <see cref="Path.GetFullPath(string)"/>-resolved before comparing.</para></summary>
    public static bool SameExe(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            var left = Path.GetFullPath(Environment.ExpandEnvironmentVariables(a.Trim().Trim('"')));
            var right = Path.GetFullPath(b);
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The Windows Firewall's <c>LocalPorts</c> vocabulary: "*", a comma-separated mix of
    /// single ports and <c>a-b</c> ranges, whitespace-tolerant. Anything unparsable simply
    /// won't match.
    /// </summary>
    public static bool PortIn(string ports, int port)
    {
        if (string.IsNullOrWhiteSpace(ports)) return false;
        foreach (var raw in ports.Split(','))
        {
            var p = raw.Trim();
            if (p == "*") return true;
            var dash = p.IndexOf('-');
            if (dash > 0 && int.TryParse(p[..dash], out var lo) && int.TryParse(p[(dash + 1)..], out var hi))
            {
                if (port >= lo && port <= hi) return true;
            }
            else if (int.TryParse(p, out var single) && single == port)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Read the live firewall state for <paramref name="exePath"/> inbound TCP
    /// <paramref name="port"/> and decide with <see cref="Decide"/>. Returns
    /// <see cref="FwVerdict.Unknown"/> when the policy can't be read.
    ///
    /// Late-bound COM (<c>HNetCfg.FwPolicy2</c>): reading needs no admin; the dynamic
    /// bindings compile to plain late-bound calls, so no interop assembly is referenced.
    /// </summary>
    public static FwVerdict Read(string exePath, int port)
    {
        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (type is null) return FwVerdict.Unknown;
            dynamic policy = Activator.CreateInstance(type)!;
            var profiles = (int)policy.CurrentProfileTypes;

            // Of the current profiles (bit flags: 1 Domain, 2 Private, 4 Public) consider only
            // those whose firewall is enabled.
            int on = 0;
            foreach (var id in new[] { 1, 2, 4 })
            {
                if ((profiles & id) != 0 && (bool)policy.FirewallEnabled[id])
                    on |= id;
            }

            var candidates = new List<FwRule>();
            foreach (dynamic rule in policy.Rules)
            {
                try
                {
                    candidates.Add(new FwRule(
                        Application: (string)rule.ApplicationName ?? "",
                        Inbound: (int)rule.Direction == 1,
                        Enabled: (bool)rule.Enabled,
                        Allow: (int)rule.Action == 1,
                        Profiles: (int)rule.Profiles,
                        Protocol: (int)rule.Protocol,
                        LocalPorts: (string)rule.LocalPorts ?? ""));
                }
                catch
                {
                    // Skip unreadable entries.
                }
            }
            return Decide(on, candidates, exePath, port);
        }
        catch
        {
            return FwVerdict.Unknown;
        }
    }

    /// <summary>
    /// The <c>netsh</c> arguments that add an inbound allow rule for this exe on the
    /// private and domain profiles, plus public when it is among the current profiles.
    /// No port: the rule admits this exe on any port.
    /// </summary>
    public static string NetshArguments(string exePath, int currentProfiles)
    {
        var profile = (currentProfiles & 4) != 0 ? "private,domain,public" : "private,domain";
        return $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{exePath}\" protocol=TCP profile={profile} enable=yes";
    }

    /// <summary>Current profile bits for <see cref="NetshArguments"/> (0 if unknown).</summary>
    public static int CurrentProfiles()
    {
        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (type is null) return 0;
            dynamic policy = Activator.CreateInstance(type)!;
            return (int)policy.CurrentProfileTypes;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Elevated <c>netsh advfirewall firewall add rule</c> via <c>runas</c>. True when netsh
    /// exits with 0 within 20 seconds; false on a cancelled prompt, a timeout or any failure.
    /// </summary>
    public static bool AskToAllow(string exePath)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", NetshArguments(exePath, CurrentProfiles()))
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(psi);
            if (process is null) return false;
            process.WaitForExit(20000);
            return process.HasExited && process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
