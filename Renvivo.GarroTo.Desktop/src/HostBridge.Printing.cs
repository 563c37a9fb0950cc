/*
 * The small printing helpers HostBridge's print paths share: the names of printers that write to a
 * file, a printer's summary for a phone, the error box for a print dialog that would not open, and
 * the plain failure reply.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;

namespace Renvivo.GarroTo.Desktop;

public partial class HostBridge
{
    /// <summary>
    /// Parts of the names of printers that write to a file (and so ask for a file name) rather than
    /// put ink on paper: "Microsoft Print to PDF", "Adobe PDF", "Microsoft XPS Document Writer",
    /// "OneNote (Desktop)".
    /// </summary>
    private static readonly string[] FileBoundPrinters = { "PDF", "XPS", "OneNote" };

    /// <summary>
    /// One printer for the phone: its name, whether the shop chose it or it is the fallback, and
    /// whether it is installed here and could take a job. A name not found is reported as not
    /// installed.
    /// </summary>
    private static object Summary(string name, bool chosen, (List<PrinterRow> Rows, string Default) found)
    {
        var row = found.Rows.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        return new
        {
            name,
            chosen,
            installed = row is not null,
            isDefault = row?.IsDefault ?? false,
            offline = row?.Offline ?? false,
            paused = row?.Paused ?? false,
            writesToFile = WritesToAFile(name ?? ""),
        };
    }

    /// <summary>Tells the user what failed and why, over the main window. Call on the UI thread.</summary>
    private void ShowError(string message, Exception e) =>
        MessageBox.Show(_window, message + Environment.NewLine + Environment.NewLine + e.Message,
            "GarroTo", MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>The plain failure reply: ok false and the reason.</summary>
    private string Fail(string error) =>
        JsonSerializer.Serialize(new { ok = false, error }, LicenceJsonOptions);
}
