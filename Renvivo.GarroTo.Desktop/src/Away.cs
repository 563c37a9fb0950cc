using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvivo.GarroTo.Desktop;

/// <summary>
/// Away Mode: the grant and its secret.
///
/// The grant is signed by the shop with its secret and verified by the computer that
/// does the work. The tag is an HMAC-SHA256 over the <b>exact bytes of the grant JSON
/// as carried</b>, never a re-serialisation. Re-serialising could change which field
/// comes first or what is escaped, and a verifier that MACs its own re-encoding
/// accepts payloads the signer never signed, or rejects ones it did. The expiry
/// travels inside the signed bytes, so stamping a longer date invalidates the MAC.
/// </summary>
public static class AwayCrypto
{
    /// <summary>
    /// The file next to <c>config.json</c> that holds this computer's secret. It is
    /// generated on first use.
    /// </summary>
    public const string SecretFileName = "away-secret.txt";

    /// <summary>
    /// Read this computer's copy of the secret, creating it once if it does not
    /// exist.
    /// </summary>
    public static string SecretIn(string configDir)
    {
        try { Directory.CreateDirectory(configDir); }
        catch (Exception) { }

        var path = Path.Combine(configDir, SecretFileName);
        var existing = ReadSecret(path);
        if (existing != null) return existing;

        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        var fresh = Convert.ToHexString(bytes);

        // Write to a temp file and Move into place rather than File.WriteAllText
        // straight at the target. WriteAllText truncates first, so a reader that
        // lands in that window sees an empty or half-written file. Write-then-rename
        // makes placing the file a single step, and the re-read below means a lost
        // race returns the winner's secret.
        var temp = path + "." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, fresh);
            File.Move(temp, path, overwrite: false);
            return fresh;
        }
        catch (Exception)
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
            // Someone beat us to it. Their secret is the one that has to win.
            return ReadSecret(path) ?? fresh;
        }
    }

    private static string? ReadSecret(string path)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var read = File.ReadAllText(path).Trim();
                return read.Length >= 32 ? read : null;
            }
            catch (IOException)
            {
                // Another process is mid-write or mid-rename. Retry shortly; the
                // rename wins quickly and then a second reader sees the file whole.
                System.Threading.Thread.Sleep(15);
            }
            catch (Exception)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Sign a grant. Returns the grant JSON together with its tag.
    /// </summary>
    public static SignedGrant Sign(AwayGrant grant, string secret)
    {
        var payload = JsonSerializer.Serialize(grant);

        return new SignedGrant
        {
            Grant = payload,
            Signature = Mac(payload, secret)
        };
    }

    /// <summary>
    /// Check a signed grant against the secret and the clock.
    /// </summary>
    public static GrantCheck Verify(SignedGrant? signed, string secret, DateTime utcNow)
    {
        if (signed == null || string.IsNullOrWhiteSpace(signed.Grant))
            return GrantCheck.Missing;

        string expected;
        try { expected = Mac(signed.Grant, secret); }
        catch (Exception) { return GrantCheck.Malformed; }

        // FixedTimeEquals on the raw bytes, not <c>expected == signature</c>. A
        // string comparison returns at the first differing character, and the time
        // it takes is a timing oracle on the tag.
        var expectedBytes = Encoding.ASCII.GetBytes(expected);
        var givenBytes = Encoding.ASCII.GetBytes(signed.Signature ?? "");

        if (!CryptographicOperations.FixedTimeEquals(expectedBytes, givenBytes))
            return GrantCheck.NotOurs;

        var grant = signed.Read();
        if (grant == null || !grant.IsWellFormed) return GrantCheck.Malformed;

        if (!grant.IsLive(utcNow)) return GrantCheck.Expired;

        return GrantCheck.Valid;
    }

    /// <summary>
    /// HMAC-SHA256 over the payload string's own bytes. Not a hash of a re-serialised
    /// object — see <see cref="AwayCrypto"/> for why that distinction decides whether
    /// the two ends agree.
    /// </summary>
    private static string Mac(string message, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? ""));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)));
    }
}

/// <summary>
/// The allowlists, as data.
///
/// These are allowlist-by-POINT, with a default of deny.
/// </summary>
public static class AwayPolicy
{
    /// <summary>Default length of a give-away, in days.</summary>
    public const int DefaultDays = 30;

    /// <summary>
    /// The longest a single give-away may be, in days.
    /// </summary>
    public const int MaxDays = 90;

    /// <summary>How many numbers to cut from the top of each counter.</summary>
    public const int DefaultBlock = 200;

