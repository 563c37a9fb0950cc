/*
 * The watchdog task: its definition, its schtasks arguments, Apply with a fake schtasks and
 * environment, and the stopped-on-purpose marker.
 */
using System.Xml.Linq;
using Renvivo.GarroTo.Desktop;

namespace GarroTo.Desktop.Tests;

/// <summary>
/// Tests the scheduled watchdog task: its XML definition in the Task Scheduler namespace, the
/// schtasks argument lists and task name, and Apply. Apply gets delegates in place of the schtasks
/// process and the environment lookup, so no real task is made. The tests also cover the stopped
/// marker that MarkStopped writes and that both Watchdog.ShouldStart and Program.ShouldOpen read.
/// Each test uses its own TempDir, so no marker or definition file carries over between tests.
/// </summary>
public class WatchdogTests
{
    [Fact]
    public void TaskXml_escapes_the_path_and_the_user_and_runs_in_the_background()
    {
        // The path holds &, < and >, and the user holds a backslash, quotes and an ampersand.
        // Reading them back through XDocument gives the raw text only if TaskXml escaped every one
        // of them.
        var exe = @"C:\Shop & Co <1>\GarroTo.exe";
        var xml = XDocument.Parse(Watchdog.TaskXml(exe, "SHOP\\o'neil \"&\""));
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        Assert.Equal(exe, xml.Descendants(ns + "Command").Single().Value);
        Assert.Equal("SHOP\\o'neil \"&\"", xml.Descendants(ns + "UserId").Single().Value);
        // The task must launch the program with the background flag followed by the watch flag,
        // separated by one space.
        Assert.Equal(Program.BackgroundFlag + " " + Watchdog.Flag, xml.Descendants(ns + "Arguments").Single().Value);
        // PT5M is an ISO 8601 duration of five minutes, the interval set in the definition.
        Assert.Equal("PT5M", xml.Descendants(ns + "Interval").Single().Value);
    }

    [Fact]
    public void CreateArgs_name_one_task_per_install_folder()
    {
        using var a = new TempDir();
        using var b = new TempDir();
        // The folder is passed with a trailing slash, yet the name equals TaskName of the bare
        // path, so a trailing separator must not change the name. /XML takes the definition file,
        // and /F lets a second Create replace an existing task.
        Assert.Equal(["/Create", "/F", "/TN", Watchdog.TaskName(a.Path), "/XML", "t.xml"], Watchdog.CreateArgs(a.Path + "/", "t.xml"));
        Assert.StartsWith("GarroTo-Watch-", Watchdog.TaskName(a.Path));
        // Different folders give different names, so two installs on one machine each keep their
        // own task.
        Assert.NotEqual(Watchdog.TaskName(a.Path), Watchdog.TaskName(b.Path));
    }

    [Fact]
    public void Apply_registers_the_task_from_a_utf16_definition_and_deletes_it_when_off()
    {
        using var app = new TempDir();
        var calls = new List<string[]>();
        string? written = null;
        // Run stands in for schtasks. It records each argument array and returns 0. Index 5 is the
        // path after /XML.
        int Run(string[] args)
        {
            calls.Add(args);
            // The definition is read as UTF-16 inside the call because Apply removes the file
            // afterwards.
            if (args[0] == "/Create") written = File.ReadAllText(args[5], System.Text.Encoding.Unicode);
            return 0;
        }

        // An env that returns null for every name means no environment variable is set.
        Assert.True(Watchdog.Apply(true, app.Path, @"C:\GarroTo\GarroTo.exe", run: Run, env: _ => null));
        Assert.Contains(@"<Command>C:\GarroTo\GarroTo.exe</Command>", written);
        Assert.False(File.Exists(calls[0][5]));                               // the definition file is not left behind

        Assert.True(Watchdog.Apply(false, app.Path, "x", run: a => { calls.Add(a); return 1; }, env: _ => null)); // no task: not a failure
        // calls[1] is the only call made for "off", and it carries exactly the DeleteArgs for this
        // folder.
        Assert.Equal(Watchdog.DeleteArgs(app.Path), calls[1]);

        var log = new List<string>();
        // When schtasks exits with 5, Apply returns false and logs exactly one line quoting that
        // exit code.
        Assert.False(Watchdog.Apply(true, app.Path, "x.exe", log.Add, _ => 5, _ => null));
        Assert.Contains("schtasks said 5", log.Single());
    }

