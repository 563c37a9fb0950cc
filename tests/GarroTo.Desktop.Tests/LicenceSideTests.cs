/*
 * The trial, the registration check, the Munim codes taken, putting a licence in, the shop log-in and
 * purchase code against the licence-server stand-in, and the device id and language kept across restarts.
 */
using System.Text.Json;
using Renvivo.GarroTo.Desktop;
using Renvivo.Licensing.Domain;

/// <summary>
/// Runs the licence side against real files. Each LicenceKit gives two fresh folders for the saved
/// records and a day the test moves by hand. Building a new TrialService or RegistrationService
/// from the same kit acts as a restart, since each reads what the last one wrote to both folders,
/// and LicenceKit.Edit changes a saved record by hand. The server tests go over HTTP to
/// RENVIVO_LICENCE_URL, or a local default port, and expect refusals carrying the server's own
/// reason.
/// </summary>
public class TrialTests
{
    [Fact]
    public void AFreshTrialHas14DaysAndEndsAfterThem()
    {
        var k = new LicenceKit();
        var trial = k.Trial();
        // A first run finds no saved record, so it has no anchors and starts the full 14 days.
        Assert.Equal((14, false, 0), (trial.DaysLeft, trial.IsExpired, trial.AnchorsFound));
        Assert.Equal(k.Day.AddDays(14), trial.ExpiresOn);
        // The same trial object reads the kit's clock on each call, so moving the day changes
        // DaysLeft without a restart.
        k.Day = k.Day.AddDays(13);
        Assert.Equal((1, "Trial: 1 day left"), (trial.DaysLeft, trial.StatusLine));

        k.Day = k.Day.AddDays(1);
        // A fresh service finds the records the first run left in both folders. The trial is over
        // with zero days left, and the message names its last day, the day before ExpiresOn.
        var later = k.Trial();
        Assert.True(later.IsExpired);
        Assert.Equal((0, 2, false), (later.DaysLeft, later.AnchorsFound, later.Tampered));
        Assert.Contains("trial ended on 14 Mar 2026", later.Message);
    }

    [Fact]
    public void WindingTheClockBackGivesNoDaysBack()
    {
        var k = new LicenceKit();
        k.Trial();
        k.Day = k.Day.AddDays(10);
        k.Trial();
        k.Day = k.Day.AddDays(-10);
        // The last run saw day 10, and counting from that latest day leaves 14 - 10 = 4, not 14.
        Assert.Equal(4, k.Trial().DaysLeft);
    }

    [Fact]
    public void DeletingOnePlaceDoesNotRestartTheTrial()
    {
        var k = new LicenceKit();
        k.Trial();
        k.Day = k.Day.AddDays(5);
        File.Delete(Path.Combine(k.A, "trial-state.json"));
        var trial = k.Trial();
        // With one record deleted, the other still holds the start, so five days on 9 remain and
        // nothing counts as tampered. The missing record is written again.
        Assert.Equal((9, 1, false), (trial.DaysLeft, trial.AnchorsFound, trial.Tampered));
        Assert.True(File.Exists(Path.Combine(k.A, "trial-state.json")));
    }

    [Fact]
    public void AnEditedPlaceIsNoticedAndNotBelieved()
    {
        var k = new LicenceKit();
        k.Trial();
        LicenceKit.Edit(Path.Combine(k.A, "trial-state.json"), "2026-03-01", "2026-12-01");
        var trial = k.Trial();
        // The edited record is flagged and ignored. The untouched one still gives the start, and
        // since the day has not moved, all 14 days remain.
        Assert.Equal((true, 1, 14), (trial.Tampered, trial.AnchorsFound, trial.DaysLeft));

        // With every place edited, nothing says when the trial began: it is over.
        LicenceKit.Edit(Path.Combine(k.A, "trial-state.json"), "2026-03-01", "2026-12-01");
        LicenceKit.Edit(Path.Combine(k.B, "trial-state.json"), "2026-03-01", "2026-12-01");
        var edited = k.Trial();
        Assert.Equal((true, 0, true), (edited.Tampered, edited.AnchorsFound, edited.IsExpired));
        Assert.Contains("changed by hand", edited.Message);
    }
}

