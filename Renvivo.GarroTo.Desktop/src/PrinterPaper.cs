/*
 * Read gathers a printer's physical extents from DeviceCapabilities, and its printable area, forms
 * and current paper from the print queue, into a Limits where zero means not stated. Fit clamps a
 * label size to those extents, and Plan starts from Fit's result. Only a label that is itself a
 * standard sheet size the driver does not list, on tray paper big enough to hold it, gets a CSS
 * @page rule placing it on that paper. Sheets and forms are compared as (short, long) pairs in mm,
 * within 1.5 mm.
 */
using System.Printing;
using System.Runtime.InteropServices;

namespace Renvivo.GarroTo.Desktop;

// What a printer accepts for a label page, and the @page CSS that places a label on a standard sheet. DeviceCapabilities gives
// the physical extremes (DC_MINEXTENT / DC_MAXEXTENT, in tenths of a mm); the queue's PrintCapabilities gives the printable
// area, the known forms and the paper currently chosen.
public static class PrinterPaper
{
    // The standard sheet sizes in mm (short, long): A5, A4, A3, Letter, Legal.
    private static readonly (double ShortMm, double LongMm)[] Sheets =
        { (148, 210), (210, 297), (297, 420), (215.9, 279.4), (215.9, 355.6) };

    public sealed class Limits
    {
        public string Printer { get; set; } = "";
        public double MinWMm { get; set; }                           // per side; 0 = the printer didn't state it
        public double MinHMm { get; set; }
        public double MaxWMm { get; set; }
        public double MaxHMm { get; set; }
        public double PrintableWMm { get; set; }                     // width of the area the printer can print on; 0 = unknown
        public double OriginXMm { get; set; }                        // where printing actually starts on the sheet
        public List<(double ShortMm, double LongMm)> Forms { get; set; } = new();  // the sizes the driver knows, (short, long) in mm
        public double PaperWMm { get; set; }                         // the paper in the print ticket, short side; 0 = unknown
        public double PaperHMm { get; set; }
        /// <summary>
        /// Only the DeviceCapabilities extents make Limits known; queue data alone leaves Fit
        /// returning sizes unchanged.
        /// </summary>
        public bool Known => MinWMm > 0 || MaxWMm > 0;
        // A roll printer: a long minimum length and a maximum length far beyond its width.
        public bool IsContinuousRoll => Known && MinHMm >= 60 && MaxHMm >= MaxWMm * 4;
    }

    public sealed record SheetPlan(double PageWMm, double PageHMm, bool Landscape, string? PageCss);

