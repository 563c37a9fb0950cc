/*
 * What HostBridge sends the page about the licence and the registration: the two records it
 * serialises (GetLicenceJson, GetRegistrationJson) and the serializer options its licence answers
 * share, which give the page camelCase names.
 */
using System.Text.Json;

namespace Renvivo.GarroTo.Desktop;

public sealed record LicenceInfoDto(
    bool HasLicence,
    string Edition,
    string ShopName,
    string LicenceId,
    string? SupportExpiresOn,
    string SupportState,
    bool CanCreateEntries,
    string[] AvailableFeatures,
    string CustomerMessage,
    bool IsTrial,
    int TrialDaysLeft,
    string? TrialExpiresOn,
    string? TrialStatusLine,
    string? TrialEarliestEntry,
    int TrialDurationDays,
    bool TrialTampered,
    int TrialAnchorsFound,
    bool TrialExpired,
    string EffectiveEdition,
    string Ladder,
    bool CanEditOrDelete,
    bool SilverFeaturesWritable,
    int ExtraUsersAllowed,
    int MaxCompanies,
    int MunimDaily,
    int MunimPlusDaily);

public sealed record RegistrationDto(
    string Stage,
    bool CanCreate,
    bool CanModify,
    bool MachineMatches,
    bool CompanyMatches,
    int SignalsMatched,
    int SignalsIssued,
    int DaysSinceMismatch,
    int DaysLeftInStage,
    string Headline,
    string Detail,
    string MachineCode,
    bool HasLicence,
    string? RegisteredCompany,
    string? RegisteredName,
    string? Edition,
    string? LicenceId,
    string? Gstin,
    string? Address,
    string? Phone,
    string? Email,
    string? SupportThru,
    int MaxComputers,
    int ExtraUsersAllowed,
    int MaxCompanies,
    LicenceCheckin.Dealer? Dealer);

public partial class HostBridge
{
    /// <summary>The options every licence answer to the page is written with.</summary>
    internal static readonly JsonSerializerOptions LicenceJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
