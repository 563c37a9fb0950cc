/*
 * Puts a licence on this computer: the file chosen in LicenceImport's dialog (FromFile) or the
 * licence in the licence server's answer (ShopLogin, CouponActivation). The licence is read as
 * LicenceService reads it (LicenceEnvelope), verified with the keys the program ships with, checked
 * against this computer's machine code and the companies in the books, and only then written as
 * license.lic in the data folder, where LicenceService.LoadAsync finds it. Whatever is refused gets
 * one plain sentence.
 */
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

namespace Renvivo.GarroTo.Desktop;

/// <summary>What putting a licence in came to: the company it is registered to on success, a
/// sentence for the page otherwise (empty when the customer just closed the dialog).</summary>
public sealed record LicenceImportResult(bool Ok, string Error, string Company);

public static class LicenceInstall
{
    /// <summary>The name LicenceService.LoadAsync reads in the data folder.</summary>
    private const string LicFileName = "license.lic";

    /// <summary>Reads, checks and installs the licence file at the path.</summary>
    public static LicenceImportResult FromFile(string path, string appDataDir, string machineCode, IReadOnlyList<string> companyNames)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Refused("That file could not be read. " + e.Message);
        }
        return Install(LicenceEnvelope.Unwrap(bytes), appDataDir, machineCode, companyNames);
    }

    /// <summary>Verifies a licence and, if it is for this computer and these books, installs it.</summary>
    internal static LicenceImportResult Install(LicenceFile? file, string appDataDir, string machineCode, IReadOnlyList<string> companyNames)
    {
        if (file is null)
            return Refused("That file is not a GarroTo licence. The licence is the .lic file your dealer sent.");
        var verdict = new LicenceVerifier(new Dictionary<string, string>(LicenceService.ShippedPublicKeys))
            .Verify(file, out var licence);
        if (verdict != LicenceVerifyResult.Valid || licence is null)
            return Refused(verdict switch
            {
                LicenceVerifyResult.BadSignature or LicenceVerifyResult.UnknownKeyId =>
                    "This licence is not one of ours, or it was changed after it was issued. Ask your dealer for a fresh copy.",
                LicenceVerifyResult.UnsupportedSchema =>
                    "This licence was made for a newer version of GarroTo. Please update, then put it in again.",
                _ => "That file is not a GarroTo licence. The licence is the .lic file your dealer sent.",
            });
        if (licence.MachineCode is not null && !RegistrationService.MachineMatches(licence.MachineCode, machineCode))
            return Refused("This licence was made for a different computer. Ask your dealer to reissue it for this computer's code (Help > Registration).");
        var company = RegistrationService.RegisteredCompany(licence);
        if (!RegistrationService.CompanyMatches(licence, companyNames))
            return Refused($"This licence is for {company}, which is not one of the companies in these books.");
        try
        {
            Directory.CreateDirectory(appDataDir);
            LicenceEnvelope.WriteFile(Path.Combine(appDataDir, LicFileName), file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Refused("The licence is genuine but could not be saved on this computer. " + e.Message);
        }
        return new LicenceImportResult(true, "", company);
    }

    private static LicenceImportResult Refused(string error) => new(false, error, "");
}
