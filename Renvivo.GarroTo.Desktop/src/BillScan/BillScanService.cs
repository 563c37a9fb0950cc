/*
 * Turns a bill file into a ScannedBill for review, and ScanToJson wraps that so callers always get
 * JSON back. Scan first checks that the file exists and is not too large, then branches on the
 * extension. A PDF that embeds its own bill data is returned from that data alone. Otherwise
 * positioned words come from the PDF text layer, from OCR of each scanned page stacked into one
 * coordinate space, or from OCR of a photograph. The words are then parsed against the shop's
 * saved templates, and any e-invoice QR found in the images is applied on top.
 */
using System.IO;

namespace Renvivo.GarroTo.Desktop.BillScan;

/// <summary>
/// Pulls a supplier bill out of a PDF (text layer first, OCR for
/// scans) or a photograph, and hands back structured lines for the review
/// screen. Nothing it returns is saved - the user checks it, then saves.
/// </summary>
public sealed class BillScanService
{
    private readonly string _installFolder;
    private readonly List<SupplierTemplate>? _templates;
    /// <summary>
    /// 25 MB is 26,214,400 bytes, checked against the file's length before anything is read.
    /// </summary>
    private const long MaxBytes = 25L * 1024 * 1024;

    /// <param name="templates">This shop's saved supplier layouts.</param>
    public BillScanService(string installFolder, List<SupplierTemplate>? templates = null)
    {
        _installFolder = installFolder;
        _templates = templates;
    }

