namespace Renvivo.Licensing.Domain;

/// <summary>
/// What the support ladder has decided about a licence on a given day. Recomputed rather than stored, because
/// calendar dates change under it and nothing writes a record when 30 April becomes 2 May.
/// </summary>
/// <param name="CanUseSoftware">False only once the ladder has reached its last rung.</param>
/// <param name="CanCreateEntries">False only once billing itself has stopped.</param>
/// <param name="CanReceiveUpdates">True until the support expiry date has passed.</param>
/// <param name="IsSupportEntitled">Whether a support call is simply expected to be answered.</param>
public sealed record LicenceStatus(
    bool CanUseSoftware,
    bool CanCreateEntries,
    bool CanReceiveUpdates,
    bool IsSupportEntitled,
    SupportState SupportState,
    int DaysUntilSupportExpiry,
    DateOnly SupportExpiresOn,
    bool RequiresReactivationFee,
    /// <summary>
    /// The words shown to the customer. One date, no acronyms.
    /// </summary>
    string CustomerMessage,
    /// <summary>
    /// The features this licence carries today: the licence's own features, less the server-backed ones once
    /// support has expired. See <see cref="EditionCatalog.ServerBackedFeatures"/>.
    /// </summary>
    IReadOnlySet<string> AvailableFeatures,
    /// <summary>
    /// Which rung of the support ladder the customer is on, so the screen can show the Grace banner and the
    /// contact buttons without recomputing.
    /// </summary>
    LadderStage Stage,
    /// <summary>
    /// Whether correcting or deleting an entry is allowed. True on the first two rungs, false once the ladder
    /// reaches the edit stage.
    /// </summary>
    bool CanEditOrDelete,
    /// <summary>
    /// Whether the deeper features may still be written. Follows the same rungs as <see cref="CanEditOrDelete"/>;
    /// editions that never leave the first rung always keep it.
    /// </summary>
    bool SilverFeaturesWritable,
    /// <summary>
    /// Users added on top of the edition's included count; none once billing has stopped.
    /// </summary>
    int ExtraUsersAllowed,
    Edition EffectiveEdition,
    /// <summary>
    /// How many companies the customer may keep. Taken from the edition, not stored on the licence.
    /// </summary>
    int MaxCompanies);

/// <summary>
/// The support ladder and everything derived from it. A pure function of a licence and a date: no clock,
/// no file I/O and no server calls, which is what lets the test suite run years of ladder movement on a desk.
///
/// <para>
/// On editions where AMC is mandatory, support lapsing moves the licence through the Grace → NoEdits → Stopped
/// <see cref="LadderStage"/> markers; billing stops on the last rung. Editions where AMC is optional stay on
/// <see cref="LadderStage.Full"/> and only move through the <see cref="SupportState"/> values.
/// </para>
///
/// <para>
/// <b>Renewal rules, made mechanical.</b> Pay on or before the due date and the customer gets <b>thirteen</b> months
/// running on from the old due date. On an AMC-mandatory edition, pay within <see cref="LateRenewalContinuesMonths"/>
/// months after it and the twelve months still run on from the old due date. Otherwise a payment buys a fresh
/// twelve months from the payment date. See <see cref="ComputeRenewalExpiry"/>.
/// </para>
/// </summary>
public static class LicencePolicy
{
    /// <summary>How long ahead of expiry to start talking about it. Does not stop anything.</summary>
    /// <remarks>
    /// A client-side presentation threshold only: it decides when to show the "expiring soon" warning and the
    /// renewal prompt, it does not stop or remove anything.
    /// </remarks>
    public const int ReminderWindowDays = 30;

    /// <summary>
    /// After this many months without support, the licence counts as long lapsed and the next payment carries a
    /// reactivation fee.
    /// </summary>
    public const int ReactivationAfterMonths = 24;

    /// <summary>How many days an activated install may run offline with no contact at all.</summary>
    public const int OfflineGraceDays = 45;

    /// <summary>
    /// The support ladder, in days from <see cref="LicencePayload.SupportExpiresOn"/>, for editions where
    /// <see cref="EditionSpec.AmcMandatory"/> is true. Block arithmetic against the date, as everything else is —
    /// no timers, nothing that depends on the app running on the day the boundary falls. Basic (AMC optional) uses
    /// a single Active → Lapsed → LongLapsed path instead; see <see cref="StageOf"/>.
    /// </summary>
    public const int LadderGraceDays   = 14;
    public const int LadderNoEditDays  = 28; // billing stops after this point