public class RegistrationTests
{
    /// <summary>
    /// A code built from four parts, and one company name for Evaluate to compare against the
    /// licence.
    /// </summary>
    static readonly string Here = LicenceKit.Code("MB1", "DISK1", "MAC1", "CPU1");
    static readonly List<string> Books = ["Shree Traders"];

    [Fact]
    public void WithNoLicenceTheTrialDecides()
    {
        var view = new LicenceKit().Registration().Evaluate(null, Here, Books);
        // Without a licence, registration alone blocks nothing: both flags stay true.
        Assert.Equal((RegistrationStage.Unregistered, true, true), (view.Stage, view.CanCreate, view.CanModify));
    }

    [Fact]
    public void ALicenceForAnotherComputerMovesDownTheLadderAsTheDaysPass()
    {
        var k = new LicenceKit();
        var other = LicenceKit.Licence(LicenceKit.Code("MB9", "DISK9", "MAC9", "CPU9"));
        var view = k.Registration().Evaluate(other, Here, Books);
        // A licence for other hardware gets a 7-day grace with full rights, and none of the four
        // signals matches.
        Assert.Equal((RegistrationStage.Grace, true, true, 7), (view.Stage, view.CanCreate, view.CanModify, view.DaysLeftInStage));
        Assert.Equal((false, true, 0, 4), (view.MachineMatches, view.CompanyMatches, view.SignalsMatched, view.SignalsIssued));
        Assert.Contains("another computer", view.Detail);

        // The first day of the mismatch is remembered across a restart.
        k.Day = k.Day.AddDays(7);
        view = k.Registration().Evaluate(other, Here, Books);
        // Day 7 of the mismatch starts a 23-day stage where entries can be changed but not
        // created, so read-only begins on day 7 + 23 = 30.
        Assert.Equal((RegistrationStage.NoNewEntries, false, true, 7, 23),
            (view.Stage, view.CanCreate, view.CanModify, view.DaysSinceMismatch, view.DaysLeftInStage));

        k.Day = k.Day.AddDays(23);
        view = k.Registration().Evaluate(other, Here, Books);
        Assert.Equal((RegistrationStage.ReadOnly, false, false), (view.Stage, view.CanCreate, view.CanModify));

        // Winding the clock back does not give the days back, and Today stays on the latest day.
        k.Day = k.Day.AddDays(-29);
        var service = k.Registration();
        Assert.Equal(RegistrationStage.ReadOnly, service.Evaluate(other, Here, Books).Stage);
        // The clock now reads day 30 - 29 = 1, yet Today stays on day 30, the latest seen.
        Assert.Equal(new DateOnly(2026, 3, 31), service.Today);

        // The licence for this computer puts it right, and a new mismatch starts again from its first day.
        Assert.Equal(RegistrationStage.Registered, service.Evaluate(LicenceKit.Licence(Here), Here, Books).Stage);
        Assert.Equal(RegistrationStage.Grace, service.Evaluate(other, Here, Books).Stage);
    }

    [Fact]
    public void ReplacingOnePartKeepsTheLicence()
    {
        var view = new LicenceKit().Registration()
            .Evaluate(LicenceKit.Licence(LicenceKit.Code("MB1", "DISK1", "MAC1", "NEWCPU")), Here, Books);
        // Three of the four signals still match after a new CPU, and that is enough to stay
        // registered.
        Assert.Equal((RegistrationStage.Registered, 3), (view.Stage, view.SignalsMatched));
    }

