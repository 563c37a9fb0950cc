/*
 * The state records the trial and the registration check keep in more than one place. Each place is
 * one of the licensing library's FileStateAnchor files; the records are read place by place and
 * written to every place at once, and each service seals its own record with StateMac.
 */
using System.Text.Json;
using Renvivo.Licensing.Client;

namespace Renvivo.GarroTo.Desktop;

internal static class StateRecords
{
    /// <summary>One anchor per folder, each a file of the given name, named after its folder.</summary>
    public static IStateAnchor[] InFolders(string fileName, params string[] folders)
        => folders.Select(f => (IStateAnchor)new FileStateAnchor(Path.Combine(f, fileName), f)).ToArray();

    /// <summary>
    /// The record in each place that holds one, in the order of the places. A place that is missing
    /// or empty gives nothing; a place holding text that is not such a record gives null.
    /// </summary>
    public static List<T?> ReadAll<T>(IEnumerable<IStateAnchor> anchors) where T : class
    {
        var found = new List<T?>();
        foreach (var anchor in anchors)
        {
            var json = anchor.Read();
            if (string.IsNullOrWhiteSpace(json)) continue;
            try { found.Add(JsonSerializer.Deserialize<T>(json)); }
            catch (JsonException) { found.Add(null); }
        }
        return found;
    }

    /// <summary>Writes the record to every place; a place that cannot be written is skipped, so the
    /// others still hold it.</summary>
    public static void WriteAll<T>(IEnumerable<IStateAnchor> anchors, T record)
    {
        var json = JsonSerializer.Serialize(record);
        foreach (var anchor in anchors)
        {
            try { anchor.Write(json); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
