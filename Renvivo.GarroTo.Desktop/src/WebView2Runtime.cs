using System.IO;

namespace Renvivo.GarroTo.Desktop;

/// <summary>
/// Where the WebView2 runtime carried with the program is to be found.
/// </summary>
internal static class WebView2Runtime
{
    const string FolderName = "WebView2";

    /// The WebView2 folder beside the program, or null when it is not there or holds no
    /// runtime. RENVIVO_WEBVIEW2_DIR, when set, names the folder instead.
    internal static string? BrowserFolder()
    {
        string? overridden = Environment.GetEnvironmentVariable("RENVIVO_WEBVIEW2_DIR");
        if (!string.IsNullOrWhiteSpace(overridden)) return HasRuntime(overridden) ? overridden : null;
        try
        {
            string beside = Path.Combine(AppContext.BaseDirectory, FolderName);
            return HasRuntime(beside) ? beside : null;
        }
        catch { return null; }
    }

    /// The file that actually runs WebView2 - not merely a folder that is there.
    static bool HasRuntime(string dir)
    {
        try { return File.Exists(Path.Combine(dir, "msedgewebview2.exe")); }
        catch { return false; }
    }
}