    /// <summary>Bonus days added when the customer renews on or before the due date — 13 months for 12.</summary>
    public const int EarlyRenewalBonusDays = 30;

    /// <summary>
    /// How many months after the due date a late payment on an AMC-mandatory edition still runs on from the old
    /// due date rather than from the payment date.
    /// </summary>
    public const int LateRenewalContinuesMonths = 6;

    /// <summary>
    /// Where the ladder stands today. Basic skips the ladder entirely — its support lapses simply and everything it
    /// sold keeps working — so it always reports <see cref="LadderStage.Full"/>; there is no mid-ladder Basic state.
    /// </summary>
    public static LadderStage StageOf(LicencePayload lic, DateOnly today)
    {
        // AMC-optional editions (Basic) do not run the ladder — see StageOf's doc comment.
        if (!lic.AmcMandatory)
            return LadderStage.Full;

        var daysLapsed = today.DayNumber - lic.SupportExpiresOn.DayNumber;
        if (daysLapsed <= 0)              return LadderStage.Full;
        if (daysLapsed <= LadderGraceDays) return LadderStage.Grace;
        if (daysLapsed <= LadderNoEditDays) return LadderStage.NoEdits;
        return LadderStage.Stopped;
    }

    /// <summary>
    /// Build everything the rest of the app reacts to. The mapping from support state to concrete ability lives
    /// here and nowhere else.
    /// </summary>
    /// <remarks>
    /// The messages avoid pointing blame at the customer and use "support" and "corrections" rather than jargon.
    /// </remarks>
    public static LicenceStatus Evaluate(LicencePayload lic, DateOnly today)
    {
        var daysLeft     = lic.SupportExpiresOn.DayNumber - today.DayNumber;
        var monthsLapsed = daysLeft >= 0 ? 0 : (int)Math.Floor(-daysLeft / 30.44);

        SupportState state;
        if (daysLeft >= ReminderWindowDays)
            state = SupportState.Active;
        else if (daysLeft >= 0)
            state = SupportState.ExpiringSoon;
        else
            state = monthsLapsed >= ReactivationAfterMonths ? SupportState.LongLapsed : SupportState.Lapsed;

        var stage   = StageOf(lic, today);
        var edition = lic.Edition;

        var billingOpen = stage is not LadderStage.Stopped;
        var editsOpen   = stage is LadderStage.Full or LadderStage.Grace;
        var silverWritable = stage is LadderStage.Full or LadderStage.Grace;
        var maxCompanies = EditionCatalog.Get(edition).MaxCompanies;
        var extraUsers  = EditionCatalog.EntitledExtraUsers(edition, lic.ExtraUsers);

        int entitledUsers;
        if (stage is LadderStage.Full or LadderStage.Grace)
            entitledUsers = extraUsers;
        else if (stage is LadderStage.NoEdits)
            entitledUsers = extraUsers;
        else
            entitledUsers = 0;

        var updatesWithinDate = state is SupportState.Active or SupportState.ExpiringSoon;

        var available = new HashSet<string>(lic.Features);
        if (!updatesWithinDate)
        {
            available.RemoveWhere(f => EditionCatalog.ServerBackedFeatures.Contains(f));
        }

        var message = state switch
        {
            SupportState.Active =>
                $"Updates and support active until {lic.SupportExpiresOn:dd MMM yyyy}.",

            SupportState.ExpiringSoon =>
                $"Your updates and support end on {lic.SupportExpiresOn:dd MMM yyyy} " +
                $"({daysLeft} day{(daysLeft == 1 ? "" : "s")} left). " +
                $"RENEW ON OR BEFORE THAT DATE AND YOU GET AN EXTRA MONTH — cover to {ComputeRenewalExpiry(lic.SupportExpiresOn, today, lic.AmcMandatory):dd MMM yyyy}, " +
                "thirteen months for the price of twelve. Renewing keeps GST rate changes, return-format updates and support coming.",

            SupportState.Lapsed when !lic.AmcMandatory =>
                $"Your software continues to work and your data is safe. Updates and support " +
                $"ended on {lic.SupportExpiresOn:dd MMM yyyy}, so GST rates and return formats " +
                "are no longer being updated. Renew for 365 days from the date you pay.",

            SupportState.LongLapsed when !lic.AmcMandatory =>
                $"Your software continues to work and your data is safe. Updates stopped on {lic.SupportExpiresOn:dd MMM yyyy} " +
                $"({monthsLapsed} months ago), so GST rates " +
                "and return formats are no longer being updated. Renew whenever you like — it runs 365 days from the day you pay, " +
                "and you are not charged for the time you were away.",

            _ => null!,
        } ?? (stage switch
        {
            LadderStage.Grace =>
                $"Your {EditionCatalog.Get(edition).DisplayName} support ended on {lic.SupportExpiresOn:dd MMM yyyy}. Everything is still working. " +
                $"Billing stops {LadderNoEditDays - (today.DayNumber - lic.SupportExpiresOn.DayNumber) + 1} " +
                "days from now if it is not renewed — call RENVIVO. Renewing now still runs " +
                $"your year on from {lic.SupportExpiresOn:dd MMM yyyy}, so every day you wait " +
                "is a day of cover you have paid for and not used. If you would rather not renew, ask about moving to Basic: billing then never stops.",

            LadderStage.NoEdits =>
                $"Your {EditionCatalog.Get(edition).DisplayName} support ended on {lic.SupportExpiresOn:dd MMM yyyy}. You can still make new bills, but " +
                "corrections and deletions have stopped. Billing itself stops in "
                + $"{LadderNoEditDays - (today.DayNumber - lic.SupportExpiresOn.DayNumber) + 1} " +
                "days. Renew to restore everything, or ask about moving to Basic — on Basic billing never stops.",

            _ =>
                $"Your {EditionCatalog.Get(edition).DisplayName} subscription expired on {lic.SupportExpiresOn:dd MMM yyyy} and billing has stopped. " +
                "Nothing has been deleted — you can still view, print, export and back up everything. Two ways to start billing again: renew your " +
                $"{EditionCatalog.Get(edition).DisplayName}, or ask your dealer to move you to Basic — a one-time licence that never expires, with 12 months of " +
                "updates and support included. Your books are untouched either way.",
        });

        return new LicenceStatus(
            CanUseSoftware:          billingOpen,
            CanCreateEntries:        billingOpen,
            CanReceiveUpdates:       updatesWithinDate,
            IsSupportEntitled:       updatesWithinDate,
            SupportState:            state,
            DaysUntilSupportExpiry:  daysLeft,
            SupportExpiresOn:        lic.SupportExpiresOn,
            RequiresReactivationFee: state == SupportState.LongLapsed,
            CustomerMessage:         message,
            AvailableFeatures:       available,
            Stage:                   stage,
            CanEditOrDelete:         editsOpen,
            SilverFeaturesWritable:  silverWritable,
            ExtraUsersAllowed:       entitledUsers,
            EffectiveEdition:        edition,
            MaxCompanies:            maxCompanies
        );
    }

