/*
 * "Browse for the licence file": the dialog (Windows only) in which the customer chooses the licence
 * file their dealer sent. The chosen path goes to LicenceInstall.FromFile, with this computer's
 * machine code and the companies in the books, which the window owning the dialog supplies.
 */
using Microsoft.Win32;

namespace Renvivo.GarroTo.Desktop;

public static class LicenceImport
{
    /// <summary>What the window that owns the dialog tells the import about this computer and its books.</summary>
    public interface IHost
    {
        string GetMachineCode();
        List<string> CompanyNamesForLicence();
    }

    public static LicenceImportResult FromFileDialog<TWindow>(TWindow owner, string appDataDir)
        where TWindow : System.Windows.Window, IHost
    {
        if (!OperatingSystem.IsWindows())
            return new LicenceImportResult(false, "Choosing a licence file needs Windows.", "");
        var dialog = new OpenFileDialog
        {
            Title = "Open the licence file sent by RENVIVO",
            Filter = "GarroTo licence (*.lic)|*.lic|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(owner) != true)
            return new LicenceImportResult(false, "", "");
        return LicenceInstall.FromFile(dialog.FileName, appDataDir, owner.GetMachineCode(), owner.CompanyNamesForLicence());
    }
}
