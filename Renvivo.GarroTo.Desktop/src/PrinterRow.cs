/*
 * One installed printer as the page sees it: its name and the facts that decide whether a job can go
 * to it unattended.
 */
namespace Renvivo.GarroTo.Desktop;

public sealed class PrinterRow
{
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    public bool Offline { get; set; }
    public bool Paused { get; set; }
    public bool WritesToFile { get; set; }                          // a PDF/XPS writer or the like: it asks for a file name
}
