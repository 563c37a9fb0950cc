/*
 * Checks how a bill reaches a printer or a reader: PrinterSetup saves to printers.json, loads back
 * and picks a printer by kind and paper size; PaperSpec reads a page's paper from JSON;
 * PrinterPaper clamps a size to a driver's limits and plans sheet output; BillShare uploads a PDF
 * for a link; and PdfSelfData embeds JSON in a PDF. Sample PDFs are written and read back with
 * PdfPig.
 */
using Renvivo.GarroTo.Desktop;
using Renvivo.GarroTo.Desktop.BillScan;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace GarroTo.Desktop.Tests;

public class PrintingTests
{
    /// <summary>
    /// Makes a new, uniquely named folder under the system temp path on every call, and the tests
    /// do not delete it.
    /// </summary>
    static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gt-print-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Builds one A4 page carrying the given text in Helvetica, so a reader can find the text
    /// again.
    /// </summary>
    static byte[] OnePagePdf(string text)
    {
        var b = new PdfDocumentBuilder();
        b.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(50, 700), b.AddStandard14Font(Standard14Font.Helvetica));
        return b.Build();
    }

    [Fact]
    public void PrinterSetup_saved_is_loaded_and_a_missing_or_broken_file_chooses_nothing()
    {
        var dir = TempDir();
        Assert.Equal("", PrinterSetup.Load(dir).Printer);
        // Names are trimmed, and null or absent printers read back as empty strings.
        var s = PrinterSetup.FromJson("{\"mode\":\"two\",\"printer\":\" Brother \",\"rollPrinter\":\"TVS\",\"labelPrinter\":null,\"direct\":true}");
        s.Save(dir);
        var back = PrinterSetup.Load(dir);
        Assert.Equal(("two", "Brother", "TVS", "", "", true), (back.Mode, back.Printer, back.RollPrinter, back.LabelPrinter, back.HalfPrinter, back.Direct));
        // With no label printer chosen, LabelTarget falls back to the main printer.
        Assert.Equal("Brother", back.LabelTarget);
        File.WriteAllText(Path.Combine(dir, "printers.json"), "{not json");
        // A broken printers.json loads as no choice, while FromJson on the same text throws.
        Assert.Equal("", PrinterSetup.Load(dir).Printer);
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => PrinterSetup.FromJson("{not json"));
    }

    /// <summary>
    /// Without a kind, 80 by 200 and 120 by 40 pick the roll, 148 by 210 and 210 by 148.4 the half
    /// printer, and A4 or 0 by 0 the sheet; a given kind, in any letter case, wins over size.
    /// </summary>
    [Theory]
    [InlineData(80, null, 200, "Roll")]
    [InlineData(120, null, 40, "Roll")]
    [InlineData(148, null, 210, "Half")]
    [InlineData(210, null, 148.4, "Half")]
    [InlineData(210, null, 297, "Sheet")]
    [InlineData(0, null, 0, "Sheet")]
    [InlineData(210, "roll", 297, "Roll")]
    [InlineData(50, "Label", 25, "Label")]
    [InlineData(210, "half", 297, "Half")]
    public void PrinterFor_chooses_by_kind_then_width_and_height(double w, string? kind, double h, string expected)
    {
        // Each slot is named after its kind, so the expected string shows which slot PrinterFor
        // chose.
        var s = new PrinterSetup { Printer = "Sheet", RollPrinter = "Roll", LabelPrinter = "Label", HalfPrinter = "Half" };
        Assert.Equal(expected, s.PrinterFor(w, kind, h));
        // A printer left unchosen falls back to the main one.
        Assert.Equal("Sheet", new PrinterSetup { Printer = "Sheet" }.PrinterFor(w, kind, h));
    }

    [Theory]
    [InlineData("{\"wMm\":80,\"hMm\":200,\"marginMm\":3,\"kind\":\"roll\"}", 80, 200, 3, "roll")]
    [InlineData("{\"WMm\":210,\"HMm\":297}", 210, 297, 0, null)]
    public void PaperSpec_parses_the_page_paper(string json, double w, double h, double m, string? kind)
    {
        // Both camelCase and PascalCase property names are read; a missing margin is 0 and a
        // missing kind is null.
        var p = PaperSpec.Parse(json)!;
        Assert.Equal((w, h, m, kind), (p.WMm, p.HMm, p.MarginMm, p.Kind));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("{\"wMm\":0,\"hMm\":297}")]
    [InlineData("{\"wMm\":80}")]
    public void PaperSpec_without_a_usable_size_is_no_paper(string? json) => Assert.Null(PaperSpec.Parse(json));

    [Fact]
    public void Fit_clamps_to_the_printer_and_leaves_unknown_limits_alone()
    {
        var lim = new PrinterPaper.Limits { MinWMm = 25, MaxWMm = 104, MaxHMm = 3000 };
        // 120 by 5000 is cut to the maxima of 104 by 3000; 20 by 10 is raised to the 25 minimum
        // width, and the height, having no minimum, stays 10.
        Assert.Equal((104.0, 3000.0), PrinterPaper.Fit(120, 5000, lim));
        Assert.Equal((25.0, 10.0), PrinterPaper.Fit(20, 10, lim));
        // Limits that state only the loaded paper, or no limits at all, leave the size unchanged.
        Assert.Equal((120.0, 5000.0), PrinterPaper.Fit(120, 5000, new PrinterPaper.Limits { PaperWMm = 80 }));
        Assert.Equal((120.0, 5000.0), PrinterPaper.Fit(120, 5000, null));
    }

    [Fact]
    public void Plan_places_a_sheet_label_on_tray_paper_only_where_the_driver_lacks_it()
    {
        var a4Only = new PrinterPaper.Limits { MaxWMm = 216, MaxHMm = 356, Forms = { (210, 297) }, PaperWMm = 210, PaperHMm = 297 };
        // An A5 label on A4 tray paper with a 5 mm margin: left (210-148)/2+5 = 36, bottom 297-210+5 = 92.
        Assert.Equal(new PrinterPaper.SheetPlan(210, 297, false, "@page{size:210mm 297mm;margin:5mm 36mm 92mm 36mm;}"),
            PrinterPaper.Plan(148, 210, 5, a4Only));
        // Both 210 x 297 and 297 x 210 are A4, which the driver knows: no page rule.
        Assert.Equal(new PrinterPaper.SheetPlan(210, 297, false, null), PrinterPaper.Plan(210, 297, 5, a4Only));
        // The landscape 297 by 210 plans as 210 by 297 with the flag set and still no page rule.
        Assert.Equal(new PrinterPaper.SheetPlan(210, 297, true, null), PrinterPaper.Plan(297, 210, 5, a4Only));
        // An A4 landscape label 297 wide on tray paper 210 wide is refused the rule.
        var a5Only = new PrinterPaper.Limits { MaxWMm = 216, MaxHMm = 356, Forms = { (148, 210) }, PaperWMm = 210, PaperHMm = 297 };
        Assert.Equal(new PrinterPaper.SheetPlan(210, 297, true, null), PrinterPaper.Plan(297, 210, 5, a5Only));
        // An 80 x 200 label is no sheet and keeps its fitted size.
        Assert.Equal(new PrinterPaper.SheetPlan(72, 200, false, null),
            PrinterPaper.Plan(80, 200, 3, new PrinterPaper.Limits { MaxWMm = 72, MaxHMm = 3000 }));
    }

    [Fact]
    public async Task BillShare_returns_an_address_that_serves_the_same_pdf()
    {
        // The share service address comes from RENVIVO_BILLSHARE_URL; the returned link must start
        // with it and serve back the very bytes uploaded.
        var baseUrl = Environment.GetEnvironmentVariable("RENVIVO_BILLSHARE_URL");
        Assert.False(string.IsNullOrEmpty(baseUrl), "test.sh sets RENVIVO_BILLSHARE_URL to the stand-in");
        var path = Path.Combine(TempDir(), "bill.pdf");
        File.WriteAllBytes(path, OnePagePdf("Bill 42"));

        var shared = await BillShare.UploadAndLink(path, "Bill 42.pdf", "GT-TEST-1", "MC-1", "Shop", "120.00");
        Assert.True(shared.Ok, shared.Error);
        Assert.StartsWith(baseUrl!.TrimEnd('/'), shared.Url);
        using var http = new HttpClient();
        Assert.Equal(File.ReadAllBytes(path), await http.GetByteArrayAsync(shared.Url));

        // A refusal comes back as the service's reason, not an exception.
        var refused = await BillShare.UploadAndLink(path, "", null, "MC-1", "Shop", "120.00");
        Assert.False(refused.Ok);
        Assert.Contains("registered", refused.Error);
    }

    [Fact]
    public void PdfSelfData_Embed_leaves_a_pdf_that_opens_and_carries_the_bill()
    {
        var path = Path.Combine(TempDir(), "bill.pdf");
        File.WriteAllBytes(path, OnePagePdf("Bill 42"));
        // The JSON holds an ampersand and non-ASCII text, so it must come back byte for byte as
        // UTF-8.
        const string data = "{\"billNo\":42,\"party\":\"Ramesh & Sons\",\"note\":\"₹ café\"}";

        PdfSelfData.Embed(path, data);

        using var doc = PdfDocument.Open(path);
        Assert.Equal(1, doc.NumberOfPages);
        Assert.Contains("Bill 42", doc.GetPage(1).Text);
        // The page and its text survive, and exactly one embedded file, named EmbeddedName, holds
        // the JSON.
        Assert.True(doc.Advanced.TryGetEmbeddedFiles(out var files));
        var file = Assert.Single(files);
        Assert.Equal(PdfSelfData.EmbeddedName, file.Name);
        Assert.Equal(data, System.Text.Encoding.UTF8.GetString(file.Bytes.ToArray()));
    }
}
