/*
 * The Munim codes taken on this computer, kept in one JSON file (munim-redeemed.json in the config
 * folder) so that a code is taken once, across restarts. Each entry is sealed with the licensing
 * library's StateMac over its fields: an entry edited by hand still keeps its code from being taken
 * again, but it is no longer listed as a grant by Verified.
 */
using System.Text.Json;
using Renvivo.Licensing.Client;
using Renvivo.Licensing.Domain;

namespace Renvivo.GarroTo.Desktop;

public sealed class MunimRedeemed(string path)
{
    private const string Purpose = "renvivo:munim-taken:v1";

    /// <summary>One code taken on this computer.</summary>
    public sealed record Taken(string Id, string LicenceId, string Kind, int Days, int Questions, DateOnly TakenOn, string Mac);

    /// <summary>Whether the code has been taken here, edited entries included.</summary>
    public bool Has(string grantId) => Load().Any(t => string.Equals(t.Id, grantId, StringComparison.Ordinal));

    /// <summary>Records the code as taken on the given day.</summary>
    public void Add(MunimGrantPayload grant, DateOnly takenOn)
    {
        var all = Load();
        var entry = new Taken(grant.GrantId, grant.LicenceId, grant.Kind, grant.Days, grant.Questions, takenOn, "");
        all.Add(entry with { Mac = StateMac.Compute(Purpose, Parts(entry)) });
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(all));
    }

    /// <summary>The codes taken for this licence whose entries are as this program wrote them.</summary>
    public List<Taken> Verified(string licenceId) => Load()
        .Where(t => string.Equals(t.LicenceId.Trim(), licenceId.Trim(), StringComparison.OrdinalIgnoreCase)
                    && StateMac.Matches(Purpose, t.Mac, Parts(t)))
        .ToList();

    private static string[] Parts(Taken t) =>
        [t.Id, t.LicenceId, t.Kind, t.Days.ToString(), t.Questions.ToString(), StateMac.Iso(t.TakenOn)];

    private List<Taken> Load()
    {
        try
        {
            return File.Exists(path)
                ? (JsonSerializer.Deserialize<List<Taken>>(File.ReadAllText(path)) ?? []).Where(t => t?.Id is not null).ToList()
                : [];
        }
        catch (JsonException) { return []; }
    }
}