    [Fact]
    public void ALicenceForAnotherCompanyIsAMismatch()
    {
        var service = new LicenceKit().Registration();
        var view = service.Evaluate(LicenceKit.Licence(Here, "Ganesh Stores"), Here, Books);
        // The machine matches, but the licence's company differs from the one in the books, so
        // grace starts and the detail names the licence's company.
        Assert.Equal((RegistrationStage.Grace, true, false), (view.Stage, view.MachineMatches, view.CompanyMatches));
        Assert.Contains("Ganesh Stores", view.Detail);
        // Books with no company yet have nothing to disagree with.
        Assert.Equal(RegistrationStage.Registered, service.Evaluate(LicenceKit.Licence(Here, "Ganesh Stores"), Here, []).Stage);
    }

    [Fact]
    public void AnEditedRecordGivesNoGrace()
    {
        var k = new LicenceKit();
        k.Registration();
        LicenceKit.Edit(Path.Combine(k.A, "registration-state.json"), "2026-03-01", "2026-03-02");
        LicenceKit.Edit(Path.Combine(k.B, "registration-state.json"), "2026-03-01", "2026-03-02");
        // The k.Registration() call above wrote the records. With both edited, the mismatch start
        // cannot be believed, so grace is skipped and the mismatch goes straight to read-only.
        var view = k.Registration().Evaluate(LicenceKit.Licence(LicenceKit.Code("MB9", "DISK9", "MAC9", "CPU9")), Here, Books);
        Assert.Equal(RegistrationStage.ReadOnly, view.Stage);
    }

    [Theory]
    [InlineData("Shree Traders", "shree  traders.", true)]
    [InlineData("M/s. Shree Traders", "MS Shree Traders", true)]
    [InlineData("Shree Traders", "Shree Trading", false)]
    [InlineData("", "", false)]
    [InlineData(null, "Shree Traders", false)]
    public void NamesMatch(string? a, string? b, bool same) => Assert.Equal(same, RegistrationService.NamesMatch(a, b));
}

public class MunimRedeemedTests
{
    static readonly MunimGrantPayload Grant = new() { GrantId = "MG-1", LicenceId = "GT-1", Kind = MunimGrant.KindPack, Days = 30, Questions = 100 };

    [Fact]
    public void ACodeIsTakenOnceAndStaysTakenAfterARestart()
    {
        var path = Path.Combine(LicenceKit.TempDir(), "munim-redeemed.json");
        new MunimRedeemed(path).Add(Grant, new DateOnly(2026, 3, 1));
        // A new MunimRedeemed on the same path reads what Add saved. Has looks up a grant id, and
        // Verified looks up a licence id.
        var after = new MunimRedeemed(path);
        Assert.True(after.Has("MG-1"));
        Assert.False(after.Has("MG-2"));
        Assert.Equal(100, Assert.Single(after.Verified("GT-1")).Questions);
        Assert.Empty(after.Verified("GT-2"));
    }

    [Fact]
    public void AnEditedEntryIsNotVerifiedButStaysTaken()
    {
        var path = Path.Combine(LicenceKit.TempDir(), "munim-redeemed.json");
        new MunimRedeemed(path).Add(Grant, new DateOnly(2026, 3, 1));
        LicenceKit.Edit(path, "\"Questions\":100", "\"Questions\":5000");
        var taken = new MunimRedeemed(path);
        // Raising the questions by hand fails verification, so nothing is granted, yet Has still
        // reports the grant id as taken.
        Assert.Empty(taken.Verified("GT-1"));
        Assert.True(taken.Has("MG-1"));
    }
}

public class LicenceImportTests
{
    static readonly string Here = LicenceKit.Code("MB1", "DISK1", "MAC1", "CPU1");

