/*
 * The 14-day trial, counted from this computer's first run. The day the trial began and the latest
 * day seen are kept in two places (the config folder and a second folder the start names), each
 * record sealed with StateMac. Winding the clock back gives no days back, because the day used is
 * never behind the latest day seen; deleting one place does not restart the trial, because the other
 * still says when it began; and a place edited by hand is noticed (Tampered) and its dates are not
 * believed. The page reads this through HostBridge.GetLicenceJson while no licence is installed.
 */
using Renvivo.Licensing.Client;

namespace Renvivo.GarroTo.Desktop;

public sealed class TrialService
{
    public const int TrialDays = 14;
    private const string StateFile = "trial-state.json";
    private const string Purpose = "renvivo:trial:v1";

    private sealed class TrialRecord
    {
        public DateOnly StartedOn { get; set; }
        public DateOnly LastSeen { get; set; }
        public string? Mac { get; set; }
    }

    private readonly Func<DateOnly> _clock;
    private readonly DateOnly _startedOn;
    private DateOnly _lastSeen;
    /// <summary>True when every record found had been edited, so no one says when the trial began.</summary>
    private readonly bool _noTrustedStart;

    /// <param name="configDir">The first place the trial record is kept.</param>
    /// <param name="secondDir">The second place (the start passes a folder outside the user's own).</param>
    /// <param name="today">This computer's clock; the start passes none and the local date is used.</param>
    public TrialService(string configDir, string secondDir, Func<DateOnly>? today = null)
    {
        _clock = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        var anchors = StateRecords.InFolders(StateFile, configDir, secondDir);

        DateOnly? started = null;
        foreach (var r in StateRecords.ReadAll<TrialRecord>(anchors))
        {
            if (r is null || !StateMac.Matches(Purpose, r.Mac, StateMac.Iso(r.StartedOn), StateMac.Iso(r.LastSeen)))
            {
                Tampered = true;
                continue;
            }
            AnchorsFound++;
            if (started is null || r.StartedOn < started) started = r.StartedOn;
            if (r.LastSeen > _lastSeen) _lastSeen = r.LastSeen;
        }
        var day = Today;

        // Only edited records: their start cannot be believed, and beginning afresh would reward the
        // edit, so the trial is over. The records are left as they are.
        if (started is null && Tampered)
        {
            _noTrustedStart = true;
            _startedOn = day.AddDays(-TrialDays);
            return;
        }

        // No record at all is the first run. Every place is (re)written, which puts back a deleted one.
        _startedOn = started ?? day;
        var record = new TrialRecord { StartedOn = _startedOn, LastSeen = day };
        record.Mac = StateMac.Compute(Purpose, StateMac.Iso(record.StartedOn), StateMac.Iso(record.LastSeen));
        StateRecords.WriteAll(anchors, record);
    }

    /// <summary>True when a place held a record that was not written by this program.</summary>
    public bool Tampered { get; }

    /// <summary>How many places held an untouched record when this run began.</summary>
    public int AnchorsFound { get; }

    /// <summary>The day the trial began; the page dates no trial entry before it.</summary>
    public DateOnly EarliestEntryDate => _startedOn;

    /// <summary>The first day the trial no longer runs.</summary>
    public DateOnly ExpiresOn => _startedOn.AddDays(TrialDays);

    public int DaysLeft => Math.Max(0, ExpiresOn.DayNumber - Today.DayNumber);

    public bool IsExpired => DaysLeft == 0;

    public string StatusLine => IsExpired ? "Trial ended"
        : DaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {DaysLeft} days left";

    public string Message => _noTrustedStart
        ? "The trial record on this computer has been changed by hand, so the trial has ended. Your books are safe and can still be opened. Register GarroTo to carry on (Help > Registration)."
        : IsExpired
        ? $"Your {TrialDays}-day trial ended on {LastDay:dd MMM yyyy}. Your books are safe and can still be opened. Register GarroTo to add entries again (Help > Registration)."
        : $"You are on the {TrialDays}-day trial: {(DaysLeft == 1 ? "1 day" : DaysLeft + " days")} left, to the end of {LastDay:dd MMM yyyy}. Register any time under Help > Registration.";

    private DateOnly LastDay => ExpiresOn.AddDays(-1);

    /// <summary>The clock's day, never behind the latest day this computer has been seen on.</summary>
    private DateOnly Today
    {
        get
        {
            var now = _clock();
            if (now > _lastSeen) _lastSeen = now;
            return _lastSeen;
        }
    }
}
