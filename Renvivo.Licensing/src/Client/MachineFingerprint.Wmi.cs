/*
 * The WMI half of MachineFingerprint: one property of the first instance of a WMI class.
 */
using System.Management;

namespace Renvivo.Licensing.Client;

public static partial class MachineFingerprint
{
    /// <summary>One WMI property, or null where WMI is not there (as off Windows) or the value is blank.</summary>
    private static string? Wmi(string cls, string prop)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}");
            foreach (var item in searcher.Get())
            {
                var value = item[prop]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(value)) return value;
            }
        }
        catch { }
        return null;
    }
}