    public static SheetPlan Plan(double wMm, double hMm, double marginMm, Limits? lim)
    {
        var (gw, gh) = Fit(wMm, hMm, lim);
        var basic = new SheetPlan(gw, gh, Landscape: false, PageCss: null);
        if (lim is null) return basic;

        double sw = Math.Min(wMm, hMm), sh = Math.Max(wMm, hMm);
        bool onSheet(double fw, double fh) => Same(sw, sh, fw, fh);
        // Both 210 x 297 and 297 x 210 match A4. An 80 x 200 label matches no sheet and keeps the
        // fitted size.
        if (!Array.Exists(Sheets, s => onSheet(s.ShortMm, s.LongMm))) return basic;       // a till roll is not a sheet
        bool wantLandscape = wMm > hMm;

        // When the driver knows the sheet (or lists no forms at all), the page is that sheet with no page rule.
        if (lim.Forms.Count == 0 || lim.Forms.Exists(f => onSheet(f.ShortMm, f.LongMm)))
            return new SheetPlan(sw, sh, wantLandscape, null);

        double pw = lim.PaperWMm, ph = lim.PaperHMm;
        if (pw <= 0 || ph <= 0) return new SheetPlan(sw, sh, wantLandscape, null);
        // Compared in the label's own orientation against the tray paper's short side, so an A4
        // landscape label 297 wide on A4 paper 210 wide is refused.
        if (wMm > pw + Slack || hMm > ph + Slack) return new SheetPlan(sw, sh, wantLandscape, null);   // a sheet locked in portrait cannot carry it

        // Otherwise print on the paper in the tray: the label centred across it and sitting at the bottom, plus the margin.
        static string mm(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "mm";
        // Example: an A5 label 148 x 210 on A4 tray paper 210 x 297 with a 5 mm margin gives left
        // (210-148)/2+5 = 36 and bottom 297-210+5 = 92. The rule lists margins in the order top,
        // right, bottom, left.
        double left = Math.Max(0, (pw - wMm) / 2) + marginMm, bottom = Math.Max(0, ph - hMm) + marginMm;
        return new SheetPlan(pw, ph, false, $"@page{{size:{mm(pw)} {mm(ph)};margin:{mm(marginMm)} {mm(left)} {mm(bottom)} {mm(left)};}}");
    }

    private static bool Same(double w, double h, double fw, double fh) => Math.Abs(w - fw) <= Slack && Math.Abs(h - fh) <= Slack;

    // Reads what the printer offers: DeviceCapabilities gives the extremes it physically accepts, and the queue's
    // PrintCapabilities names the printable area, the forms it knows and the paper in its print ticket.
    public static Limits Read(string? printer)
    {
        // About 0.2646 mm per unit, so 793.7 units round to 210.0 mm.
        const double mmPerUnit = 25.4 / 96.0;                           // PrintCapabilities works in 1/96-inch units
        var lim = new Limits { Printer = (printer ?? "").Trim() };
        if (lim.Printer.Length == 0) return lim;
        try
        {
            // With no port, output buffer or DEVMODE, the value comes back as the return: width in
            // the low word and height in the high word, in tenths of a mm, or -1 on failure.
            int min = DeviceCapabilitiesW(lim.Printer, null, DC_MINEXTENT, IntPtr.Zero, IntPtr.Zero);
            int max = DeviceCapabilitiesW(lim.Printer, null, DC_MAXEXTENT, IntPtr.Zero, IntPtr.Zero);
            // The uint cast keeps the high word free of sign extension; 0x0FA00320 reads as 80.0
            // mm wide and 400.0 mm long.
            if (min > 0) { lim.MinWMm = (min & 0xFFFF) / 10.0; lim.MinHMm = ((uint)min >> 16 & 0xFFFF) / 10.0; }
            if (max > 0) { lim.MaxWMm = (max & 0xFFFF) / 10.0; lim.MaxHMm = ((uint)max >> 16 & 0xFFFF) / 10.0; }
        }
        catch (Exception)
        {
            // DeviceCapabilities unavailable; the queue below may still answer.
        }
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(lim.Printer);
            var caps = queue.GetPrintCapabilities();
            var area = caps.PageImageableArea;
            if (area is not null)
            {
                lim.PrintableWMm = Math.Round(area.ExtentWidth * mmPerUnit, 1);
                lim.OriginXMm = Math.Round(area.OriginWidth * mmPerUnit, 1);
            }
            // Each form is stored short side first and rounded to 0.1 mm, so the same size listed
            // in either orientation compares alike in Plan.
            foreach (var m in caps.PageMediaSizeCapability)
                if (m.Width is double w && m.Height is double h && w > 0 && h > 0)
                    lim.Forms.Add((Math.Round(Math.Min(w, h) * mmPerUnit, 1), Math.Round(Math.Max(w, h) * mmPerUnit, 1)));
            // The user's ticket wins over the queue default, so PaperWMm follows the paper
            // currently chosen.
            var ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket;
            if (ticket?.PageMediaSize is { Width: double pw, Height: double ph } && pw > 0 && ph > 0)
            { lim.PaperWMm = Math.Round(Math.Min(pw, ph) * mmPerUnit, 1); lim.PaperHMm = Math.Round(Math.Max(pw, ph) * mmPerUnit, 1); }
        }
        catch (Exception)
        {
            // The spooler answered nothing usable; the limits stay as read so far.
        }
        return lim;
    }

    // Brings a label size within what the printer states it accepts; without stated limits the size stays as it was.
    public static (double W, double H) Fit(double wMm, double hMm, Limits? lim)
    {
        if (lim is null || !lim.Known || wMm <= 0 || hMm <= 0) return (wMm, hMm);
        double w = wMm, h = hMm;
        // Example: a 120 x 5000 label against a maximum of 104 x 3000 becomes 104 x 3000.
        if (lim.MinWMm > 0 && w < lim.MinWMm) w = lim.MinWMm;                 // too narrow: raised to the printer's minimum width
        if (lim.MaxWMm > 0 && w > lim.MaxWMm) w = lim.MaxWMm;                 // the most the head prints across
        if (lim.MaxHMm > 0 && h > lim.MaxHMm) h = lim.MaxHMm;
        return (w, h);
    }

    // DEVCAPS constants (WinGDI.h).
    private const int DC_MINEXTENT = 4;                              // size in tenths of a mm
    private const int DC_MAXEXTENT = 5;
    private const double Slack = 1.5;                                // a sheet a whisker under its true size still counts as that size

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DeviceCapabilitiesW(string device, string? port, int cap, IntPtr output, IntPtr devmode);
}
