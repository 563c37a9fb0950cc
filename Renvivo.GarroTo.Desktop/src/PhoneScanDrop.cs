/*
 * Takes a base64 bill upload, checks its size, encoding and file type, and stores it in a
 * caller-given folder under a random hex name, which it returns as the token. Each Save first
 * prunes anything older than an hour, so the folder clears itself only while uploads keep
 * arriving. Resolve turns a token back into a path only if the token has the exact shape Save
 * produces and the file still exists. Discard deletes through Resolve, so it can reach no other
 * file.
 */
using System.IO;

namespace Renvivo.GarroTo.Desktop;

// Where a phone-photographed bill comes in, and how long it waits there. What lands here is checked by its magic numbers and
// held to 25 MB, and it waits an hour at most. The main counter keeps the bill and hands back only an unguessable leaf name;
// a name we did not write never becomes a file we read.
public static class PhoneScanDrop
{
    /// <summary>
    /// That is 26,214,400 bytes; both the early estimate and the decoded length are checked against
    /// it.
    /// </summary>
    public const long MaxBytes = 25 * 1024 * 1024;                                                                 // one bill/letter: generous for a photo, small for a queue that waits

    private static readonly TimeSpan KeepFor = TimeSpan.FromHours(1);
    /// <summary>
    /// Matches exactly what Save writes: 32 lowercase hex digits from Guid format "N" plus one of
    /// Sniff's three types. Separators, ".." and leftover .part files never match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TokenShape =
        new(@"^[0-9a-f]{32}\.(pdf|png|jpg)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static string DefaultFolder => Path.Combine(AppPaths.CacheDir, "phone-scans");

    // Decodes and keeps an incoming file. The name is a GUID's worth of hex plus the type Sniff found: one path inside folder
    // that no phone chooses.
    public static (string? Token, string Error) Save(string folder, string? base64)
    {
        if (string.IsNullOrEmpty(base64))
            return (null, "The bill did not come across. Send it again.");
        // Four base64 characters carry at most three bytes, and the +3 absorbs rounding from
        // padding. A 40,000,000-character body estimates 30,000,000 bytes and is refused as 28 MB
        // without being decoded.
        if (base64.Length / 4 * 3 > MaxBytes + 3)                                                                 // before the bytes exist: a giant body is refused before it is allocated
            return (null, TooBig(base64.Length / 4 * 3));
        byte[] data;
        try { data = Convert.FromBase64String(base64); }
        catch (FormatException) { return (null, "The bill did not come across whole. Send it again."); }
        if (data.Length == 0)
            return (null, "The bill did not come across. Send it again.");
        if (data.Length > MaxBytes)
            return (null, TooBig(data.Length));
        var type = Sniff(data);
        if (type == null)
            return (null, "That file is not a PDF or a photo of a bill. Send the PDF the supplier sent, or a JPG or PNG photo.");
        try
        {
            Directory.CreateDirectory(folder);
            Prune(folder);
            var name = Guid.NewGuid().ToString("N") + "." + type;
            var final = Path.Combine(folder, name);
            var part = final + ".part";
            // A .part file left by a failed move cannot be reached by any token, and a later Prune
            // removes it once it is older than an hour.
            File.WriteAllBytes(part, data);
            File.Move(part, final, overwrite: true);                                                              // never a half-written file under a name to read
            return (name, "");
        }
        catch (IOException) { return (null, "The main counter could not keep the bill (its disk). Try again."); }
        catch (UnauthorizedAccessException) { return (null, "The main counter could not keep the bill (its folder). Try again."); }
    }

    // The only way back in: a leaf name we gave out, still in the folder. The folder is never part of what is accepted.
    public static string? Resolve(string folder, string? token)
    {
        if (string.IsNullOrEmpty(token) || !TokenShape.IsMatch(token))
            return null;
        var full = Path.Combine(folder, token);
        return File.Exists(full) ? full : null;
    }

    public static void Discard(string folder, string? token)
    {
        var full = Resolve(folder, token);
        if (full == null) return;
        try { File.Delete(full); } catch { }
    }

    public static string? Sniff(byte[] b)
    {
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "png";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "jpg";

        // "%PDF-" in the first kilobyte: a real PDF puts it first, but one preceded by a little junk still counts, and a 1 KB
        // ceiling keeps a forged file with the marker far in from passing for one.
        const string Marker = "%PDF-";
        // Scans from offset min(length-5, 1024) down to 0, so the marker may start anywhere in the
        // first 1,025 bytes. Under five bytes the start is negative and nothing is checked.
        for (int i = Math.Min(b.Length - Marker.Length, 1024); i >= 0; i--)
        {
            bool hit = true;
            for (int j = 0; j < Marker.Length; j++) if (b[i + j] != (byte)Marker[j]) { hit = false; break; }
            if (hit) return "pdf";
        }
        return null;
    }

    private static string TooBig(long bytes) =>
        $"That file is {bytes / (1024 * 1024)} MB. Bills up to 25 MB can be read - send the PDF the supplier sent, or a smaller photo.";

    /// <summary>
    /// Deletes by age alone, whatever the file's name. Every failure is swallowed, so a prune
    /// problem never stops the save that called it.
    /// </summary>
    private static void Prune(string folder)
    {
        try
        {
            var now = DateTime.UtcNow;
            foreach (var file in Directory.EnumerateFiles(folder))
                if (now - File.GetLastWriteTimeUtc(file) > KeepFor)
                    try { File.Delete(file); } catch { }
        }
        catch { }
    }
}
