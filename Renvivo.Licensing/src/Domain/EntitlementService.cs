namespace Renvivo.Licensing.Domain;

/// <summary>
/// What the entitlement gate says.
/// </summary>
public sealed record EntitlementResult(
    EntitlementVerdict Verdict,
    DateOnly BuildDate,
    DateOnly? SupportExpiresOn,
    string Message)
{
    /// <summary>True unless the gate refuses at launch.</summary>
    public bool Allowed => Verdict == EntitlementVerdict.Allowed;

    /// <summary>True unless the gate refuses writes.</summary>
    public bool MayWrite => Allowed;
}

/// <summary>
/// Support covers the version it was sold inside.
///
/// <para>A version built on or before the end of the support window (plus a
/// short grace) is allowed; a version built after it is refused, with a
/// message pointing the customer back to the previous version or to a
/// renewal. An unregistered install runs on trial terms.</para>
/// </summary>
public static class EntitlementGate
{
    /// <summary>
    /// Days past the end of the support window within which a build is still
    /// covered.
    /// </summary>
    public const int BuildGraceDays = 14;

    /// <param name="buildDate">When the running binary was built.</param>
    /// <param name="licence">The licence record; null = never registered
    /// (trial), which carries no entitlement and so defers to the trial.</param>
    public static EntitlementResult Evaluate(DateOnly buildDate, LicencePayload? licence)
    {
        if (licence is null)
        {
            return new EntitlementResult(
                EntitlementVerdict.Allowed, buildDate, null,
                "Not registered — running on trial terms.");
        }

        var gateDate  = licence.SupportExpiresOn.AddDays(BuildGraceDays);
        var withinWindow = buildDate <= gateDate;

        if (withinWindow)
        {
            return new EntitlementResult(
                EntitlementVerdict.Allowed, buildDate, licence.SupportExpiresOn,
                $"Version of {buildDate:dd MMM yyyy}, covered by support to {licence.SupportExpiresOn:dd MMM yyyy}.");
        }

        return new EntitlementResult(
            EntitlementVerdict.BuildTooNew,
            buildDate,
            licence.SupportExpiresOn,
            $"This version was released on {buildDate:dd MMM yyyy}. Your updates and " +
            $"support cover ended on {licence.SupportExpiresOn:dd MMM yyyy}.\n\n" +
            "Nothing has been changed and nothing has been deleted. Your previous " +
            "version still opens all of your data normally — reinstall it, or renew " +
            "your support to use this one.\n\n" +
            "Call RENVIVO TECHNOLOGY LLP to renew.");
    }
}
