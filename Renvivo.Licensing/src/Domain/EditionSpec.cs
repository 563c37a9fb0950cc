/*
 * Holds one edition's fixed limits and feature set as an immutable record, with SellsExtraCounters
 * derived from MaxExtraUsers.
 */
using System.Collections.Generic;

namespace Renvivo.Licensing.Domain;

/// <summary>
/// One edition's hard product limits and capabilities.
/// </summary>
public sealed record EditionSpec(
    Edition Edition,
    string DisplayName,
    int MaxCompanies,
    int MaxUsers,
    int MaxActivations,
    bool AmcMandatory,
    IReadOnlySet<string> Features)
{
    public int ExtraUsers { get; init; }
    /// <summary>
    /// Zero here means no extra users are sold, so SellsExtraCounters is false.
    /// </summary>
    public int MaxExtraUsers { get; init; }

    /// <summary>True when this edition sells extra licensees at all.</summary>
    public bool SellsExtraCounters => MaxExtraUsers > 0;
}
