using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvivo.GarroTo.Desktop;

/// <summary>
/// Whether this is GarroTo in the shop or GarroTo in Away Mode, and what makes it
/// one. Persisted as <c>away.json</c> in the config folder.
///
/// <b>This file is how "am I away" survives a restart.</b>
/// </summary>
public sealed class AwayState
{
    public const string FileName = "away.json";
    public const string FolderName = "Away";

    /// <summary>
    /// <c>shop</c> by default, <c>home</c> while this computer has the books away.
    /// String rather than a bool so that one spelling is used end to end.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "shop";

    /// <summary>When away mode was switched on here. ISO-8601 UTC, or empty.</summary>
    [JsonPropertyName("takenAt")]
    public string TakenAt { get; set; } = "";

    /// <summary>
    /// When the journal was last merged into the home book.
    /// </summary>
    [JsonPropertyName("lastMerged")]
    public string LastMerged { get; set; } = "";

    /// <summary>What the most recent reconcile said happened, for the status panel.</summary>
    [JsonPropertyName("lastResult")]
    public string LastResult { get; set; } = "";

    /// <summary>
    /// The signed grant, held whole as the shop produced it, rather than
    /// re-serialising its contents, for exactly the reason <see cref="AwayCrypto"/>
    /// gives.
    /// </summary>
    [JsonPropertyName("grant")]
    public SignedGrant? Grant { get; set; }

    [JsonIgnore]
    public bool IsHome => string.Equals(Mode, "home", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public AwayGrant? Live => Grant?.Read();

    private static string PathIn(string configDir) => Path.Combine(configDir, FileName);

    public static AwayState Load(string configDir)
    {
        try
        {
            var path = PathIn(configDir);
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path);
                var state = JsonSerializer.Deserialize<AwayState>(text);
                // A grant this computer's copy of the secret did not sign is not believed.
                if (state != null && AwayCrypto.Verify(state.Grant, AwayCrypto.SecretIn(configDir), DateTime.UtcNow)
                        is GrantCheck.NotOurs or GrantCheck.Malformed) state.Grant = null;
                if (state != null) return state;
            }
        }
        catch (Exception)
        {
            // Fall through to the shop default. The grant is only believed once it
            // has been checked, never because the file exists.
        }

        return new AwayState();
    }

    public void Save(string configDir)
    {
        Directory.CreateDirectory(configDir);
        var path = PathIn(configDir);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(
            this,
            new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// True when the mode now on disk no longer matches the one the app booted with.
    /// </summary>
    public static bool NeedsRestart(bool bootedHome, AwayState? now) =>
        (now?.IsHome ?? false) != bootedHome;

    public static string FolderIn(string appRoot) => Path.Combine(appRoot, FolderName);

    public static string BooksIn(string appRoot) => Path.Combine(FolderIn(appRoot), "Books");
}

/// <summary>
/// Whether new entries are allowed in Away Mode, and the words for it.
///
/// <b>Never a countdown until the very end.</b> The messages say what still works
/// and what to do, not that a loan has been broken.
/// </summary>
public static class AwayGate
{
    /// <summary>What the gate decided.</summary>
    public enum Verdict
    {
        /// <summary>Fine.</summary>
        Open,

        /// <summary>
        /// The loan has run out. The message says <i>what still works</i>, and why new
        /// entries are paused.
        /// </summary>
        Expired,

        /// <summary>
        /// No valid grant at all.
        /// </summary>
        NoGrant
    }

    public static Verdict Check(AwayState? state, DateTime utcNow)
    {
        // Not away: there is no loan to run out.
        if (state == null || !state.IsHome) return Verdict.Open;

        var grant = state.Live;
        if (grant == null || !grant.IsWellFormed) return Verdict.NoGrant;

        return grant.IsLive(utcNow) ? Verdict.Open : Verdict.Expired;
    }

    /// <summary>
    /// The words for the state.
    /// </summary>
    public static string Message(AwayState? state, DateTime utcNow)
    {
        // Only ever asked when the app is in Away Mode; anywhere else there is nothing
        // to say.
        if (state == null || !state.IsHome) return "";

        var verdict = Check(state, utcNow);
        var daysLeft = state.Live?.DaysLeft(utcNow) ?? 0;
        return MessageFor(verdict, daysLeft);
    }

    /// <summary>
    /// The words for a verdict on its own, separate from <see cref="Message"/> so
    /// they can be checked without a grant.
    /// </summary>
    private static string MessageFor(Verdict v, int daysLeft) => v switch
    {
        Verdict.Open => daysLeft <= 3
            // A countdown appears only in the last few days, when "bring the laptop
            // back" is the instruction a person needs.
            ? "Everything you have entered is safe. This copy goes back to the shop "
                + (daysLeft == 0 ? "today" : $"in {daysLeft} day{(daysLeft == 1 ? "" : "s")}")
                + " — take the laptop to the shop, connect, and press Send to shop."
            : "",

        Verdict.Expired =>
            "Your books, your reports and your export all still work here. New entries are "
            + "paused because this copy was borrowed for a set number of days and they have "
            + "passed. Take the laptop to the shop, connect, and press Send to shop — "
            + "everything you entered goes across and you can borrow it again.",

        Verdict.NoGrant =>
            "Your books and reports are all still here to read and to export. This copy has "
            + "no valid permission from the shop counter, so new entries are paused. Connect "
            + "to the shop counter to sort it out — nothing you have entered is lost.",

        _ => ""
    };
}
