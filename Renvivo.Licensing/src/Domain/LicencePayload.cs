namespace Renvivo.Licensing.Domain;

/// <summary>The signed content of a licence file.</summary>
/// <remarks>
/// CONTRACT: <see cref="LicenceJson.Serialize"/> (camelCase) is the
/// byte-for-byte source of truth for the signature — keep property names and
/// declaration order stable.
/// </remarks>
public sealed record LicencePayload
{
    public string LicenceId { get; init; } = "";
    public Edition Edition { get; init; } = Edition.Basic;
    public string CustomerName { get; init; } = "";
    public string ShopName { get; init; } = "";
    public string? Gstin { get; init; }
    public string? DealerCode { get; init; }
    public int MaxCompanies { get; init; }
    public int MaxUsers { get; init; }
    public int MaxActivations { get; init; }
    public bool AmcMandatory { get; init; }
    public DateOnly IssuedOn { get; init; }

    /// <summary>
    /// Usage deadline. AMC: activation + 365d. Without mandatory AMC: null (never expires).
    /// </summary>
    public DateOnly? UsageExpiresOn { get; init; }

    /// <summary>Support deadline: activation + 365d for every edition.</summary>
    public DateOnly SupportExpiresOn { get; init; }

    /// <summary>Explicit per-licence feature allow-list.</summary>
    public string[] Features { get; init; } = [];

    /// <summary>Signed-payload schema version; a payload that omits it reads as 1.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Machine code, SIGNED. Older licences omit it → null.</summary>
    public string? MachineCode { get; init; }

    /// <summary>Registered company name, SIGNED. Older licences omit it → null.</summary>
    public string? RegisteredCompanyName { get; init; }

    /// <summary>Maintenance (support) period length in days, SIGNED. Older licences omit it → null.</summary>
    public int? SupportDays { get; init; }

    /// <summary>Customer address, SIGNED — display/attribution only. Older licences omit it → null.</summary>
    public string? Address { get; init; }

    /// <summary>Customer phone, SIGNED — display/attribution only. Older licences omit it → null.</summary>
    public string? Phone { get; init; }

    /// <summary>Customer email, SIGNED — display/attribution only. Older licences omit it → null.</summary>
    public string? Email { get; init; }

    /// <summary>
    /// Dealer-entered support/extension ticket or invoice reference, SIGNED —
    /// plain attribution/display. Older licences omit it → null.
    /// </summary>
    public string? IssueRef { get; init; }

    /// <summary>Extra paid users on top of <see cref="MaxUsers"/>.</summary>
    public int ExtraUsers { get; init; }

    /// <summary>True for a Basic or Lite licence without mandatory AMC.</summary>
    public bool IsPerpetualOutright =>
        !AmcMandatory && Edition is Edition.Basic or Edition.Lite;

    /// <summary>Per-install tunnel host; null means local mode.</summary>
    public string? OnlineHost { get; init; }

    /// <summary>Tunnel id belonging to <see cref="OnlineHost"/>.</summary>
    public string? OnlineTunnelId { get; init; }

    /// <summary>Machine token for the tunnel.</summary>
    public string? OnlineTunnelToken { get; init; }

    public static LicencePayload ForNewSale(
        string licenceId, Edition edition, string customerName, string shopName, DateOnly activationDate,
        string? gstin = null, string? dealerCode = null)
    {
        var spec = EditionCatalog.Get(edition);
        return new LicencePayload
        {
            LicenceId = licenceId,
            Edition = edition,
            IssuedOn = activationDate,
            CustomerName = customerName,
            ShopName = shopName,
            Gstin = gstin,
            DealerCode = dealerCode,
            MaxCompanies = spec.MaxCompanies,
            MaxUsers = spec.MaxUsers,
            MaxActivations = spec.MaxActivations,
            ExtraUsers = spec.ExtraUsers,
            AmcMandatory = spec.AmcMandatory,
            // AMC: usage and support share one activation+365d deadline.
            // Without mandatory AMC the usage never expires (null).
            UsageExpiresOn = spec.AmcMandatory ? activationDate.AddDays(365) : null,
            SupportExpiresOn = activationDate.AddDays(365),
            Features = [.. spec.Features],
        };
    }
}