    // ---------------- the arithmetic, worked out in full ----------------

    /// <summary>
    /// What happens to the expiry when the customer pays. The rules, in the order they are applied:
    /// <list type="number">
    /// <item><description>On or before the due date → one extra month (13 months) from the expiry date, whatever the payment date.</description></item>
    /// <item><description>On an AMC-mandatory edition, after the due date but still within <see cref="LateRenewalContinuesMonths"/> of it → twelve months from the old expiry, NOT from the payment date.</description></item>
    /// <item><description>Otherwise → twelve months from the payment date, i.e. the ordinary rule.</description></item>
    /// </list>
    /// </summary>
    public static DateOnly ComputeRenewalExpiry(DateOnly previousExpiry, DateOnly paymentDate, bool amcMandatory)
    {
        if (paymentDate <= previousExpiry)
            return previousExpiry.AddDays(395); // paid on time → thirteen months cover

        // Continuous cover carries the twelve-month entitlement forward from the due date. Past that window the
        // lapsed period counts: twelve months from the payment date.
        // Basic has no chain (AMC optional), so any late payment is a fresh twelve months from the payment date.
        return amcMandatory && paymentDate <= previousExpiry.AddMonths(6)
            ? previousExpiry.AddDays(365)
            : paymentDate.AddDays(365);
    }

