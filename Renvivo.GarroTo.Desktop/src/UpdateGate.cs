using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Renvivo.GarroTo.Desktop;

/// <summary>
/// 1.50.21 — pure decision for whether a just-spawned instance should realize
/// it is a freshly-applied update and hold off opening a session (offline
/// scenario). No DB/window dependency.
/// </summary>
public static class UpdateGate
{
    /// <summary>No genuine offline update completes in under this long, so a
    /// holding instance that sees the installer gone after it is a manual
    /// installer run, not an update — exit instead of operating stale.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(3);
    public const string AfterUpdateFlag = "--after-update";

    /// <summary>Hold when offline-installed and the installer process is still
    /// running and the marker is fresh. A marker up to 30s in the future is
    /// tolerated (VM clock skew); the installer check already bounds a healthy
    /// update's own window (the installer exits once it swapped us in).</summary>
    public static bool Blocks(DateTimeOffset? appliedAt, DateTimeOffset now,
                              bool installerRunning, bool afterUpdate)
    {
        if (afterUpdate || !installerRunning || appliedAt is null) return false;
        var age = now - appliedAt.Value;
        return age >= TimeSpan.FromSeconds(-30) && age <= Window;
    }

    /// <summary>1.50.22: appliedAt from update-rollback.json. Null if missing/unreadable.</summary>
    public static DateTimeOffset? AppliedAt(string configDir)
    {
        try
        {
            var p = Path.Combine(configDir, "update-rollback.json");
            if (!File.Exists(p)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(p));
            if (!doc.RootElement.TryGetProperty("appliedAt", out var el)
                || el.ValueKind != JsonValueKind.String) return null;
            return DateTimeOffset.TryParse(el.GetString(), out var dt) ? dt : null;
        }
        catch { return null; }
    }

    /// <summary>True if any process is the update installer (GarroTo-Setup.exe).</summary>
    public static bool InstallerRunning()
    {
        try
        {
            return Process.GetProcesses().Any(p =>
            {
                try { return p.ProcessName.StartsWith("GarroTo-Setup", StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
                finally { p.Dispose(); }
            });
        }
        catch { return false; }
    }

    /// <summary>Fire-and-forget, hidden desktop notification (WSH popup, auto 10s).</summary>
    public static void ShowNotice(string text)
    {
        try
        {
            // The text is handed over through an environment variable so that no
            // character in it can break out of the inline PowerShell command.
            var safe = (text ?? "")
                .Replace("\r", " ").Replace("\n", " ");
            var cmd = "(New-Object -ComObject WScript.Shell).Popup($env:GARROTO_NOTICE"
                      + ", 10, 'GarroTo', 64) | Out-Null";
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -WindowStyle Hidden -Command \""
                + cmd + "\"")
            { UseShellExecute = false, CreateNoWindow = true };
            psi.Environment["GARROTO_NOTICE"] = safe;
            Process.Start(psi);
        }
        catch { /* a notice must never block the offline hold/exit */ }
    }
}
