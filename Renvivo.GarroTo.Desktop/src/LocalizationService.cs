/*
 * The language the page is shown in, remembered in ui-culture.txt in the config folder so a restart
 * does not move it back to English. English is the language until another is chosen.
 */
namespace Renvivo.GarroTo.Desktop;

public static class LocalizationService
{
    private const string DefaultCulture = "en";
    private static string CultureFile => Path.Combine(AppPaths.ConfigDir, "ui-culture.txt");

    /// <summary>Remembers the chosen culture name (e.g. "hi-IN"); a blank name changes nothing.</summary>
    public static void Remember(string culture)
    {
        var name = (culture ?? "").Trim();
        if (name.Length == 0) return;
        Directory.CreateDirectory(AppPaths.ConfigDir);
        File.WriteAllText(CultureFile, name);
    }

    /// <summary>The remembered culture name, or English when none is.</summary>
    public static string Culture
    {
        get
        {
            try
            {
                var name = File.Exists(CultureFile) ? File.ReadAllText(CultureFile).Trim() : "";
                return name.Length > 0 ? name : DefaultCulture;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return DefaultCulture;
            }
        }
    }
}
