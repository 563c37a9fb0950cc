/*
 * The registration check: whether the installed licence belongs to this computer and to the
 * company in these books. The licence's signed machine code is compared with this computer's
 * (enough hardware signals must agree, so replacing one part keeps the licence) and its registered
 * company with the companies in the books. From the first day of a mismatch the copy moves down a
 * ladder: a week in which everything works, then no new entries, then, from day 30, no changes at
 * all. The first day of the mismatch and the latest day seen are kept in two places, sealed with
 * StateMac, so winding the clock back or deleting one place does not give the days back, and a
 * record edited by hand gives no grace. HostBridge.GetRegistrationJson sends the result to the page;
 * Today is the day the Munim and PIN-reset checks use.
 */
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

namespace Renvivo.GarroTo.Desktop;

/// <summary>Where the registration check has put this copy.</summary>
public enum RegistrationStage { Unregistered, Registered, Grace, NoNewEntries, ReadOnly }

/// <summary>What the registration check says today, as GetRegistrationJson sends it.</summary>
public sealed record RegistrationView(
    RegistrationStage Stage,
    bool CanCreate,
    bool CanModify,
    bool MachineMatches,
    bool CompanyMatches,
    int SignalsMatched,
    int SignalsIssued,
    int DaysSinceMismatch,
    int DaysLeftInStage,
    string Headline,
    string Detail);

public sealed class RegistrationService
{
    /// <summary>Days after the first mismatch in which everything still works.</summary>
    public const int GraceDays = 7;
    /// <summary>The day after the first mismatch from which nothing may be changed.</summary>
    public const int ReadOnlyFromDay = 30;
    private const string StateFile = "registration-state.json";
    private const string Purpose = "renvivo:registration:v1";

    private sealed class RegistrationRecord
    {
        public DateOnly LastSeen { get; set; }
        public DateOnly? MismatchSince { get; set; }
        public string? Mac { get; set; }
    }

    private readonly IStateAnchor[] _anchors;
    private readonly Func<DateOnly> _clock;
    private readonly object _gate = new();
    private DateOnly _lastSeen;
    private DateOnly? _mismatchSince;

    /// <param name="configDir">The first place the registration record is kept.</param>
    /// <param name="secondDir">The second place (the start passes a folder outside the user's own).</param>
    /// <param name="today">This computer's clock; the start passes none and the local date is used.</param>
    public RegistrationService(string configDir, string secondDir, Func<DateOnly>? today = null)
    {
        _clock = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        _anchors = StateRecords.InFolders(StateFile, configDir, secondDir);

        bool edited = false, intact = false;
        foreach (var r in StateRecords.ReadAll<RegistrationRecord>(_anchors))
        {
            if (r is null || !StateMac.Matches(Purpose, r.Mac, Parts(r)))
            {
                edited = true;
                continue;
            }
            intact = true;
            if (r.LastSeen > _lastSeen) _lastSeen = r.LastSeen;
            if (r.MismatchSince is { } m && (_mismatchSince is null || m < _mismatchSince)) _mismatchSince = m;
        }
        // Only edited records: when a mismatch began cannot be believed, so any mismatch counts as
        // old enough to have used up its days.
        if (edited && !intact) _mismatchSince = Today.AddDays(-ReadOnlyFromDay);
        Save();
    }

    /// <summary>This computer's day, never behind the latest day it has been seen on.</summary>
    public DateOnly Today
    {
        get
        {
            var now = _clock();
            if (now > _lastSeen) _lastSeen = now;
            return _lastSeen;
        }
    }

