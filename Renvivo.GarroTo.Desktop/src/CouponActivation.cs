/*
 * Redeeming a purchase code: the one-step way from the trial to a licence. The code, the phone it was
 * bought with, the company it is for, this computer's machine code and the program's version go to the
 * vendor's licence server; a licence in the answer is verified and installed exactly like an imported
 * licence file, and must be for that company.
 */
namespace Renvivo.GarroTo.Desktop;

public static class CouponActivation
{
    public static async Task<LicenceImportResult> RedeemAsync(HttpClient http, string coupon, string phone,
        string companyName, string machineCode, string appVersion, string appDataDir)
    {
        var r = await LicenceServer.PostAsync(http, "api/coupon/redeem",
            new { coupon, phone, companyName, machineCode, appVersion });
        return r.Ok
            ? LicenceInstall.Install(LicenceServer.LicenceIn(r.Body), appDataDir, machineCode, [companyName])
            : new LicenceImportResult(false, r.Message, "");
    }
}
