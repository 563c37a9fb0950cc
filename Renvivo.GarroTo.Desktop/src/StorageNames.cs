/*
 * The names book files carry on disk: a book is "<stem>.renvivo", or "<stem>.db" where an older file
 * of that name is already there; the file patterns of the books and of their backups.
 */
namespace Renvivo.GarroTo.Desktop;

internal static class StorageNames
{
    /// <summary>The extensions a book file may carry; the first is the one new books get.</summary>
    private static readonly string[] Extensions = { ".renvivo", ".db" };

    /// <summary>The file of the book <paramref name="stem"/> in <paramref name="folder"/>: the one on disk, else a new name.</summary>
    public static string ResolveBook(string folder, string stem)
    {
        foreach (var ext in Extensions)
        {
            var path = Path.Combine(folder, stem + ext);
            if (File.Exists(path)) return path;
        }
        return Path.Combine(folder, stem + Extensions[0]);
    }

    /// <summary>Whether the file is there and opens with this software's book key.</summary>
    public static bool IsOurs(string path) => File.Exists(path) && BookCrypto.IsOurs(path);

    /// <summary>One file pattern per extension, e.g. "RX_*" gives "RX_*.renvivo" and "RX_*.db".</summary>
    public static string[] GlobsFor(string pattern, IEnumerable<string> extensions)
        => extensions.Select(e => pattern + e).ToArray();

    /// <summary>The files in <paramref name="folder"/> matching any of the patterns, each once.</summary>
    public static IEnumerable<FileInfo> Files(string folder, IEnumerable<string> globs)
    {
        var dir = new DirectoryInfo(folder);
        return globs.SelectMany(g => dir.EnumerateFiles(g)).DistinctBy(f => f.FullName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The file patterns of the book copies kept under Backups.</summary>
    public static readonly string[] BackupGlobs = GlobsFor("*", Extensions);
}
