/*
 * The support ladder, renewals, edition changes, the entitlement gate and the edition catalog.
 */
using Renvivo.Licensing.Domain;

/// <summary>
/// Tests LicencePolicy and the catalog it relies on. Evaluate is checked on each rung of the
/// support ladder, ApplyRenewal on its date rules, and the upgrade, downgrade and extra-user
/// changes. EntitlementGate is checked on builds dated after support. All dates are taken relative
/// to Expiry, the Kit sale's support end, so each case is a day offset.
/// </summary>
public class PolicyTests
{
    static readonly DateOnly Expiry = Kit.Sold.AddDays(365);   // 01 Apr 2026

    /// <summary>
    /// Each row is an offset in days from Expiry. For Silver, the ladder is Full up to expiry,
    /// Grace on days 1 to 14, NoEdits on days 15 to 28 and Stopped from day 29. The days-left text
    /// counts to day 29, so day 14 gives 15 days and day 28 gives 1 day. Basic stays Full even 800
    /// days on.
    /// </summary>
    [Theory]
    [InlineData(Edition.Silver, -60, SupportState.Active, LadderStage.Full, true, true, "Updates and support active until 01 Apr 2026.")]
    [InlineData(Edition.Silver, -10, SupportState.ExpiringSoon, LadderStage.Full, true, true, "(10 days left). RENEW ON OR BEFORE THAT DATE AND YOU GET AN EXTRA MONTH — cover to 01 May 2027")]
    [InlineData(Edition.Silver, 1, SupportState.Lapsed, LadderStage.Grace, true, true, "Everything is still working. Billing stops 28 days from now")]
    [InlineData(Edition.Silver, 14, SupportState.Lapsed, LadderStage.Grace, true, true, "Billing stops 15 days from now")]
    [InlineData(Edition.Silver, 15, SupportState.Lapsed, LadderStage.NoEdits, true, false, "corrections and deletions have stopped. Billing itself stops in 14 days")]
    [InlineData(Edition.Silver, 28, SupportState.Lapsed, LadderStage.NoEdits, true, false, "Billing itself stops in 1 days")]
    [InlineData(Edition.Silver, 29, SupportState.Lapsed, LadderStage.Stopped, false, false, "Your Silver subscription expired on 01 Apr 2026 and billing has stopped.")]
    [InlineData(Edition.Gold, 800, SupportState.LongLapsed, LadderStage.Stopped, false, false, "Your Gold subscription expired")]
    [InlineData(Edition.Basic, 1, SupportState.Lapsed, LadderStage.Full, true, true, "Your software continues to work and your data is safe. Updates and support ended on 01 Apr 2026")]
    [InlineData(Edition.Basic, 800, SupportState.LongLapsed, LadderStage.Full, true, true, "Updates stopped on 01 Apr 2026 (26 months ago)")]
    public void Each_rung_of_the_ladder_gives_its_abilities_and_message(
        Edition edition, int daysAfterExpiry, SupportState state, LadderStage stage, bool canBill, bool canEdit, string message)
    {
        var s = LicencePolicy.Evaluate(Kit.Sale(edition), Expiry.AddDays(daysAfterExpiry));
        Assert.Equal(state, s.SupportState);
        Assert.Equal(stage, s.Stage);
        Assert.Equal(canBill, s.CanCreateEntries);
        Assert.Equal(canEdit, s.CanEditOrDelete);
        // Updates come only on or before the expiry day. A reactivation fee applies only when
        // support is long lapsed.
        Assert.Equal(daysAfterExpiry <= 0, s.CanReceiveUpdates);
        Assert.Equal(state == SupportState.LongLapsed, s.RequiresReactivationFee);
        Assert.Contains(message, s.CustomerMessage);
    }

