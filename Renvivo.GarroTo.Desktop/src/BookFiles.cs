using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Renvivo.GarroTo.Desktop
{
    /// <summary>
    /// Where each year, the scanner archive and the shop marker go WITHIN a company's folder.
    /// </summary>
    internal static class BookFiles
    {
        // Stems
        public const string InstanceStem = "instance";
        public const string CompanyStem  = "company";

        public const string CompanyMarker = "company.json";
        public const string FolderMapPrefix = "folder:";
        public const string CompanyKeyHead  = "company:";
        public const string YearMid         = ":fy:";

        private const string YearStemHead = "FY_";
        private const string ScanStemHead = "RX_";

        /// <summary>The company a book key is scoped to, or null for one that is not company based.</summary>
        public static string? CompanyIdOf(string key)
        {
            if (string.IsNullOrEmpty(key) || !key.StartsWith(CompanyKeyHead, StringComparison.Ordinal)) return null;

            int start = CompanyKeyHead.Length;
            int cut   = key.IndexOf(':', start);
            return cut > start ? key[start..cut] : null;
        }

        /// <summary>The year a scoped key belongs to (null for a company book and for instance).</summary>
        public static string? YearOf(string key)
        {
            string? company = CompanyIdOf(key);
            if (company is null) return null;

            int start = CompanyKeyHead.Length + company.Length;
            if (start + YearMid.Length > key.Length) return null;
            if (string.CompareOrdinal(key, start, YearMid, 0, YearMid.Length) != 0) return null;

            int yearStart = start + YearMid.Length;
            int cut  = key.IndexOf(':', yearStart);
            return cut > yearStart ? key[yearStart..cut] : null;
        }

        /// <summary>The table a scoped key names after its year, or null when it names none.</summary>
        public static string? TableOf(string key)
        {
            string? year = YearOf(key);
            if (year is null) return null;

            int rest = key.IndexOf(YearMid, StringComparison.Ordinal) + YearMid.Length + year.Length + 1;
            if (rest >= key.Length) return null;

            int sep = key.IndexOf(':', rest);
            return sep < 0 ? key[rest..] : key[rest..sep];
        }

        public static bool IsScanKey(string key) => string.Equals(TableOf(key), ScanTable, StringComparison.Ordinal);

        public const string ScanTable = "rxscan";
        public static string YearStem(string year) => Stem(YearStemHead, year);
        public static string ScanStem(string year) => Stem(ScanStemHead, year);

        private static string Stem(string head, string year)
        {
            var sb = new System.Text.StringBuilder(head);
            foreach (char c in (year ?? "").Trim())
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');

            string s = sb.ToString();
            if (s.Length > 40) s = s[..40];                 // keep the file names readable
            return s == head ? head + "unnamed" : s;
        }

        /// <summary>The year's own working file.</summary>
        public static string YearPath(string companyFolder, string year)
            => StorageNames.ResolveBook(companyFolder, YearStem(year));

        /// <summary>The year's scanner database.</summary>
        public static string ScanPath(string companyFolder, string year)
            => StorageNames.ResolveBook(companyFolder, ScanStem(year));

        /// <summary>Whether a path is one of THIS software's scanner archives: right name, right marker.</summary>
        public static bool IsScanBook(string path)
            => Path.GetFileName(path).StartsWith(ScanStemHead, StringComparison.OrdinalIgnoreCase)
               && StorageNames.IsOurs(path);

        /// <summary>The shop's own marker and master records.</summary>
        public static string CompanyPath(string companyFolder)
            => StorageNames.ResolveBook(companyFolder, CompanyStem);

        /// <summary>The root instance file, which holds the companies themselves.</summary>
        public static string InstancePath(string booksFolder)
            => StorageNames.ResolveBook(booksFolder, InstanceStem);

        // COMPANY FOLDERS ARE NAMED BY ORDER, NOT BY PERSON.
        /// <summary>"Company_001" style name for a sequence number.</summary>
        public static string FolderName(int seq)
            => "Company_" + seq.ToString("000", CultureInfo.InvariantCulture);

        /// <summary>The next sequence number from a set of existing folder names (so a delete never reuses one).</summary>
        public static int NextSequence(IEnumerable<string> existingFolders)
        {
            int max = 0;
            foreach (string name in existingFolders)
            {
                if (string.IsNullOrEmpty(name)) continue;
                // The digits in a folder name, taken together, are treated as its number.
                if (int.TryParse(new string(name.Where(char.IsDigit).ToArray()), NumberStyles.Integer,
                                 CultureInfo.InvariantCulture, out int n) && n > max) max = n;
            }
            return max + 1;
        }

        /// <summary>Write the marker that names the company a folder belongs to. Best effort: a failure is not fatal.</summary>
        public static void WriteMarker(string folderPath, string companyId, string name)
        {
            try
            {
                string json = JsonSerializer.Serialize(new
                {
                    _what    = "GarroTo company folder. The id is what the software uses; the name is here so a person can tell which shop this folder holds, and is refreshed when the shop is renamed.",
                    id       = companyId,
                    name     = name ?? "",
                    updated  = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                }, new JsonSerializerOptions { WriteIndented = true,
                                               Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                File.WriteAllText(Path.Combine(folderPath, CompanyMarker), json);
            }
            catch { /* cosmetic; the instance file holds the real link */ }
        }

        /// <summary>Read a folder's marker: the company id it belongs to, or name, or null.</summary>
        public static string? ReadMarkerId(string folderPath)   => ReadMarkerField(folderPath, "id");
        public static string? ReadMarkerName(string folderPath) => ReadMarkerField(folderPath, "name");

        private static string? ReadMarkerField(string folderPath, string field)
        {
            try
            {
                string f = Path.Combine(folderPath, CompanyMarker);
                if (!File.Exists(f)) return null;
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(f));
                return doc.RootElement.TryGetProperty(field, out var v) ? v.GetString() : null;
            }
            catch { return null; }
        }

        /// <summary>The file patterns of the scanner archives.</summary>
        public static readonly string[] ScanGlobs = StorageNames.GlobsFor(ScanStemHead + "*", new[] { ".renvivo", ".db" });

        /// <summary>The file patterns of the year books.</summary>
        public static readonly string[] YearGlobs = StorageNames.GlobsFor(YearStemHead + "*", new[] { ".renvivo", ".db" });
    }
}
