using System;
using System.Collections.Generic;

namespace Renvivo.Licensing.Domain;

/// <summary>One spec per edition: limits, AMC requirement and granted features.</summary>
public sealed record EditionSpec(Edition Edition, string DisplayName, int MaxCompanies, int MaxUsers,
    int MaxActivations, bool AmcMandatory, IReadOnlySet<string> Features)
{
    /// <summary>Extra users (counters) bundled in the base price.</summary>
    public int ExtraUsers { get; init; }
    /// <summary>Extra-user (counter) license slots this edition sells. 0 = the edition does not sell extra users at all.</summary>
    public int MaxExtraUsers { get; init; }
    /// <summary>Whether this edition sells extra users (counters) at all.</summary>
    public bool SellsExtraCounters => MaxExtraUsers > 0;
}

public static class EditionCatalog
{
    // Feature keys the client reads.
    public const string Billing = "billing", Inventory = "inventory", GstReports = "gst_reports",
        TradeProfiles = "trade_profiles", WhatsAppShare = "whatsapp_share", MultiCounter = "multi_counter",
        CloudBackup = "cloud_backup";

    public const string Accounting = "accounting";
    public const string PurchaseOrders = "purchase_orders";
    public const string Costing = "costing";

    // Server-backed feature keys.
    public const string EInvoicing = "e_invoicing";
    public const string EWayBill = "eway_bill";
    public const string GstrFiling = "gstr_filing";
    public const string WhatsAppApi = "whatsapp_business_api";
    public const string AiBillScan = "ai_bill_scan";
    public const string Gstr2BRecon = "gstr_2b_recon";

    /// <summary>
    /// Server-side features (e-invoicing, e-way bill, GSTR filing, cloud backup,
    /// WhatsApp Business API, bill scan, 2B recon).
    /// </summary>
    public static readonly IReadOnlySet<string> ServerBackedFeatures = new HashSet<string>
    {
        EInvoicing, EWayBill, GstrFiling, CloudBackup, WhatsAppApi, AiBillScan, Gstr2BRecon,
    };

    /// <summary>Features the client ships with.</summary>
    public static readonly IReadOnlySet<string> Shipped = new HashSet<string>
    {
        Billing, Inventory, GstReports, TradeProfiles, WhatsAppShare, MultiCounter,
        Accounting, PurchaseOrders, Costing,
    };

    /// <summary>Extra-user (+1 counter) SKU availability.</summary>
    public static readonly bool ExtraUsersAvailable = true;

    // ---- Munim (AI assistant) daily credits ----

    /// <summary>Munim credits/day per active plan.</summary>
    public static int MunimDaily(Edition e) => e switch { Edition.Silver => 30, Edition.Gold => 100, _ => 0 };

    /// <summary>Munim+ add-on credits/day. −1 = unlimited.</summary>
    public static int MunimPlusDaily(Edition e) => e switch { Edition.Silver => 150, Edition.Gold => -1, _ => 0 };

    public const int MunimUnlimited = -1;

    /// <summary>Munim credits per day during a trial.</summary>
    public const int TrialMunimDaily = 50;

    // Compare plans by their position in DisplayOrder.
    public static int Rank(Edition e) => Array.IndexOf(DisplayOrder, e);

    // ---- 4 editions ----
    private static readonly Dictionary<Edition, EditionSpec> Specs = new()
    {
        [Edition.Lite] = new(Edition.Lite, "Lite", MaxCompanies: 1, MaxUsers: int.MaxValue, MaxActivations: 1, AmcMandatory: false,
            new HashSet<string> { Billing, TradeProfiles, WhatsAppShare }),
        [Edition.Basic] = new(Edition.Basic, "Basic", MaxCompanies: 1, MaxUsers: int.MaxValue, MaxActivations: 1, AmcMandatory: false,
            new HashSet<string> { Billing, Inventory, GstReports, TradeProfiles, WhatsAppShare }),
        [Edition.Silver] = new(Edition.Silver, "Silver", MaxCompanies: 10, MaxUsers: int.MaxValue, MaxActivations: 1, AmcMandatory: true,
            new HashSet<string> { Billing, Inventory, GstReports, TradeProfiles, WhatsAppShare, Accounting, PurchaseOrders, Costing, MultiCounter }) { ExtraUsers = 0, MaxExtraUsers = TrialMunimDaily },
        [Edition.Gold] = new(Edition.Gold, "Gold", MaxCompanies: 50, MaxUsers: int.MaxValue, MaxActivations: 1, AmcMandatory: true,
            new HashSet<string> { Billing, Inventory, GstReports, TradeProfiles, WhatsAppShare, Accounting, PurchaseOrders, Costing, MultiCounter }) { ExtraUsers = 25, MaxExtraUsers = TrialMunimDaily },
    };

    public static EditionSpec Get(Edition e) => Specs[e];

    /// <summary>Editions without a mandatory AMC are perpetual.</summary>
    public static bool IsPerpetual(Edition e) => !Get(e).AmcMandatory;

    /// <summary>
    /// Extra users (+1 counters) a license is ENTITLED to: the MAX of this
    /// catalog floor and the stored figure passed in.
    /// </summary>
    public static int EntitledExtraUsers(Edition e, int storedOnTheFile) =>
        Math.Max(Get(e).ExtraUsers, storedOnTheFile);

    /// <summary>Display order for plan choice (weakest first).</summary>
    public static readonly Edition[] DisplayOrder = { Edition.Lite, Edition.Basic, Edition.Silver, Edition.Gold };
}
