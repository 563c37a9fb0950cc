using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Renvivo.Licensing.Client;

/// <summary>
/// Ties a licence to a computer by hashing a few hardware identifiers with
/// the licence id. A machine counts as the same when enough of them match,
/// so replacing one part does not lose the licence.
/// </summary>
public static partial class MachineFingerprint
{
    /// <summary>How many identifiers must match for the machine to count as the same.</summary>
    public const int RequiredMatches = 2;

    /// <summary>Read the hardware identifiers of this computer.</summary>
    public static HardwareSignals Collect() => new(
        Wmi("Win32_BaseBoard", "SerialNumber"),
        Wmi("Win32_DiskDrive", "SerialNumber"),
        FirstPhysicalMac(),
        Wmi("Win32_Processor", "ProcessorId"),
        Environment.MachineName);

    /// <summary>One hash per identifier present, salted with the licence id.</summary>
    public static Dictionary<string, string> Hashes(HardwareSignals s, string licenceId)
    {
        var result = new Dictionary<string, string>();
        foreach (var (kind, value) in s.Present())
            result[kind] = Hash($"{licenceId}|{kind}|{Normalise(value)}");
        return result;
    }

    /// <summary>A short, readable id for the machine - the first 12 hex digits.</summary>
    public static string ShortId(Dictionary<string, string> hashes)
        => Hash(string.Join("", hashes.OrderBy(k => k.Key).Select(k => k.Value)))
            .Substring(0, 12).ToUpperInvariant();

    /// <summary>
    /// Whether two sets of hashes describe the same machine. When fewer
    /// identifiers are comparable than required, fewer matches are needed,
    /// but always at least one.
    /// </summary>
    public static bool IsSameMachine(
        Dictionary<string, string> stored,
        Dictionary<string, string> incoming,
        int requiredMatches = RequiredMatches)
    {
        var matches = stored.Count(kv =>
            incoming.TryGetValue(kv.Key, out var other) &&
            string.Equals(other, kv.Value, StringComparison.OrdinalIgnoreCase));
        var comparable = Math.Min(stored.Count, incoming.Count);
        var needed = Math.Min(requiredMatches, Math.Max(comparable, 1));
        return matches >= needed;
    }

    private static string Normalise(string v)
        => new string(v.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static string Hash(string input)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));

    /// <summary>The MAC of the first wired or wireless adapter that is not virtual.</summary>
    private static string? FirstPhysicalMac()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                            n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .Where(n => !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) &&
                            !n.Description.Contains("VMware", StringComparison.OrdinalIgnoreCase) &&
                            !n.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase))
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(a => !string.IsNullOrWhiteSpace(a));
        }
        catch
        {
            return null;
        }
    }
}
