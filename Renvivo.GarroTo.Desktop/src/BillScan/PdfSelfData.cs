/*
 * The bill's own data carried inside a PDF this program saved: the text the page gives (its bill as
 * JSON) is attached to the PDF as the embedded file garroto-bill.json, so scanning that PDF here
 * opens the same bill. The pages are left as they were.
 */
using System.Text;
using PdfSharp.Pdf.IO;

namespace Renvivo.GarroTo.Desktop.BillScan;

public static class PdfSelfData
{
    public const string EmbeddedName = "garroto-bill.json";

    /// <summary>Attaches the text to the PDF at the path, in place. A PDF that cannot be read throws.</summary>
    public static void Embed(string pdfPath, string text)
    {
        using var source = new MemoryStream(File.ReadAllBytes(pdfPath));
        using var doc = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        using var data = new MemoryStream(Encoding.UTF8.GetBytes(text));
        doc.AddEmbeddedFile(EmbeddedName, data);
        // Written beside it and moved over, so a failed save leaves the PDF as it was.
        var temp = pdfPath + ".tmp";
        doc.Save(temp);
        File.Move(temp, pdfPath, overwrite: true);
    }
}
