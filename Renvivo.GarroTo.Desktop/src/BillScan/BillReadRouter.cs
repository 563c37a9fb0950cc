namespace Renvivo.GarroTo.Desktop.BillScan;

/// <summary>
/// Reads a bill on this computer first and trusts that read when it checks out;
/// a small sample of trusted reads is spot-checked by the AI reader. Otherwise a
/// layout shared for the supplier is tried, then the AI reader.
/// </summary>
public sealed class BillReadRouter
{
    private readonly Func<ScannedBill> _local;
    private readonly AiRead _ai;
    private readonly double _sampleRate;
    private readonly Random _rng;
    private readonly Func<IReadOnlyList<PositionedWord>>? _words;   // for layout learning
    private readonly Func<ScannedBill, Task<ScannedBill>>? _shared;
    public Func<ScannedBill, Task<ScannedBill>>? SharedLayout { init => _shared = value; }

    /// <param name="local">The offline read (template-matched PDF text or local image text).</param>
    /// <param name="ai">The AI reader - <c>null</c> means this machine has no AI backend.</param>
    public BillReadRouter(Func<ScannedBill> local, AiRead? ai, double sampleRate = 0.05, Random? rng = null,
        Func<IReadOnlyList<PositionedWord>>? words = null)
    {
        _local = local;
        _ai = ai;
        _sampleRate = sampleRate;
        _rng = rng ?? Random.Shared;
        _words = words;
    }

    public delegate Task<AiBillReader.Result> AiRead(string path);

    public sealed record Outcome(ScannedBill Bill, ScannedBill Local, BillTrust.Verdict Verdict,
        string AiError, bool Sampled);

    public async Task<Outcome> ReadAsync(string path)
    {
        var local = _local();
        local.ReadBy = "offline";
        var verdict = BillTrust.Assess(local);

        // The offline read checked out (BillTrust): trust it.  Maybe confirm a few,
        // to catch bills the trust check cannot see.
        if (verdict.Trusted)
        {
            bool sample = _ai is not null && _rng.NextDouble() < _sampleRate;
            if (sample)
            {
                var u = await _ai!(path);
                if (u.Bill is not null) local.SpotCheck = Differences(local, u.Bill);
            }
            return new Outcome(local, local, verdict, "", sample);
        }

        // A layout other shops confirmed for this supplier - tried for a text PDF
        // that no saved format read, and kept only when that read is trusted.
        if (_shared is not null && local.Source == "pdf-text" &&
            string.IsNullOrEmpty(local.TemplateUsed))
        {
            try
            {
                if (await _shared(local) is { } sharedBill &&
                    BillTrust.Assess(sharedBill).Trusted)
                {
                    sharedBill.ReadBy = "layout";
                    sharedBill.Notes.Add("Read on this computer with this supplier's layout, " +
                        "as other GarroTo shops confirmed it.");
                    return new Outcome(sharedBill, local, BillTrust.Assess(sharedBill), "", false);
                }
            }
            catch { } // no trusted layout - keep the local read
        }
        if (_ai is null)
        {
            local.Notes.Add("Read on this computer - " + string.Join("; ", verdict.Reasons) +
                ". Check it against the paper.");
            return new Outcome(local, local, verdict, "", false);
        }

        var ai = await _ai(path);
        if (ai.Bill is null)
        {
            // The AI could not run: keep the local read, flagged, and say plainly.
            local.Notes.Add("Read on this computer (" + ai.Error + ") - " +
                string.Join("; ", verdict.Reasons) + ". Check it against the paper.");
            return new Outcome(local, local, verdict, ai.Error, false);
        }
        ai.Bill.ReadBy = "ai";
        ai.Bill.FileName = local.FileName;
        ai.Bill.Pages = local.Pages;
        ai.Bill.TemplateUsed = local.TemplateUsed;
        ai.Bill.LocalDisagreed = verdict.Reasons;        // where the local read was wrong

        // A layout to learn for next time - only when the local read carries
        // usable geometry (a text PDF).
        if (local.Source == "pdf-text" && _words is not null)
        {
            try
            {
                var layout = LayoutLearner.Learn(_words(), ai.Bill);
                if (layout is not null)
                {
                    ai.Bill.ColumnMap = layout;
                    ai.Bill.Notes.Add("This supplier's layout was learned from this bill - " +
                        "once you confirm it, their next bill is read on this computer.");
                }
            }
            catch { } // learning is best-effort - the read itself stands regardless
        }
        return new Outcome(ai.Bill, local, verdict, "", false);
    }

    /// <summary>
    /// The fields the two reads disagree on, named roughly the way they read back
    /// to you.
    /// </summary>
    public static List<string> Differences(ScannedBill a, ScannedBill b)
    {
        var diffs = new List<string>();
        static bool Near(decimal? x, decimal? y) =>
            x is null || y is null ? x is null && y is null : Math.Abs(x.Value - y.Value) <= 0.011m;

        if (Squash(a.InvoiceNumber) != Squash(b.InvoiceNumber)) diffs.Add("bill no");
        if (a.InvoiceDate != b.InvoiceDate) diffs.Add("date");
        if (Squash(a.SupplierGstin) != Squash(b.SupplierGstin)) diffs.Add("supplier GSTIN");
        if (!Near(a.StatedTotal, b.StatedTotal)) diffs.Add("total");

        if (a.Lines.Count != b.Lines.Count) { diffs.Add("line count"); return diffs; }
        for (int i = 0; i < a.Lines.Count; i++)
        {
            var x = a.Lines[i]; var y = b.Lines[i];
            if (!Near(x.BilledQty, y.BilledQty) || !Near(x.PurchaseRate, y.PurchaseRate))
                diffs.Add($"line {i + 1} qty/rate");
            if (y.Hsn.Length > 0 && x.Hsn != y.Hsn) diffs.Add($"line {i + 1} HSN");
            if (y.TaxRate is { } t && !Near(x.TaxRate, t)) diffs.Add($"line {i + 1} GST%");
        }
        return diffs;
    }

    internal static string Squash(string? s) => (s ?? "").Replace(" ", "").ToUpperInvariant();
}