    /// <summary>What a thing taken out of the counter is called on the wire.</summary>
    public const string KindLaptop = "laptop";
    public const string KindPhone = "phone";

    /// <summary>
    /// What may be carried away in Away Mode: the three counter-number books —
    /// purchase, purchase order, GRN.
    /// </summary>
    public static readonly IReadOnlyList<string> AwayKinds =
        new[] { "purchase", "purchaseOrder", "grn" };

    /// <summary>
    /// What the away batch replays into.
    /// </summary>
    public static readonly IReadOnlyList<string> AwayEntities = new[]
    {
        "purchases", "purchaseOrders", "goodsReceipts",
        "receipts", "payments", "vouchers", "bankRows",
        "parties", "items", "batches", "accounts", "reminders"
    };

    /// <summary>
    /// The counters this app hands out blocks from.
    /// </summary>
    public static readonly IReadOnlyList<string> BlockedCounters =
        new[] { "nextPurchaseNo", "nextPoNo", "nextGrnNo" };

    /// <summary>
    /// May this kind of give-away enter Away Mode at all. A pure policy decision,
    /// testable without a counter and without the file system.
    /// </summary>
    public static bool MayEnterAway(string kind) =>
        AwayKinds.Contains(kind ?? "", StringComparer.Ordinal);

    /// <summary>
    /// May anything of this kind be written to the away file at all.
    ///
    /// Separate from the kind gate on purpose: gating only the kind would leave any
    /// entity free to stream records into the shop's file. Allowlist by POINT.
    /// </summary>
    public static bool MayCarry(string entity) =>
        AwayEntities.Contains(entity ?? "", StringComparer.Ordinal);

    /// <summary>
    /// Grant-kind-relative carry allowlist. A laptop ticket stays
    /// <see cref="AwayEntities"/>; a phone ticket takes <see cref="PhoneEntities"/>.
    /// </summary>
    public static bool MayCarry(string entity, string grantKind)
    {
        if (!string.Equals(grantKind, KindPhone, StringComparison.Ordinal))
            return MayCarry(entity);
        return PhoneEntities.Contains(entity ?? "", StringComparer.Ordinal);
    }

    /// <summary>
    /// The "MOB"+N counter-lane tag for the Nth away phone slot.
    /// </summary>
    public static string PhoneSeries(int n) => "MOB" + n;

    /// <summary>
    /// Next free away phone-slot number from the series already in use
    /// (existing series with prefix "MOB"+digits; first free 1-based).
    /// </summary>
    public static int NextPhoneSlot(IEnumerable<string?>? seriesInUse)
    {
        var used = new HashSet<int>();
        foreach (var s in seriesInUse ?? Array.Empty<string?>())
        {
            if (s is not null && s.StartsWith("MOB", StringComparison.Ordinal)
                && int.TryParse(s.AsSpan(3), out var n) && n >= 1) used.Add(n);
        }
        var slot = 1;
        while (used.Contains(slot)) slot++;
        return slot;
    }

    /// <summary>
    /// The phone book the away phone battery carries.
    /// </summary>
    public static readonly IReadOnlyList<string> PhoneEntities = new[]
    {
        "sales", "parties", "items", "receipts", "saleOrders",
        "saleReturns", "quotations", "payments", "deliveryChallans",
        "purchases"
    };

    /// <summary>
    /// Clamp a requested length into something a ticket can sensibly carry.
    /// </summary>
    public static int ClampDays(int days) => days <= 0 ? DefaultDays : Math.Min(days, MaxDays);

    /// <summary>
    /// Cut the top <paramref name="size"/> numbers off every counter, from where each
    /// one currently stands.
    ///
    /// <c>current</c> is so the shop's own use and this computer's use do not collide
    /// the moment they start: this one takes its block, the shop continues after it,
    /// and neither side can hand out what the other handed out. If a counter has never
    /// been used the block starts at 1.
    /// </summary>
    public static (Dictionary<string, AwayGrant.NumberBlock> Blocks, Dictionary<string, long> After)
        CutBlocks(IReadOnlyDictionary<string, long>? current, int size)
    {
        if (size <= 0) size = DefaultBlock;

        var blocks = new Dictionary<string, AwayGrant.NumberBlock>(StringComparer.Ordinal);
        var after = new Dictionary<string, long>(StringComparer.Ordinal);

        foreach (var counter in BlockedCounters)
        {
            var from = current is not null && current.TryGetValue(counter, out var at) && at >= 1
                ? at
                : 1L;

            blocks[counter] = new AwayGrant.NumberBlock { From = from, To = from + size - 1, Next = from };
            after[counter] = from + size;
        }

        return (blocks, after);
    }
}
