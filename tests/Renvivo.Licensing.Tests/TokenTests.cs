/*
 * Reset tokens, Munim grants, update manifests and the counter slots.
 */
using Renvivo.Licensing.Domain;

/// <summary>
/// Tests the signed tokens and update rules. Reset tokens and Munim grants are signed with Kit's
/// key, round-tripped through their text form and verified against a machine code, licence and day.
/// Update manifests are signed and verified, versions compared and rings checked. CounterSlots is
/// driven by an injected clock.
/// </summary>
public class TokenTests
{
    /// <summary>
    /// Pc has all four signals and OtherPc only a motherboard, so the two codes differ.
    /// </summary>
    static readonly string Pc = MachineCode.Build(new Dictionary<string, string> { ["mb"] = "MB-1", ["disk"] = "D-1", ["mac"] = "M-1", ["cpu"] = "C-1" });
    static readonly string OtherPc = MachineCode.Build(new Dictionary<string, string> { ["mb"] = "MB-2" });
    static readonly DateOnly Today = new(2026, 5, 10);
    const string Licence = "AND-SLV-2025-ABC123";

    /// <summary>
    /// Signs with "t1", writes the token to file text, reads it back and verifies it, so every case
    /// also covers the text round trip.
    /// </summary>
    static ResetTokenResult Reset(ResetTokenPayload p, string machine, DateOnly today)
        => ResetToken.Verify(ResetToken.FromFileText(ResetToken.ToFileText(ResetToken.Sign(p, Kit.Keys.Private, "t1"))),
            Kit.PublicKeys, machine, today, out _);

    [Fact]
    public void A_reset_token_opens_only_its_machine_up_to_its_expiry_day()
    {
        var token = new ResetTokenPayload { MachineCode = MachineCode.Format(Pc), IssuedOn = Today, ExpiresOn = Today.AddDays(2), Nonce = "n1" };
        // The expiry day itself is valid, and the day after it is Expired.
        Assert.Equal(ResetTokenResult.Valid, Reset(token, Pc, Today.AddDays(2)));
        Assert.Equal(ResetTokenResult.Expired, Reset(token, Pc, Today.AddDays(3)));
        Assert.Equal(ResetTokenResult.WrongMachine, Reset(token, OtherPc, Today));
        Assert.Equal(ResetTokenResult.WrongPurpose, Reset(token with { Purpose = MunimGrant.PurposeMunim }, Pc, Today));
        // The forgery keeps one token's signature and key id but swaps in the payload of a token
        // whose expiry is a year out.
        var forged = ResetToken.Sign(token, Kit.Keys.Private, "t1") with { PayloadJson = ResetToken.Sign(token with { ExpiresOn = Today.AddYears(1) }, Kit.Keys.Private).PayloadJson };
        Assert.Equal(ResetTokenResult.BadSignature, ResetToken.Verify(forged, Kit.PublicKeys, Pc, Today, out _));
    }

    /// <summary>
    /// A pack of 500 questions over 90 days, redeemable for 30 days after issue.
    /// </summary>
    static MunimGrantPayload Grant => new() { GrantId = "G-1", LicenceId = Licence, MachineCode = Pc, Kind = MunimGrant.KindPack, Questions = 500, Days = 90, IssuedOn = Today, RedeemBy = Today.AddDays(30) };

    /// <summary>
    /// The text is prefixed with "Munim code:\n", so FromFileText must find the grant after leading
    /// text.
    /// </summary>
    static MunimGrantResult Redeem(MunimGrantPayload p, string licence = Licence, string? machine = null, DateOnly? today = null)
        => MunimGrant.Verify(MunimGrant.FromFileText("Munim code:\n" + MunimGrant.ToFileText(MunimGrant.Sign(p, Kit.Keys.Private, "t1"))),
            Kit.PublicKeys, licence, machine ?? Pc, today ?? Today, out _);

