using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;

namespace Renvivo.GarroTo.Desktop;

/// <summary>
/// A 5-minute task in Task Scheduler that puts Norvirex Server back in the tray if it has
/// stopped by itself.
///
/// The task runs in the user's own session. It is registered under a name tied to this
/// install's path, so different installs do not share one task.
/// </summary>
public static class Watchdog
{
    /// The argument the task passes when it runs.
    public const string Flag = "--watch";

    public const string CleanupFlag = "--cleanup";

    public const string StoppedFile = "server-stopped.json";

    public const int EveryMinutes = 5;

    /// The name passed to schtasks.
    public static string TaskName(string appRoot) => "GarroTo-Watch-" + AppPaths.InstallTag(appRoot);

    /// The command the task runs.
    ///
    /// Null when the command would be longer than Task Scheduler accepts (261 characters):
    /// <see cref="Apply"/> refuses then and says so.
    public static string? TaskCommand(string exePath)
    {
        string command = "\"" + exePath + "\" " + Program.BackgroundFlag + " " + Flag;
        return command.Length <= 261 ? command : null;
    }

    /// The schtasks /Create the task is registered with, over a task definition file.
    public static string[] CreateArgs(string appRoot, string xmlPath) =>
        ["/Create", "/F", "/TN", TaskName(appRoot), "/XML", xmlPath];

    /// The whole task definition, with the program's path and the user escaped for XML.
    public static string TaskXml(string exePath, string user)
    {
        static string X(string v) => SecurityElement.Escape(v) ?? "";
        return
            "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
            "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
            "  <RegistrationInfo><Description>Norvirex Server watchdog: starts GarroTo in the tray " +
                "if it has stopped by itself. Removed with GarroTo.</Description></RegistrationInfo>\r\n" +
            "  <Triggers>\r\n" +
            "    <TimeTrigger>\r\n" +
            $"      <Repetition><Interval>PT{EveryMinutes}M</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition>\r\n" +
            "      <StartBoundary>2026-01-01T00:00:00</StartBoundary>\r\n" +
            "      <Enabled>true</Enabled>\r\n" +
            "    </TimeTrigger>\r\n" +
            "  </Triggers>\r\n" +
            $"  <Principals><Principal id=\"Author\"><UserId>{X(user)}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>\r\n" +
            "  <Settings>\r\n" +
            "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n" +
            "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n" +
            "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
            "    <AllowHardTerminate>false</AllowHardTerminate>\r\n" +
            "    <StartWhenAvailable>true</StartWhenAvailable>\r\n" +
            "    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\r\n" +
            "    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>\r\n" +
            "    <AllowStartOnDemand>true</AllowStartOnDemand>\r\n" +
            "    <Enabled>true</Enabled>\r\n" +
            "    <Hidden>false</Hidden>\r\n" +
            "    <RunOnlyIfIdle>false</RunOnlyIfIdle>\r\n" +
            "    <WakeToRun>false</WakeToRun>\r\n" +
            "    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\r\n" +
            "    <Priority>7</Priority>\r\n" +
            "  </Settings>\r\n" +
            "  <Actions Context=\"Author\">\r\n" +
            $"    <Exec><Command>{X(exePath)}</Command><Arguments>{Program.BackgroundFlag} {Flag}</Arguments></Exec>\r\n" +
            "  </Actions>\r\n" +
            "</Task>";
    }

    public static string[] DeleteArgs(string appRoot) => ["/Delete", "/F", "/TN", TaskName(appRoot)];

    /// The decision the watch makes on each run: start only when no other instance is
    /// running, the owner did not stop the server, and the switch is on.
    public static bool ShouldStart(bool anotherRunning, bool stoppedByOwner, bool keepRunning) =>
        !anotherRunning && !stoppedByOwner && keepRunning;

    public static bool IsStopped(string configDir)
    {
        try { return File.Exists(Path.Combine(configDir, StoppedFile)); }
        catch (Exception) { return false; }
    }

    /// Writes or removes the marker that says the server was stopped on purpose.
    public static void MarkStopped(string configDir, bool stopped)
    {
        try
        {
            string file = Path.Combine(configDir, StoppedFile);
            if (stopped)
            {
                Directory.CreateDirectory(configDir);
                string tmp = file + ".tmp";
                File.WriteAllText(tmp, "{\"stoppedUtc\":\"" + DateTime.UtcNow.ToString("O") + "\"}");
                File.Move(tmp, file, overwrite: true);
            }
            else if (File.Exists(file)) File.Delete(file);
        }
        catch (Exception) { }
    }

    /// "Remember Norvirex Server", from the tray's menu: the task is registered when it is put on,
    /// and deleted when it is put off. Running schtasks and reading the environment can be
    /// replaced through <paramref name="run"/> and <paramref name="env"/>.
    ///
    /// With RENVIVO_DATA_DIR set the watchdog is not made even when the switch is on.
    public static bool Apply(bool on, string appRoot, string exePath, Action<string>? log = null,
        Func<string[], int>? run = null, Func<string, string?>? env = null)
    {
        if (env == null) env = Environment.GetEnvironmentVariable;
        if (run == null) run = Schtasks;
        try
        {
            if (on)
            {
                if (!string.IsNullOrEmpty(env("RENVIVO_DATA_DIR")))
                {
                    log?.Invoke("watchdog not made: this is a QA folder (RENVIVO_DATA_DIR)");
                    return false;
                }
                if (TaskCommand(exePath) is null)
                {
                    log?.Invoke("watchdog not made: the program's path is too long for Task Scheduler");
                    return false;
                }
                string xmlPath = Path.Combine(Path.GetTempPath(), "garroto-watch-" + Guid.NewGuid().ToString("N") + ".xml");
                try
                {
                    // UTF-16 LE with its byte order mark, which is what the XML declares.
                    File.WriteAllText(xmlPath, TaskXml(exePath, Environment.UserDomainName + "\\" + Environment.UserName),
                        new UnicodeEncoding(bigEndian: false, byteOrderMark: true));
                    int code = run(CreateArgs(appRoot, xmlPath));
                    if (code != 0) log?.Invoke($"watchdog not made: schtasks said {code}");
                    return code == 0;
                }
                finally { try { File.Delete(xmlPath); } catch { } }
            }
            else
            {
                // A missing task is not a failure.
                run(DeleteArgs(appRoot));
                return true;
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("watchdog: " + ex.Message);
            return false;
        }
    }

    static int Schtasks(string[] args)
    {
        var psi = new ProcessStartInfo("schtasks.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd();
        p.StandardError.ReadToEnd();
        if (!p.WaitForExit(15_000)) { try { p.Kill(); } catch { } return -1; }
        return p.ExitCode;
    }
}
