/*
 * Shared pieces for the licensing tests: one generated key pair (key id "t1"), a sample sale,
 * a fresh temp folder and the settings test.sh passes to the local servers.
 */
using Renvivo.Licensing.Domain;

static class Kit
{
    public static readonly (string Private, string Public) Keys = LicenceSigner.GenerateKeyPair();
    public static readonly Dictionary<string, string> PublicKeys = new() { ["t1"] = Keys.Public };
    public static readonly DateOnly Sold = new(2025, 4, 1);   // support to 01 Apr 2026

    public static LicencePayload Sale(Edition e = Edition.Silver)
        => LicencePayload.ForNewSale("AND-SLV-2025-ABC123", e, "Asha Rao", "Rao Stores", Sold, gstin: "29ABCDE1234F1Z5");

    public static LicenceFile Sign(LicencePayload p) => new LicenceSigner(Keys.Private, "t1").Sign(p);

    public static string TempDir()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rvlic-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string LicenceUrl => Environment.GetEnvironmentVariable("RENVIVO_LICENCE_URL") ?? "http://127.0.0.1:5071/";
    public static int SmtpPort => int.Parse(Environment.GetEnvironmentVariable("RENVIVO_SMTP_PORT") ?? "2525");
}