    [Fact]
    public void A_Munim_grant_redeems_on_its_licence_and_machine_before_its_date()
    {
        // The licence id is matched ignoring case and surrounding spaces. RedeemBy is inclusive:
        // day 30 passes and day 31 is TooLate.
        Assert.Equal(MunimGrantResult.Valid, Redeem(Grant, licence: " and-slv-2025-abc123 ", today: Today.AddDays(30)));
        // A Plus grant has zero questions and 365 days.
        Assert.Equal(MunimGrantResult.Valid, Redeem(Grant with { Kind = MunimGrant.KindPlus, Days = 365, Questions = 0 }));
        Assert.Equal(MunimGrantResult.WrongMachine, Redeem(Grant, machine: OtherPc));
        Assert.Equal(MunimGrantResult.WrongLicence, Redeem(Grant, licence: "AND-GLD-2025-FFFFFF"));
        Assert.Equal(MunimGrantResult.TooLate, Redeem(Grant, today: Today.AddDays(31)));
        Assert.Equal(MunimGrantResult.WrongPurpose, Redeem(Grant with { Purpose = ResetToken.PurposePinReset }));
        // Signed under "t9", which the key table lacks. This grant skips the text round trip.
        Assert.Equal(MunimGrantResult.UnknownKeyId, MunimGrant.Verify(MunimGrant.Sign(Grant, Kit.Keys.Private, "t9"), Kit.PublicKeys, Licence, Pc, Today, out _));
    }

    [Theory]
    [InlineData(MunimGrant.KindPlus, 31, 0)]
    [InlineData(MunimGrant.KindPack, 90, 0)]
    [InlineData(MunimGrant.KindPages, 401, 10)]
    [InlineData("Pack", 90, 10)]
    public void A_Munim_grant_with_bad_terms_is_never_signed(string kind, int days, int questions)
    {
        // The rows are Plus for 31 days, a pack with 0 questions, pages for 401 days, and the
        // plain string "Pack" as the kind.
        var bad = Grant with { Kind = kind, Days = days, Questions = questions };
        Assert.False(MunimGrant.TermsAreSane(bad));
        // Sign throws on any terms that TermsAreSane rejects.
        Assert.Throws<ArgumentException>(() => MunimGrant.Sign(bad, Kit.Keys.Private));
    }

    static UpdateVerifyResult Check(UpdateManifest m)
        => new UpdateVerifier(Kit.PublicKeys).Verify(new UpdateSigner(Kit.Keys.Private, "t1").Sign(m), out _);

    /// <summary>
    /// A valid offer: an https URL, a 64-character lowercase hex SHA-256, and ring 1.
    /// </summary>
    static readonly UpdateManifest Offer = new() { Version = "1.10.0", Url = "https://updates.example/garroto-1.10.0.exe", Sha256 = new string('a', 64), Size = 10, Ring = 1 };

    [Fact]
    public void An_update_manifest_must_be_signed_https_and_carry_a_sha256()
    {
        var file = new UpdateSigner(Kit.Keys.Private, "t1").Sign(Offer);
        Assert.Equal(UpdateVerifyResult.Valid, new UpdateVerifier(Kit.PublicKeys).Verify(file, out var m));
        Assert.Equal("1.10.0", m!.Version);
        // ManifestJson is edited after signing, so the signature no longer fits.
        file.ManifestJson = file.ManifestJson.Replace("\"ring\":1", "\"ring\":2");
        Assert.Equal(UpdateVerifyResult.BadSignature, new UpdateVerifier(Kit.PublicKeys).Verify(file, out _));
        // Each of these is refused as Malformed: a plain http URL, an uppercase hash, a short hash
        // or a non-numeric version. Schema 2 is refused as unsupported.
        Assert.Equal(UpdateVerifyResult.Malformed, Check(Offer with { Url = "http://updates.example/garroto.exe" }));
        Assert.Equal(UpdateVerifyResult.Malformed, Check(Offer with { Sha256 = new string('A', 64) }));
        Assert.Equal(UpdateVerifyResult.Malformed, Check(Offer with { Sha256 = "abc" }));
        Assert.Equal(UpdateVerifyResult.Malformed, Check(Offer with { Version = "latest" }));
        Assert.Equal(UpdateVerifyResult.UnsupportedSchema, Check(Offer with { Schema = 2 }));
    }