    /// <summary>
    /// The words a staff member reads on the phone, kept beside the date calculation so the two cannot drift
    /// apart.
    /// </summary>
    public static string RenewalExplanation(DateOnly previousExpiry, DateOnly paymentDate, bool amcMandatory)
    {
        if (paymentDate <= previousExpiry)
            return "Paid on or before the due date — ONE EXTRA MONTH included, 13 months in " +
                   $"all, running on from {previousExpiry:dd MMM yyyy}.";

        if (amcMandatory && paymentDate <= previousExpiry.AddMonths(LateRenewalContinuesMonths))
            return $"Paid after the due date of {previousExpiry:dd MMM yyyy}. Cover is continuous, " +
                   "so the twelve months run on from that date and the lapsed period is not added back. " +
                   "SAY THIS DATE TO THE CUSTOMER BEFORE TAKING THE MONEY.";

        return $"Twelve months from the payment date ({paymentDate:dd MMM yyyy}).";
    }

    /// <summary>
    /// Work out the licence an upgrade produces. Pure: nothing is saved and no server is involved, so the dealer
    /// can be shown the result before they confirm.
    /// </summary>
    /// <remarks>
    /// The licence id and the activation code carry over unchanged; only what the install is entitled to do changes.
    /// </remarks>
    public static LicencePayload ApplyUpgrade(LicencePayload current, Edition newEdition, DateOnly paymentDate)
    {
        var spec = EditionCatalog.Get(newEdition);

        // Upgrading a lapsed customer starts them on a fresh twelve months from what they pay; upgrading one whose
        // support is still running leaves that support running, so nobody loses days by changing edition.
        var supportExpiresOn = paymentDate <= current.SupportExpiresOn
            ? current.SupportExpiresOn
            : paymentDate.AddDays(365);

        return current with
        {
            Edition         = newEdition,
            MaxCompanies    = spec.MaxCompanies,
            MaxUsers        = spec.MaxUsers,
            MaxActivations  = spec.MaxActivations,
            // A customer keeps the larger of their current extra users and the new edition's count.
            ExtraUsers      = Math.Max(current.ExtraUsers, spec.ExtraUsers),
            AmcMandatory    = spec.AmcMandatory,
            UsageExpiresOn  = spec.AmcMandatory ? supportExpiresOn : null,
            SupportExpiresOn = supportExpiresOn,
            // The new edition's features replace the old ones rather than joining them.
            Features        = spec.Features.ToArray(),
        };
    }

    /// <summary>
    /// Work out the licence a renewal produces, per the renewal rules in
    /// <see cref="ComputeRenewalExpiry"/>.
    /// </summary>
    public static LicencePayload ApplyRenewal(LicencePayload current, DateOnly paymentDate)
    {
        var newExpiry = ComputeRenewalExpiry(current.SupportExpiresOn, paymentDate, current.AmcMandatory);
        return current with
        {
            SupportExpiresOn = newExpiry,
            // Usage only runs out on editions where AMC is mandatory.
            UsageExpiresOn   = current.AmcMandatory ? newExpiry : null,
        };
    }

    /// <summary>
    /// Moves a customer from any paid edition down to Basic. The new support expiry follows the ordinary renewal
    /// rules for an AMC-optional edition. No licence id or activation code changes, so the install keeps checking
    /// in with its original identity.
    /// </summary>
    public static LicencePayload ApplyDowngradeToBasic(LicencePayload current, DateOnly paymentDate)
    {
        var spec = EditionCatalog.Get(Edition.Basic);
        return current with
        {
            Edition          = Edition.Basic,
            MaxCompanies     = spec.MaxCompanies,
            MaxUsers         = spec.MaxUsers,
            MaxActivations   = spec.MaxActivations,
            AmcMandatory     = false,
            UsageExpiresOn   = null,
            SupportExpiresOn = ComputeRenewalExpiry(current.SupportExpiresOn, paymentDate, false),
            // A clean Basic set, not current ∪ Basic.Features: union would keep any extra feature the outgoing
            // edition carried. Extra users are stripped by the same reasoning.
            Features         = spec.Features.ToArray(),
            ExtraUsers       = 0,
        };
    }

    /// <summary>
    /// Add users on top of those already on the licence. Users are only ever added.
    /// </summary>
    public static LicencePayload ApplyAddExtraUsers(LicencePayload current, int add)
    {
        if (add < 0) throw new ArgumentOutOfRangeException(nameof(add), "Users are only ever added.");
        return current with { ExtraUsers = current.ExtraUsers + add };
    }
}