    [Fact]
    public void Lapsed_support_drops_server_features_and_a_stopped_licence_its_extra_users()
    {
        // A Gold sale with one local and one server-backed feature.
        var gold = Kit.Sale(Edition.Gold) with { Features = [EditionCatalog.Billing, EditionCatalog.EInvoicing] };
        Assert.Contains(EditionCatalog.EInvoicing, LicencePolicy.Evaluate(gold, Expiry).AvailableFeatures);
        var grace = LicencePolicy.Evaluate(gold, Expiry.AddDays(1));
        // The day after expiry, EInvoicing is gone, Billing stays, and all 25 extra users remain.
        Assert.Equal([EditionCatalog.Billing], grace.AvailableFeatures);
        Assert.Equal(25, grace.ExtraUsersAllowed);
        // On day 29 the licence stops and its extra users drop to 0.
        Assert.Equal(0, LicencePolicy.Evaluate(gold, Expiry.AddDays(29)).ExtraUsersAllowed);
    }

    [Theory]
    [InlineData(Edition.Silver, -5, "2027-05-01")]    // early: thirteen months from the old expiry
    [InlineData(Edition.Silver, 0, "2027-05-01")]     // on the day: still early
    [InlineData(Edition.Silver, 90, "2027-04-01")]    // late within six months: twelve months from the old expiry
    [InlineData(Edition.Silver, 200, "2027-10-18")]   // later: twelve months from the payment date
    [InlineData(Edition.Basic, 90, "2027-06-30")]     // Basic has no chain: any late payment starts afresh
    public void Renewal_runs_on_from_the_rule_that_applies(Edition edition, int paidDaysAfterExpiry, string newExpiry)
    {
        // Worked numbers: paying 200 days after 01 Apr 2026 is 18 Oct 2026, plus twelve months is
        // 2027-10-18. For Basic, 90 days late is 30 Jun 2026, plus twelve months is 2027-06-30.
        var renewed = LicencePolicy.ApplyRenewal(Kit.Sale(edition), Expiry.AddDays(paidDaysAfterExpiry));
        Assert.Equal(DateOnly.Parse(newExpiry), renewed.SupportExpiresOn);
        // Usage expiry follows support expiry, except for Basic, where it stays null.
        Assert.Equal(edition == Edition.Basic ? null : renewed.SupportExpiresOn, renewed.UsageExpiresOn);
    }

    [Fact]
    public void An_upgrade_keeps_running_support_and_takes_the_new_editions_terms()
    {
        var basic = Kit.Sale(Edition.Basic);
        var gold = LicencePolicy.ApplyUpgrade(basic, Edition.Gold, Expiry.AddDays(-30));
        // Upgrading 30 days before expiry keeps the licence id and both expiry dates. It takes
        // Gold's 25 extra users, its mandatory AMC and its feature set.
        Assert.Equal((Edition.Gold, basic.LicenceId, Expiry, Expiry, 25, true), (gold.Edition, gold.LicenceId, gold.SupportExpiresOn, gold.UsageExpiresOn!.Value, gold.ExtraUsers, gold.AmcMandatory));
        Assert.Equal(EditionCatalog.Get(Edition.Gold).Features.Order(), gold.Features.Order());

        var lapsed = LicencePolicy.ApplyUpgrade(basic, Edition.Silver, Expiry.AddDays(10));
        // An upgrade 10 days after expiry sets support to 375 days past Expiry, which is 365 days
        // from the upgrade date.
        Assert.Equal(Expiry.AddDays(375), lapsed.SupportExpiresOn);
    }

    [Fact]
    public void A_downgrade_to_Basic_gives_a_clean_perpetual_Basic()
    {
        // Five extra users are added first (25+5=30), so the downgrade has to clear them.
        var gold = LicencePolicy.ApplyAddExtraUsers(Kit.Sale(Edition.Gold), 5);
        var basic = LicencePolicy.ApplyDowngradeToBasic(gold, Expiry.AddDays(90));
        Assert.Equal((Edition.Basic, false, null, 0, 1), (basic.Edition, basic.AmcMandatory, basic.UsageExpiresOn, basic.ExtraUsers, basic.MaxCompanies));
        // 455 days is the 90-day delay plus 365, a year from the downgrade date.
        Assert.Equal(Expiry.AddDays(455), basic.SupportExpiresOn);
        Assert.True(basic.IsPerpetualOutright);
        Assert.DoesNotContain(EditionCatalog.Accounting, basic.Features);
        // Basic still bills 1000 days past the old expiry.
        Assert.True(LicencePolicy.Evaluate(basic, Expiry.AddDays(1000)).CanCreateEntries);
    }