    public string ScanToJson(string path)
    {
        // Must never throw: a failure is logged and handed back as a plain message.
        try { return System.Text.Json.JsonSerializer.Serialize(Scan(path)); }
        catch (Exception ex)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LogsDir);
                LogFile.Append(Path.Combine(AppPaths.LogsDir, "billscan.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {Path.GetFileName(path)}  " +
                    $"{ex}{Environment.NewLine}", System.Text.Encoding.UTF8);
            }
            catch { }
            // An anonymous object serializes as {"error": "..."}, so success and failure both come
            // back as a JSON string.
            return System.Text.Json.JsonSerializer.Serialize(new { error = Friendly(ex) });
        }
    }

    public ScannedBill Scan(string path)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists) throw new FileNotFoundException("That file is no longer there.", path);
        // The size in the message uses integer division, so a 25.5 MB file is refused yet reported
        // as "25 MB".
        if (fi.Length > MaxBytes)
            throw new InvalidOperationException(
                $"That file is {fi.Length / (1024 * 1024)} MB. Bills up to 25 MB can be read — " +
                "try scanning at a lower resolution, or key it by hand.");

        string ext = Path.GetExtension(path).ToLowerInvariant();
        var bill = new ScannedBill { FileName = Path.GetFileName(path) };
        IReadOnlyList<PositionedWord> words;
        System.Text.Json.Nodes.JsonObject? selfData = null;
        if (ext == ".pdf")
        {
            // A PDF that carries its own bill data is read from that data.
            selfData = PdfSelfData.TryRead(path);
            if (selfData is not null)
            {
                var self = AiBillReader.ToScannedBill(selfData, Path.GetFileName(path), supplierLocked: true);
                // The page count here only fills in Pages; if PdfPig cannot open the file, the
                // self-data bill is still returned.
                try { using var d = UglyToad.PdfPig.PdfDocument.Open(path); self.Pages = Math.Max(1, d.NumberOfPages); }
                catch { }
                return self;
            }
            var src = new PdfTextSource();
            words = src.Extract(path, out int pages);
            bill.Pages = Math.Max(1, pages);

            // A text layer gives exact characters, so the read gets full confidence and is left to
            // the parser to judge.
            if (src.IsDigital)
            {
                bill.Source = "pdf-text";
                bill.Confidence = 1.0;
            }
            else
            {
                // Scanned PDF: no text layer, so read each page image and stack
                // the words page under page.
                bill.Source = "ocr";
                var imgs = PdfTextSource.ExtractScannedPages(path);
                if (imgs.Count == 0)
                {
                    // With no page images to read, the bill is still parsed from whatever text
                    // words were extracted, so the review screen gets a result that carries an
                    // explanatory note instead of an exception.
                    bill.Source = "pdf-text";
                    bill.Confidence = 0.0;
                    bill.Notes.Add($"This PDF holds no text and no scanned page{(pages > 1 ? $" ({pages} pages)" : "")}. " +
                                   "Save the page as a JPG or PNG and upload that instead.");
                    BillFieldParser.Parse(bill, words, _templates);
                    return bill;
                }
                using var ocr = new ImageTextSource(_installFolder);
                // Unavailable yields a message when the OCR engine cannot run, and Friendly passes
                // an InvalidOperationException's message through to the user unchanged.
                if (ocr.Unavailable() is { } no) throw new InvalidOperationException(no);

                var batch = new List<PositionedWord>();
                string? reason = null;
                // y is the running vertical offset that places each page's words below the
                // previous page's.
                double total = 0, y = 0;
                int readable = 0;
                for (int i = 0; i < imgs.Count; i++)
                {
                    // The OCR reader takes a file path, so each page image goes to a uniquely
                    // named temp PNG that is deleted in finally even when OCR fails.
                    var tmp = Path.Combine(Path.GetTempPath(), "garroto-scan-" + Guid.NewGuid().ToString("N") + ".png");
                    try
                    {
                        File.WriteAllBytes(tmp, imgs[i]);
                        var got = ocr.Extract(tmp, out double c);
                        // A page counts as readable only once Extract returns, and a failed page
                        // keeps just the first error in reason.
                        total += c; readable++;
                        double bottom = 0;
                        foreach (var w in got)
                        {
                            batch.Add(new PositionedWord(w.Text, w.X, w.Y + y, w.Width, w.Height, i, w.Size));
                            bottom = Math.Max(bottom, w.Y + w.Height);
                        }
                        // For example, if page 0's lowest word ends at 1100, page 1's words are
                        // shifted down by 1200.
                        y += bottom + 100;                 // gap between pages
                    }
                    catch (Exception ex) { reason ??= ex.Message; }
                    finally { try { File.Delete(tmp); } catch { } }
                }

                // Confidence is the mean over readable pages, so pages at 0.9 and 0.6 give 0.75,
                // which is not flagged because the check is strictly below 0.75.
                bill.Confidence = readable > 0 ? total / readable : 0;
                if (reason is not null) bill.Notes.Add("Part of this scan could not be read: " + reason);
                if (readable == 0)
                    bill.Notes.Add("The scanned page could not be read at all" +
                                   (reason is null ? "." : ": " + reason) + " Key this bill by hand.");
                if (bill.Confidence < 0.75)
                    bill.Notes.Add($"This is a scanned bill and it read at {bill.Confidence * 100:0}% " +
                                   "confidence. Check every quantity and rate against the paper.");
                BillFieldParser.Parse(bill, batch, _templates);
                // The page images already extracted for OCR are reused for the QR search.
                ReadQr(bill, imgs);
                return bill;
            }
        }
        else if (ext is ".png" or ".jpg" or ".jpeg")
        {
            using var ocr = new ImageTextSource(_installFolder);
            if (ocr.Unavailable() is { } no) throw new InvalidOperationException(no);
            words = ocr.Extract(path, out var conf);
            bill.Source = "ocr";
            bill.Confidence = conf;
            if (conf < 0.75)
                bill.Notes.Add($"The photograph read at {conf * 100:0}% confidence. " +
                               "Check every quantity and rate against the paper before saving.");
        }
        else throw new InvalidOperationException("Only PDF, PNG and JPG bills can be read.");

        // Digital PDFs and photographs share this tail: parse the words, then look for a QR.
        BillFieldParser.Parse(bill, words, _templates);
        // Read the e-invoice QR, if any, from the PDF's images or the photograph.
        ReadQr(bill, ext == ".pdf" ? EInvoiceQr.PdfImages(path) : new[] { File.ReadAllBytes(path) });
        return bill;
    }

    private static void ReadQr(ScannedBill bill, IEnumerable<byte[]> images)
    {
        // When no QR is found the parsed fields stand, and any QR failure is swallowed so the scan
        // still returns.
        try { if (EInvoiceQr.FindIn(images) is { } info) EInvoiceQr.Apply(bill, info); }
        catch { } // the QR layer is an improvement, never a gate
    }

    /// <summary>The innermost cause, looking at most eight levels down.</summary>
    private static Exception Innermost(Exception ex)
    {
        // The walk stops after eight steps, so a very deep chain yields the exception eight levels
        // down rather than the true innermost one.
        for (int i = 0; i < 8 && ex.InnerException is not null; i++) ex = ex.InnerException;
        return ex;
    }

    private static string Friendly(Exception outer)
    {
        var ex = Innermost(outer);
        // FileNotFoundException derives from IOException, so it must be matched before the
        // IOException arm, or it would get the wrong message.
        return ex switch
        {
            FileNotFoundException => "That file is no longer there.",
            UnauthorizedAccessException => "That file could not be opened — it may be open in another program.",
            System.IO.IOException => "That file could not be read — it may be open in another program.",
            DllNotFoundException => "The text-recognition engine is missing from this install. " +
                                    "Reinstall GarroTo, or key this bill by hand.",
            InvalidOperationException io => io.Message,
            _ => "That bill could not be read: " + ex.Message + ". Key it by hand instead."
        };
    }
}
