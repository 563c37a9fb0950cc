/*
 * Shared pieces for the licence-side tests: two fresh temp folders (the two places a record is kept),
 * a clock the test moves, machine codes made from named parts, and the licence-server stand-in's URL
 * that test.sh sets. The program's own data folder is pointed at a temp folder for the whole run.
 */
using System.Runtime.CompilerServices;
using Renvivo.GarroTo.Desktop;
using Renvivo.Licensing.Domain;

sealed class LicenceKit
{
    [ModuleInitializer]
    internal static void KeepDataOutOfHome()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RENVIVO_DATA_DIR")))
            Environment.SetEnvironmentVariable("RENVIVO_DATA_DIR", TempDir());
    }

    public readonly string A = TempDir(), B = TempDir();
    public DateOnly Day = new(2026, 3, 1);
    public DateOnly Now() => Day;

    public TrialService Trial() => new(A, B, Now);
    public RegistrationService Registration() => new(A, B, Now);

    public static string TempDir()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rvdesk-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string Code(string mb, string disk, string mac, string cpu)
        => MachineCode.Build(new Dictionary<string, string> { ["mb"] = mb, ["disk"] = disk, ["mac"] = mac, ["cpu"] = cpu });

    public static LicencePayload Licence(string machineCode, string company = "Shree Traders")
        => LicencePayload.ForNewSale("GT-SLV-2026-000001", Edition.Silver, "Asha Rao", company, new DateOnly(2026, 1, 1))
            with { MachineCode = machineCode, RegisteredCompanyName = company };

    public static HttpClient LicenceServer() => new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("RENVIVO_LICENCE_URL") ?? "http://127.0.0.1:5071/"),
    };

    /// <summary>Edits a saved record by hand, as someone with a text editor would.</summary>
    public static void Edit(string path, string from, string to)
        => File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
}