    /// <summary>
    /// "1.9" is older than "1.10.0" because parts compare as numbers, 9 &lt; 10. A leading v and a
    /// "-beta" suffix are tolerated, and unparsable text is never newer.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("v1.2.1-beta", "1.2.0", true)]
    [InlineData("1.2.0", "1.2.0", false)]
    [InlineData("1.9", "1.10.0", false)]
    [InlineData("garbage", "1.0", false)]
    public void Versions_are_compared_as_numbers(string offered, string installed, bool newer)
        => Assert.Equal(newer, UpdatePolicy.IsNewer(offered, installed));

    [Fact]
    public void An_update_is_offered_only_within_its_ring_to_a_supported_customer()
    {
        // The ring-1 offer reaches a ring-1 customer but not a ring-2 one. No one is offered it
        // while updates are not allowed.
        Assert.True(UpdatePolicy.MayOffer(Offer, canReceiveUpdates: true, ring: 1));
        Assert.False(UpdatePolicy.MayOffer(Offer, canReceiveUpdates: true, ring: 2));
        Assert.False(UpdatePolicy.MayOffer(Offer, canReceiveUpdates: false, ring: 0));
    }

    [Fact]
    public void Counter_slots_are_held_renewed_refused_when_full_and_freed_when_the_lease_runs_out()
    {
        // The clock reads the local variable, so reassigning now moves time for the slots.
        var now = new DateTimeOffset(2026, 5, 10, 9, 0, 0, TimeSpan.Zero);
        var slots = new CounterSlots(() => now);
        var a = slots.Acquire("pc-a", "Counter A", extraUsers: 1);
        Assert.True(a.Ok);
        // One extra user gives one slot. A caller allowing zero extra users is refused.
        Assert.False(slots.Acquire("pc-x", "Counter X", extraUsers: 0).Ok);

        now = now.AddSeconds(CounterSlots.LeaseSeconds - 1);
        // Re-acquiring from pc-a within the lease returns the same slot, renewing it.
        Assert.Equal(a.SlotId, slots.Acquire("pc-a", "Counter A", 1).SlotId);
        var full = slots.Acquire("pc-b", "Counter B", 1);
        Assert.False(full.Ok);
        Assert.Contains("All 1 extra user on this licence are in use", full.Reason);
        Assert.Equal("Counter A", Assert.Single(full.Holders).MachineName);

        // Now is LeaseSeconds after pc-a's renewal and twice LeaseSeconds less one after its first
        // acquire. pc-b gets the slot, so pc-a's lease has run out by then.
        now = now.AddSeconds(CounterSlots.LeaseSeconds);
        Assert.True(slots.Acquire("pc-b", "Counter B", 1).Ok);
        // pc-b now holds the only slot.
        Assert.Equal(0, slots.Available(1));
    }

    [Fact]
    public void A_counter_on_an_older_version_holds_a_slot_but_may_not_bill()
    {
        var slots = new CounterSlots();
        // Acquired with versions 1.9.0 and 1.10.0. The counter gets a slot but may not bill, and
        // Reason is BehindMessage.
        var behind = slots.Acquire("pc-a", "Counter A", 2, "1.9.0", "1.10.0");
        Assert.True(behind.Ok);
        Assert.False(behind.MayBill);
        Assert.Equal(CounterSlots.BehindMessage, behind.Reason);
        // With equal versions the counter may bill and the reason is empty.
        var same = slots.Acquire("pc-b", "Counter B", 2, "1.10.0", "1.10.0");
        Assert.True(same.MayBill);
        Assert.Equal("", same.Reason);
    }
}
