/*
 * The program's start. Watchdog's task starts it with BackgroundFlag (then Watchdog.Flag), so it
 * opens in the tray without a window; the uninstaller starts it with Watchdog.CleanupFlag to take
 * the task away; the update installer starts it with UpdateGate.AfterUpdateFlag once it is done.
 */
using System.Windows;

namespace Renvivo.GarroTo.Desktop;

public static partial class Program
{
    /// <summary>Start in the tray, without a window.</summary>
    public const string BackgroundFlag = "--background";

    [STAThread]
    public static void Main(string[] args)
    {
        string appRoot = AppContext.BaseDirectory, exePath = Environment.ProcessPath ?? "";
        if (args.Contains(Watchdog.CleanupFlag))
        {
            Watchdog.Apply(false, appRoot, exePath);
            return;
        }
        using var instance = new Mutex(true, "GarroTo-" + AppPaths.InstallTag(appRoot), out bool first);
        if (!ShouldOpen(args, !first, AppPaths.ConfigDir, DateTimeOffset.Now, UpdateGate.InstallerRunning()))
            return;
        new Application().Run(new MainWindow(args.Contains(BackgroundFlag)));
    }

    /// <summary>
    /// Whether this start opens the program. The watchdog's start opens only when
    /// Watchdog.ShouldStart says so (the task exists only while its switch is on), and no start
    /// opens while a freshly applied update's installer is still at work (UpdateGate), unless
    /// the installer itself started it.
    /// </summary>
    public static bool ShouldOpen(string[] args, bool anotherRunning, string configDir,
        DateTimeOffset now, bool installerRunning)
    {
        if (args.Contains(Watchdog.Flag)
            && !Watchdog.ShouldStart(anotherRunning, Watchdog.IsStopped(configDir), keepRunning: true))
            return false;
        if (UpdateGate.Blocks(UpdateGate.AppliedAt(configDir), now, installerRunning,
                args.Contains(UpdateGate.AfterUpdateFlag)))
        {
            UpdateGate.ShowNotice("GarroTo is being updated. It opens by itself when the update is done.");
            return false;
        }
        return true;
    }
}