    public RegistrationView Evaluate(LicencePayload? licence, string machineCode, IReadOnlyList<string> companyNames)
    {
        if (licence is null)
            return new RegistrationView(RegistrationStage.Unregistered, true, true, false, false, 0, 0, 0, 0,
                "Not registered",
                "GarroTo is running on its trial. To register, send your dealer this computer's code (below); "
                + "the licence file they send goes in here.");

        int issued = licence.MachineCode is null ? 0 : MachineCode.SignalsPresent(licence.MachineCode);
        int matched = licence.MachineCode is null ? 0 : MachineCode.CountMatches(licence.MachineCode, machineCode ?? "");
        // A licence that carries no machine code (older licences) is not tied to a computer.
        bool machineOk = licence.MachineCode is null || MachineMatches(licence.MachineCode, machineCode ?? "");
        bool companyOk = CompanyMatches(licence, companyNames);
        var company = RegisteredCompany(licence);

        int days;
        lock (_gate)
        {
            var today = Today;
            if (machineOk && companyOk)
            {
                if (_mismatchSince is not null) { _mismatchSince = null; Save(); }
                return new RegistrationView(RegistrationStage.Registered, true, true, true, true, matched, issued, 0, 0,
                    "Registered", $"This copy is registered to {company} on this computer.");
            }
            if (_mismatchSince is null) { _mismatchSince = today; Save(); }
            days = Math.Max(0, today.DayNumber - _mismatchSince.Value.DayNumber);
        }

        var why = (machineOk ? "" : "This licence was made for another computer. ")
                + (companyOk ? "" : $"This licence is for {company}, which is not a company in these books. ");
        const string ask = " Ask your dealer to reissue the licence for this computer's code (below) and the company in these books.";
        if (days < GraceDays)
            return new RegistrationView(RegistrationStage.Grace, true, true, machineOk, companyOk, matched, issued,
                days, GraceDays - days, "The licence does not match",
                why + $"Everything works for {(GraceDays - days == 1 ? "1 more day" : GraceDays - days + " more days")}; after that no new entries can be made." + ask);
        if (days < ReadOnlyFromDay)
            return new RegistrationView(RegistrationStage.NoNewEntries, false, true, machineOk, companyOk, matched, issued,
                days, ReadOnlyFromDay - days, "New entries have stopped",
                why + $"What is in the books can still be corrected for {Days(ReadOnlyFromDay - days)}; after that nothing can be changed." + ask);
        return new RegistrationView(RegistrationStage.ReadOnly, false, false, machineOk, companyOk, matched, issued,
            days, 0, "The books are read-only",
            why + "Nothing has been deleted, and everything can still be seen." + ask);
    }

    /// <summary>
    /// Whether two company names are the same name: letters and digits compared without regard to
    /// case, spaces or punctuation. A blank name matches nothing.
    /// </summary>
    public static bool NamesMatch(string? a, string? b)
    {
        var x = Letters(a);
        return x.Length > 0 && x == Letters(b);
    }

    /// <summary>Whether this computer is the one a machine code was issued for: as many signals must
    /// agree as MachineFingerprint requires, or all the code carries when it carries fewer.</summary>
    internal static bool MachineMatches(string issuedCode, string currentCode)
        => MachineCode.CountMatches(issuedCode, currentCode)
           >= Math.Min(MachineFingerprint.RequiredMatches, Math.Max(MachineCode.SignalsPresent(issuedCode), 1));

    /// <summary>Whether the licence's company is in the books; books with no company yet have nothing
    /// to disagree with.</summary>
    internal static bool CompanyMatches(LicencePayload licence, IReadOnlyCollection<string> companyNames)
        => companyNames.Count == 0 || companyNames.Any(n => NamesMatch(n, RegisteredCompany(licence)));

    /// <summary>The company the licence is registered to; older licences name only the shop.</summary>
    internal static string RegisteredCompany(LicencePayload licence) => licence.RegisteredCompanyName ?? licence.ShopName;

    private static string Letters(string? s)
        => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static string Days(int n) => n == 1 ? "1 day" : n + " days";

    private static string[] Parts(RegistrationRecord r)
        => [StateMac.Iso(r.LastSeen), r.MismatchSince is { } m ? StateMac.Iso(m) : ""];

    private void Save()
    {
        var record = new RegistrationRecord { LastSeen = Today, MismatchSince = _mismatchSince };
        record.Mac = StateMac.Compute(Purpose, Parts(record));
        StateRecords.WriteAll(_anchors, record);
    }
}
