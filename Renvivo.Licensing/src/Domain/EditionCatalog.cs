/*
 * Maps each Edition to an EditionSpec in a private dictionary and answers every limit and feature
 * query through Get, which throws KeyNotFoundException for an edition missing from that map. Rank
 * is the position in DisplayOrder, so Lite is 0 and Gold is 3, and an edition absent from that
 * array gets -1. Daily AI allowances come from switches, not from the specs: MunimDaily gives
 * Silver 30 and Gold 100, MunimPlusDaily gives Silver 150 and Gold the MunimUnlimited sentinel -1,
 * and both give 0 to every other edition. TakesMunimCode matches kind by exact, case-sensitive
 * string equality, so Basic accepts "pack" but not "Pack".
 */
using System;
using System.Collections.Generic;

namespace Renvivo.Licensing.Domain;

/// <summary>
/// The resource / feature catalog: per-edition limits, feature sets and
/// daily AI allowances.
/// </summary>
public static class EditionCatalog
{
    /// <summary>
    /// Feature keys are plain strings compared with the default ordinal equality of
    /// HashSet&lt;string&gt;, so a lookup must match these constants exactly, including case.
    /// </summary>
    public const string Billing = "billing";
    public const string Inventory = "inventory";
    public const string GstReports = "gst_reports";
    public const string TradeProfiles = "trade_profiles";
    public const string WhatsAppShare = "whatsapp_share";
    public const string MultiCounter = "multi_counter";
    public const string CloudBackup = "cloud_backup";

    // The Silver additions over Basic.
    public const string Accounting = "accounting";
    public const string PurchaseOrders = "purchase_orders";
    public const string Costing = "costing";

    // Server-backed features.
    public const string EInvoicing = "e_invoicing";
    /// <summary>
    /// No edition's feature set contains these keys or CloudBackup; they appear only in
    /// ServerBackedFeatures, which shares no key with Shipped.
    /// </summary>
    public const string EWayBill = "eway_bill";
    public const string GstrFiling = "gstr_filing";
    public const string WhatsAppApi = "whatsapp_business_api";
    public const string AiBillScan = "ai_bill_scan";
    public const string Gstr2BRecon = "gstr_2b_recon";

    /// <summary>
    /// Every Edition listed in DisplayOrder has an entry here, so Get and IsPerpetual succeed for
    /// all four ranked editions.
    /// </summary>
    private static readonly Dictionary<Edition, EditionSpec> Specs = new()
    {
        // Lite — 1 company, billing, trade profiles and the share surface.
        [Edition.Lite] = new(
            Edition.Lite, "Lite",
            MaxCompanies: 1, MaxUsers: int.MaxValue, MaxActivations: 1,
            AmcMandatory: false,
            Features: new HashSet<string>
            {
                Billing, TradeProfiles, WhatsAppShare
            })
        {
            // Lite and Basic set MaxExtraUsers to 0, so SellsExtraCounters is false for them and
            // EntitledExtraUsers returns only what the row already stores.
            ExtraUsers = 0,
            MaxExtraUsers = 0
        },

        // Basic — 1 company; adds inventory and GST reports over Lite.
        [Edition.Basic] = new(
            Edition.Basic, "Basic",
            MaxCompanies: 1, MaxUsers: int.MaxValue, MaxActivations: 1,
            AmcMandatory: false,
            Features: new HashSet<string>
            {
                Billing, Inventory, GstReports, TradeProfiles, WhatsAppShare
            })
        {
            ExtraUsers = 0,
            MaxExtraUsers = 0
        },

        // Silver — every module, 10 companies, AMC mandatory.
        [Edition.Silver] = new(
            Edition.Silver, "Silver",
            MaxCompanies: 10, MaxUsers: int.MaxValue, MaxActivations: 1,
            AmcMandatory: true,
            Features: new HashSet<string>
            {
                Billing, Inventory, GstReports, TradeProfiles, WhatsAppShare,
                Accounting, PurchaseOrders, Costing, MultiCounter
            })
        {
            // TrialMunimDaily is a const, so its use here, above its declaration, is fixed at
            // compile time to 50 and does not depend on static field initialization order.
            ExtraUsers = 0,
            MaxExtraUsers = TrialMunimDaily,
        },

        // Gold — every module same as Silver, AMC mandatory.
        [Edition.Gold] = new(
            Edition.Gold, "Gold",
            MaxCompanies: TrialMunimDaily, MaxUsers: int.MaxValue, MaxActivations: 1,
            AmcMandatory: true,
            Features: new HashSet<string>
            {
                Billing, Inventory, GstReports, TradeProfiles, WhatsAppShare,
                Accounting, PurchaseOrders, Costing, MultiCounter
            })
        {
            // Gold's 25 acts as the floor in EntitledExtraUsers: a stored 10 yields 25, while a
            // stored 30 yields 30.
            ExtraUsers = 25,
            MaxExtraUsers = TrialMunimDaily,
        },
    };

