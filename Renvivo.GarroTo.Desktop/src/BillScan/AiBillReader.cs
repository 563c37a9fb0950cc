using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Renvivo.GarroTo.Desktop.BillScan;

/// <summary>
/// AI Munim's bill reader.
///
/// The file is sent to a relay service that reads it with a model, so the application
/// itself carries no AI credential; the answer is turned into a <see cref="ScannedBill"/>.
/// </summary>
public static class AiBillReader
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };
    // Overridable with the RENVIVO_AI_RELAY environment variable.
    const string DefaultRelay = "https://relay.example/";
    public static string RelayBase =>
        Environment.GetEnvironmentVariable("RENVIVO_AI_RELAY") is { Length: > 0 } r
            ? (r.EndsWith('/') ? r : r + "/")
            : DefaultRelay;

    /// The reader's answer, or the reason for its absence.
    public sealed record Result(ScannedBill? Bill, string Error);

    /// A failure of the network becomes an error text rather than a crash.
    public static async Task<Result> Read(string path, byte[]? licence,
        string? trialMachine)
    {
        string mime = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => "",
        };
        if (mime.Length == 0) return new Result(null, "That file is not a PDF or a photo.");

        byte[] bytes = await File.ReadAllBytesAsync(path);
        var body = new JsonObject
        {
            ["licence"] = licence is { Length: > 0 } ? Convert.ToBase64String(licence) : null,
            // Only sent when there is no licence.
            ["trialMachine"] = licence is { Length: > 0 } ? null : trialMachine,
            ["pages"] = new JsonArray
            {
                new JsonObject { ["mime"] = mime, ["data"] = Convert.ToBase64String(bytes) },
            },
        };

        try
        {
            using var res = await Http.PostAsync(RelayBase + "v1/bill/read",
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
            string text = await res.Content.ReadAsStringAsync();
            JsonObject? json = null;
            try { json = JsonNode.Parse(text) as JsonObject; } catch { }
            if (!res.IsSuccessStatusCode || json?["bill"] is not JsonObject filled)
                return new Result(null, Str(json?["error"])
                    is { Length: > 0 } err
                        ? err
                        : "AI Munim's reader answered " + (int)res.StatusCode + ".");
            return new Result(ToScannedBill(filled, Path.GetFileName(path)), "");
        }
        catch (TaskCanceledException) { return new Result(null, "AI Munim's reader took too long."); }
        catch (HttpRequestException) { return new Result(null, "AI Munim's reader could not be reached - is the internet on?"); }
    }

    // ---------------- JSON -> ScannedBill ----------------

    static string Str(JsonNode? n)
    {
        if (n is not JsonValue v || !v.TryGetValue<string>(out var s)) return "";
        return s.Trim();
    }

    static decimal? Num(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<decimal>(out var d)) return d;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<double>(out var f) && double.IsFinite(f)) return (decimal)f;
        if (v.TryGetValue<string>(out var s) && decimal.TryParse(s.Replace(",", ""), out d)) return d;
        return null;
    }

    public static ScannedBill ToScannedBill(JsonObject j, string fileName, bool fromGarroTo = false)
    {
        var bill = new ScannedBill
        {
            Source = fromGarroTo ? "garroto-data" : "ai",
            FileName = fileName,
            Confidence = fromGarroTo ? 1.0 : 0.9,
        };
        string dt = Str(j["documentType"]);
        bill.DocumentType = dt switch
        {
            "credit_note" => "credit-note",
            "debit_note" => "debit-note",
            "challan" => "delivery-challan",
            _ => "tax-invoice",
        };
        bill.SupplierName = Str(j["supplierName"]);
        bill.SupplierGstin = Str(j["supplierGstin"]).ToUpperInvariant().Replace(" ", "");
        bill.SupplierAddress = Str(j["supplierAddress"]);
        bill.SupplierPhone = Str(j["supplierPhone"]);
        bill.BuyerName = Str(j["buyerName"]);
        bill.BuyerGstin = Str(j["buyerGstin"]).ToUpperInvariant().Replace(" ", "");
        bill.InvoiceNumber = Str(j["invoiceNumber"]);
        bill.InvoiceDate = DateOnly.TryParseExact(Str(j["invoiceDate"]), "yyyy-MM-dd", out var dd)
            ? dd.ToString("yyyy-MM-dd") : "";
        bill.ReverseCharge = Str(j["reverseCharge"]) is "yes" or "no" ? Str(j["reverseCharge"]) : "";
        bill.StatedTotal = Num(j["statedTotal"]);
        if (bill.SupplierGstin.Length >= 2) bill.SupplierStateCode = bill.SupplierGstin[..2];
        bill.Handwritten = j["handwritten"] is JsonValue hv && hv.TryGetValue<bool>(out var hw) && hw;

        // A credit note's lines carry a negative sign.
        if (bill.DocumentType == "credit-note") bill.Sign = -1;

        foreach (var ln in j["lines"] as JsonArray ?? new JsonArray())
        {
            if (ln is not JsonObject o) continue;
            // A row without a description is dropped rather than saved blank.
            string name = Str(o["name"]);
            if (name.Length == 0) continue;
            var line = new ScannedLine
            {
                RawItemName = name,
                Hsn = Str(o["hsn"]),
                BilledQty = Num(o["qty"]) ?? 0m,
                FreeQty = Num(o["freeQty"]) ?? 0m,
                Unit = Str(o["unit"]),
                PurchaseRate = Num(o["rate"]) ?? 0m,
                Mrp = Num(o["mrp"]),
                BatchNo = Str(o["batch"]),
                TaxRate = Num(o["taxRate"]),
                StatedLineTotal = Num(o["amount"]),
            };
            string exp = Str(o["expiry"]);
            // An expiry is taken only as year and month.
            if (Regex.IsMatch(exp, @"^\d{4}-\d{2}$")) line.Expiry = exp;
            // A percentage discount is kept as its own discount step rather than folded
            // into the rate.
            if (Num(o["discountPct"]) is decimal d && d > 0)
            {
                var dg = new ScanDiscount { Kind = "pct", Value = d, Seq = 1 };
                line.Discounts.Add(dg);
                line.Disc1 = dg;
            }
            bill.Lines.Add(line);
        }

        // When no line carries a tax rate, the bill's total tax over its subtotal gives one,
        // taken only when it lies within 0.1 of a known rate.
        if (bill.Lines.All(l => l.TaxRate is null) && Num(j["subTotal"]) is decimal sub && sub > 0)
        {
            decimal tax = (Num(j["cgst"]) ?? 0m) + (Num(j["sgst"]) ?? 0m) + (Num(j["igst"]) ?? 0m);
            if (tax > 0)
            {
                decimal pct = Math.Round(tax / sub * 100m, 2);
                decimal[] levied = [0m, 2.5m, 3m, 5m, 18m, 40m];
                foreach (decimal candidate in levied)
                {
                    if (Math.Abs(pct - candidate) > 0.1m) continue;
                    foreach (var l in bill.Lines) l.TaxRate = candidate;
                    break;
                }
            }
        }

        // Freight, packing and the like become the bill's charges.
        foreach (var c in j["charges"] as JsonArray ?? new JsonArray())
        {
            if (c is not JsonObject o) continue;
            // A charge with no amount, or a zero one, is skipped.
            if (Num(o["amount"]) is not decimal amt || amt == 0) continue;
            bill.Charges.Add(new ScanCharge
            {
                Kind = Str(o["kind"]) is string k && k.Length > 0 && k != "other" ? k : "",
                Label = Str(o["label"]),
                Amount = amt,
            });
        }

        bill.Notes.Add(fromGarroTo
            ? "Read from the bill data the supplier's GarroTo put inside this PDF - exact, nothing guessed."
            : "Read by AI Munim" + (bill.Handwritten ? " from handwriting" : "")
            + ". Check every line against the paper before saving.");
        if (j["arithmetic"] is JsonArray a)
            foreach (var x in a) if (Str(x) is { Length: > 0 } s) bill.Notes.Add("Does not add up on the paper: " + s);
        if (j["unreadable"] is JsonArray un)
        {
            var not = un.Select(Str).Where(s => s.Length > 0).ToList();
            if (not.Count > 0)
                bill.Notes.Add("Could not be read with confidence: " + string.Join(", ", not) + ".");
        }
        if (j["notes"] is JsonArray nt)
            foreach (var x in nt) if (Str(x) is { Length: > 0 } s) bill.Notes.Add(s);

        // RawText is the reader's own answer, so the bill-details editor shows what it saw.
        bill.RawText = j.ToJsonString();

        BillFieldParser.FinishRead(bill);
        return bill;
    }
}
