/*
 * Where this computer keeps the program's own files (settings, logs, cache), and the one way logs are
 * appended. RENVIVO_DATA_DIR moves all of them to one folder for QA.
 */
using System.Security.Cryptography;
using System.Text;

namespace Renvivo.GarroTo.Desktop;

public static class AppPaths
{
    /// <summary>The user's local application data folder, or RENVIVO_DATA_DIR when it is set.</summary>
    public static string Root => Environment.GetEnvironmentVariable("RENVIVO_DATA_DIR") is { Length: > 0 } qa
        ? qa
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarroTo");

    public static string ConfigDir => Path.Combine(Root, "config");
    public static string LogsDir => Path.Combine(Root, "logs");
    public static string CacheDir => Path.Combine(Root, "cache");

    /// <summary>A short tag for one install folder: the same folder always gives the same tag.</summary>
    public static string InstallTag(string appRoot)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.GetFullPath(appRoot).TrimEnd('\\', '/').ToUpperInvariant())))[..8];
}

public static class LogFile
{
    /// <summary>Append text to a log file, making its folder first.</summary>
    public static void Append(string path, string text, Encoding? encoding = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.AppendAllText(path, text, encoding ?? Encoding.UTF8);
    }
}
