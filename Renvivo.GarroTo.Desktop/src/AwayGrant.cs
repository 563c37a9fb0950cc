/*
 * The Away Mode grant: what the shop allows a computer to do while it is away, the grant as
 * carried with its tag (SignedGrant), and what checking one found (GrantCheck).
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvivo.GarroTo.Desktop;

public sealed class AwayGrant
{
    /// <summary>When the grant runs out. ISO-8601 UTC; it travels inside the signed bytes.</summary>
    [JsonPropertyName("expiresAt")]
    public string ExpiresAt { get; set; } = "";

    /// <summary>The expiry reads as a date and time.</summary>
    [JsonIgnore]
    public bool IsWellFormed => Expiry is not null;

    /// <summary>Still before its expiry.</summary>
    public bool IsLive(DateTime utcNow) => Expiry is { } e && utcNow < e;

    /// <summary>Whole days left before the expiry; 0 on its last day and after.</summary>
    public int DaysLeft(DateTime utcNow) => Expiry is { } e && utcNow < e ? (int)(e - utcNow).TotalDays : 0;

    private DateTime? Expiry => DateTime.TryParse(ExpiresAt, CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var e) ? e : null;

    /// <summary>A block of bill numbers handed out for one counter: From..To, Next is the next to use.</summary>
    public sealed class NumberBlock
    {
        public long From { get; set; }
        public long To { get; set; }
        public long Next { get; set; }
    }
}

/// <summary>The grant JSON exactly as signed, and its tag. See <see cref="AwayCrypto"/>.</summary>
public sealed class SignedGrant
{
    [JsonPropertyName("grant")]
    public string Grant { get; set; } = "";

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";

    /// <summary>The grant the carried JSON holds, or null when it does not read as one.</summary>
    public AwayGrant? Read()
    {
        try { return JsonSerializer.Deserialize<AwayGrant>(Grant); }
        catch (Exception) { return null; }
    }
}

/// <summary>What <see cref="AwayCrypto.Verify"/> found.</summary>
public enum GrantCheck { Valid, Missing, Malformed, NotOurs, Expired }