    [Fact]
    public void Extra_users_are_only_ever_added()
    {
        var sale = Kit.Sale(Edition.Gold);
        // Gold's 25 plus 2 gives 27. A negative count throws.
        Assert.Equal(27, LicencePolicy.ApplyAddExtraUsers(sale, 2).ExtraUsers);
        Assert.Throws<ArgumentOutOfRangeException>(() => LicencePolicy.ApplyAddExtraUsers(sale, -1));
    }

    [Fact]
    public void The_entitlement_gate_refuses_a_build_made_after_support_and_its_grace()
    {
        var sale = Kit.Sale();
        // With no licence, the gate allows even a build dated 400 days past expiry.
        Assert.True(EntitlementGate.Evaluate(Expiry.AddDays(400), null).Allowed);
        // A build dated exactly BuildGraceDays after expiry may still write. One day later it is
        // BuildTooNew and may not write.
        Assert.True(EntitlementGate.Evaluate(Expiry.AddDays(EntitlementGate.BuildGraceDays), sale).MayWrite);
        var late = EntitlementGate.Evaluate(Expiry.AddDays(EntitlementGate.BuildGraceDays + 1), sale);
        Assert.Equal(EntitlementVerdict.BuildTooNew, late.Verdict);
        Assert.False(late.MayWrite);
        Assert.Contains("Your previous version still opens all of your data", late.Message);
    }

    [Fact]
    public void The_catalog_gives_each_edition_its_features_rank_and_Munim_allowance()
    {
        // Editions in DisplayOrder rank 0 to 3.
        Assert.Equal([0, 1, 2, 3], EditionCatalog.DisplayOrder.Select(EditionCatalog.Rank));
        Assert.DoesNotContain(EditionCatalog.Inventory, EditionCatalog.Get(Edition.Lite).Features);
        Assert.Contains(EditionCatalog.GstReports, EditionCatalog.Get(Edition.Basic).Features);
        Assert.DoesNotContain(EditionCatalog.Accounting, EditionCatalog.Get(Edition.Basic).Features);
        // Silver's features are exactly the shipped set, and no shipped feature needs the server.
        Assert.True(EditionCatalog.Get(Edition.Silver).Features.SetEquals(EditionCatalog.Shipped));
        Assert.Empty(EditionCatalog.Shipped.Intersect(EditionCatalog.ServerBackedFeatures));
        Assert.Equal((true, false), (EditionCatalog.IsPerpetual(Edition.Basic), EditionCatalog.IsPerpetual(Edition.Gold)));
        // Daily Munim allowances are listed in DisplayOrder, and the last edition's Plus allowance
        // is unlimited.
        Assert.Equal([0, 0, 30, 100], EditionCatalog.DisplayOrder.Select(EditionCatalog.MunimDaily));
        Assert.Equal([0, 0, 150, EditionCatalog.MunimUnlimited], EditionCatalog.DisplayOrder.Select(EditionCatalog.MunimPlusDaily));
        // Basic takes a pack code but not a Plus code, Lite takes no pack code, and Gold takes a
        // Plus code.
        Assert.Equal((true, false, false, true), (EditionCatalog.TakesMunimCode(Edition.Basic, MunimGrant.KindPack),
            EditionCatalog.TakesMunimCode(Edition.Basic, MunimGrant.KindPlus), EditionCatalog.TakesMunimCode(Edition.Lite, MunimGrant.KindPack),
            EditionCatalog.TakesMunimCode(Edition.Gold, MunimGrant.KindPlus)));
    }
}