    /// <summary>The features shipped in the product.</summary>
    public static readonly IReadOnlySet<string> Shipped = new HashSet<string>
    {
        Billing, Inventory, GstReports, TradeProfiles, WhatsAppShare,
        Accounting, PurchaseOrders, Costing, MultiCounter
    };

    public static readonly bool ExtraUsersAvailable = true;

    /// <summary>Ascending display / rank order.</summary>
    public static readonly Edition[] DisplayOrder = { Edition.Lite, Edition.Basic, Edition.Silver, Edition.Gold };

    /// <summary>Ascending rank: the edition's position in <see cref="DisplayOrder"/>.</summary>
    public static int Rank(Edition e) => Array.IndexOf(DisplayOrder, e);

    /// <summary>Daily AI allowance per edition; 0 for every other edition.</summary>
    public static int MunimDaily(Edition e) => e switch
    {
        Edition.Silver => 30,
        Edition.Gold => 100,
        _ => 0
    };

    /// <summary>Editions carrying an AI allowance.</summary>
    public static bool UsesAi(Edition e) => e is Edition.Basic or Edition.Silver or Edition.Gold;

    /// <summary>
    /// Returns the inverse of the spec's AmcMandatory flag, so Lite and Basic give true and Silver
    /// and Gold give false.
    /// </summary>
    public static bool IsPerpetual(Edition e) => !Get(e).AmcMandatory;

    /// <summary>The extra-user allowance for a row: the edition's own
    /// extra-user count, but never below what the row already carries.</summary>
    public static int EntitledExtraUsers(Edition e, int storedOnTheFile)
        => Math.Max(Get(e).ExtraUsers, storedOnTheFile);

    /// <summary>Marks an unlimited daily allowance.</summary>
    public const int MunimUnlimited = -1;

    /// <summary>Trial daily allowance.</summary>
    public const int TrialMunimDaily = 50;

    /// <summary>Whether a ledger-turn kind counts for this edition: Basic
    /// only the pack/pages kinds; Silver and Gold every kind; everything
    /// else: no.</summary>
    public static bool TakesMunimCode(Edition e, string kind) => e switch
    {
        Edition.Basic =>
            kind is "pack" or "pages",
        Edition.Silver or Edition.Gold => true,
        _ => false
    };

    /// <summary>The raised daily allowance: Silver 150, Gold unlimited,
    /// everything else 0.</summary>
    public static int MunimPlusDaily(Edition e) => e switch
    {
        Edition.Silver => 150,
        Edition.Gold => MunimUnlimited,
        _ => 0
    };

    /// <summary>
    /// Each call returns the same EditionSpec instance held in Specs, and its init-only properties
    /// cannot be changed after construction.
    /// </summary>
    public static EditionSpec Get(Edition e) => Specs[e];

    /// <summary>Features whose code runs on the server that owns them.</summary>
    public static readonly IReadOnlySet<string> ServerBackedFeatures = new HashSet<string>
    {
        EInvoicing, EWayBill, GstrFiling, CloudBackup, WhatsAppApi, AiBillScan, Gstr2BRecon  
    };
}
