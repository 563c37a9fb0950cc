/*
 * What the licence check-in with the vendor's server leaves on this computer. Only the saved dealer
 * is read here: dealer.json in the config folder, naming the dealer the licence was issued through.
 * The check-in that writes it is not part of this source, so until one has, there is no saved dealer.
 */
using System.Text.Json;

namespace Renvivo.GarroTo.Desktop;

public static class LicenceCheckin
{
    /// <summary>The dealer the licence was issued through.</summary>
    public sealed record Dealer(string Name, string? Phone);

    /// <summary>The saved dealer, or null when none is saved or the file cannot be read.</summary>
    public static Dealer? SavedDealer(string configDir)
    {
        try
        {
            var path = Path.Combine(configDir, "dealer.json");
            if (!File.Exists(path)) return null;
            var dealer = JsonSerializer.Deserialize<Dealer>(File.ReadAllText(path), JsonSerializerOptions.Web);
            return string.IsNullOrWhiteSpace(dealer?.Name) ? null : dealer;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
