/*
 * The printers the shop has chosen, kept as printers.json in the app data folder: the main sheet
 * printer, and optional roll, label and half-sheet printers. PrinterFor picks one for a paper by its
 * kind, else by its size (a width up to 120 mm is a roll, A5 either way round is a half sheet); a
 * printer left unchosen falls back to the main one, and "" means nothing is chosen at all.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvivo.GarroTo.Desktop;

public sealed class PrinterSetup
{
    private const string FileName = "printers.json";
    private const double RollMaxMm = 120;                            // the widest till roll, as PaperLabel counts it
    // camelCase on disk and from the page, read without regard to case.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string Mode { get; set; } = "";                           // as the page names it; kept and echoed
    public string Printer { get; set; } = "";                        // the main counter's sheet printer
    public string RollPrinter { get; set; } = "";
    public string LabelPrinter { get; set; } = "";
    public string HalfPrinter { get; set; } = "";
    public bool Direct { get; set; }

    /// <summary>Where labels go: the label printer, else the main printer.</summary>
    [JsonIgnore]
    public string LabelTarget => PrinterFor(0, "label", 0);

    /// <summary>The saved setup; with no file, or one that cannot be read, nothing is chosen.</summary>
    public static PrinterSetup Load(string appDataDir)
    {
        try { return FromJson(File.ReadAllText(Path.Combine(appDataDir, FileName))); }
        catch (Exception) { return new PrinterSetup(); }
    }

    /// <summary>Reads a setup from JSON, names trimmed and nulls made empty. Malformed JSON throws.</summary>
    public static PrinterSetup FromJson(string json)
    {
        var s = JsonSerializer.Deserialize<PrinterSetup>(json, Json) ?? new PrinterSetup();
        s.Mode = (s.Mode ?? "").Trim();
        s.Printer = (s.Printer ?? "").Trim();
        s.RollPrinter = (s.RollPrinter ?? "").Trim();
        s.LabelPrinter = (s.LabelPrinter ?? "").Trim();
        s.HalfPrinter = (s.HalfPrinter ?? "").Trim();
        return s;
    }

    public void Save(string appDataDir)
    {
        Directory.CreateDirectory(appDataDir);
        var path = Path.Combine(appDataDir, FileName);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// The printer for a paper: a kind of "label", "roll" or "half" names its printer; otherwise a
    /// width up to 120 mm goes to the roll printer and an A5 sheet (148 x 210 mm, either way round)
    /// to the half-sheet printer. Sizes are compared in whole mm. An unchosen printer falls back to
    /// the main one.
    /// </summary>
    public string PrinterFor(double wMm, string? kind, double hMm)
    {
        long w = (long)Math.Round(wMm), h = (long)Math.Round(hMm);
        string pick = (kind ?? "").Trim().ToLowerInvariant() switch
        {
            "label" => LabelPrinter,
            "roll" => RollPrinter,
            "half" => HalfPrinter,
            _ when w > 0 && w <= RollMaxMm => RollPrinter,
            _ when Math.Min(w, h) == 148 && Math.Max(w, h) == 210 => HalfPrinter,
            _ => "",
        };
        return string.IsNullOrWhiteSpace(pick) ? Printer : pick;
    }
}