    [Fact]
    public void AFileThatIsNotALicenceIsRefused()
    {
        var data = LicenceKit.TempDir();
        var path = Path.Combine(data, "notes.lic");
        File.WriteAllText(path, "shopping list: rice, dal");
        var r = LicenceInstall.FromFile(path, data, Here, ["Shree Traders"]);
        // A plain text file is refused with no company, and no license.lic is written into the
        // data folder.
        Assert.Equal((false, ""), (r.Ok, r.Company));
        Assert.Contains("not a GarroTo licence", r.Error);
        Assert.False(File.Exists(Path.Combine(data, "license.lic")));
    }

    [Fact]
    public void ALicenceTheShippedKeysDoNotVerifyIsRefused()
    {
        var data = LicenceKit.TempDir();
        var path = Path.Combine(data, "made-elsewhere.lic");
        // A freshly generated key pair signs under the current key id, so only the signature
        // itself tells this file apart.
        var signer = new LicenceSigner(LicenceSigner.GenerateKeyPair().privatePem, LicenceSigner.CurrentKeyId);
        LicenceEnvelope.WriteFile(path, signer.Sign(LicenceKit.Licence(Here)));
        var r = LicenceInstall.FromFile(path, data, Here, ["Shree Traders"]);
        Assert.False(r.Ok);
        Assert.Contains("not one of ours", r.Error);
        Assert.False(File.Exists(Path.Combine(data, "license.lic")));
    }
}

public class LicenceServerTests
{
    static readonly string Here = LicenceKit.Code("MB1", "DISK1", "MAC1", "CPU1");

    [Fact]
    public async Task ShopLogInAndPurchaseCodeShowTheServersReason()
    {
        using var http = LicenceKit.LicenceServer();
        var data = LicenceKit.TempDir();

        // Each call below is expected to come back refused with the server's reason text, not an
        // exception.
        var start = await ShopLogin.StartAsync(http, "98765 43210");
        Assert.False(start.Ok);
        Assert.Contains("No shop is registered with 98765 43210", start.Message);

        var verify = await ShopLogin.VerifyAsync(http, "98765 43210", "424242");
        // VerifyJson turns the result into JSON with ok and message properties.
        using var page = JsonDocument.Parse(ShopLogin.VerifyJson(verify, new JsonSerializerOptions()));
        Assert.False(page.RootElement.GetProperty("ok").GetBoolean());
        Assert.Contains("The code 424242 was not sent", page.RootElement.GetProperty("message").GetString());

        var (ok, message, _, _) = await ShopLogin.UseAsync(http, "some-token", "GT-1", Here, data);
        Assert.False(ok);
        Assert.Contains("This log-in is not known", message);

        var coupon = await CouponActivation.RedeemAsync(http, "GT-BUY-7Q2X", "9876543210", "Shree Traders", Here, "1.0.0", data);
        Assert.False(coupon.Ok);
        Assert.Contains("The purchase code GT-BUY-7Q2X is not known", coupon.Error);
        // A refused code leaves no licence file behind.
        Assert.False(File.Exists(Path.Combine(data, "license.lic")));
    }

    [Fact]
    public async Task AServerThatCannotBeReachedIsARefusalNotAnError()
    {
        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") };
        var r = await ShopLogin.StartAsync(http, "98765 43210");
        Assert.False(r.Ok);
        // The failed connection comes back as a refusal carrying this message instead of throwing.
        Assert.Contains("Could not reach the licence server", r.Message);
    }
}

public class ThisComputerTests
{
    [Fact]
    public void TheDeviceIdAndTheLanguageSurviveARestart()
    {
        var data = LicenceKit.TempDir();
        var id = DeviceIdentity.Current(data);
        // The id is 32 characters long, the same each time for one folder, and different for
        // another folder.
        Assert.Equal(32, id.Length);
        Assert.Equal(id, DeviceIdentity.Current(data));
        Assert.NotEqual(id, DeviceIdentity.Current(LicenceKit.TempDir()));

        LocalizationService.Remember("hi-IN");
        // A blank language is not remembered, so the earlier choice stays.
        LocalizationService.Remember(" ");
        Assert.Equal("hi-IN", LocalizationService.Culture);
    }
}