    [Fact]
    public void Apply_makes_no_task_in_a_QA_folder_or_for_a_path_too_long()
    {
        var log = new List<string>();
        var ran = false;
        // With RENVIVO_DATA_DIR set, Apply refuses to register. The next call, with a
        // 264-character exe path, is refused as too long.
        Assert.False(Watchdog.Apply(true, "/app", "x.exe", log.Add, _ => { ran = true; return 0; },
            name => name == "RENVIVO_DATA_DIR" ? "/qa" : null));
        Assert.False(Watchdog.Apply(true, "/app", new string('x', 260) + ".exe", log.Add, _ => { ran = true; return 0; }, _ => null));
        // ran staying false shows that neither refusal reaches schtasks. The log entries come in
        // the order of the two calls.
        Assert.False(ran);
        Assert.Contains("RENVIVO_DATA_DIR", log[0]);
        Assert.Contains("too long", log[1]);
    }

    [Fact]
    public void MarkStopped_sets_and_clears_the_marker_the_watch_reads()
    {
        using var dir = new TempDir();
        var config = dir.Sub("config");
        Assert.False(Watchdog.IsStopped(config));
        Watchdog.MarkStopped(config, stopped: true);
        Assert.True(Watchdog.IsStopped(config));
        // A set marker blocks a start even with no other instance and keepRunning true. Clearing
        // it lets the same call return true again.
        Assert.False(Watchdog.ShouldStart(anotherRunning: false, Watchdog.IsStopped(config), keepRunning: true));
        Watchdog.MarkStopped(config, stopped: false);
        Assert.True(Watchdog.ShouldStart(anotherRunning: false, Watchdog.IsStopped(config), keepRunning: true));
    }

    [Fact]
    public void Program_opens_on_the_watch_only_when_not_running_and_not_stopped_and_holds_while_an_update_installs()
    {
        using var config = new TempDir();
        var now = DateTimeOffset.UtcNow;
        // This is the same argument pair the scheduled task passes.
        string[] watch = [Program.BackgroundFlag, Watchdog.Flag];
        Assert.True(Program.ShouldOpen(watch, anotherRunning: false, config.Path, now, installerRunning: false));
        Assert.False(Program.ShouldOpen(watch, anotherRunning: true, config.Path, now, installerRunning: false));
        // Without the watch flag, another running instance does not stop ShouldOpen here. Only a
        // watch launch yields to a running copy.
        Assert.True(Program.ShouldOpen([], anotherRunning: true, config.Path, now, installerRunning: false));
        Watchdog.MarkStopped(config.Path, stopped: true);
        Assert.False(Program.ShouldOpen(watch, anotherRunning: false, config.Path, now, installerRunning: false));

        // Writes a rollback record applied one minute ago. The round-trip "O" format keeps the
        // offset so the time parses back exactly.
        File.WriteAllText(config.Sub("update-rollback.json"), $"{{\"appliedAt\":\"{now.AddMinutes(-1):O}\"}}");
        // With that recent record and an installer running, a plain launch is held back.
        Assert.False(Program.ShouldOpen([], anotherRunning: false, config.Path, now, installerRunning: true));
        // The after-update flag still opens while the installer runs. With no installer running, a
        // plain launch opens as usual.
        Assert.True(Program.ShouldOpen([UpdateGate.AfterUpdateFlag], anotherRunning: false, config.Path, now, installerRunning: true));
        Assert.True(Program.ShouldOpen([], anotherRunning: false, config.Path, now, installerRunning: false));
    }
}
