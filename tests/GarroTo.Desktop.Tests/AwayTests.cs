/*
 * Away Mode: the signed grant through AwayState and AwayGate, the journal, and the allowlists.
 */
using Renvivo.GarroTo.Desktop;

namespace GarroTo.Desktop.Tests;

/// <summary>
/// Tests Away Mode. A grant is signed with a per-folder secret, saved in an AwayState, reloaded,
/// and then judged by AwayCrypto.Verify and AwayGate as the clock moves. The journal keeps entries
/// in order and survives a half-written last line. The policy tables decide what may be carried
/// away and how number blocks are cut. Every time is fixed against Now, so each expiry is an exact
/// number of days.
/// </summary>
public class AwayTests
{
    static readonly DateTime Now = new(2025, 6, 1, 9, 0, 0, DateTimeKind.Utc);

    static AwayGrant GrantFor(int days) => new() { ExpiresAt = Now.AddDays(days).ToString("O") };

    [Fact]
    public void Signed_grant_is_saved_reloaded_and_gated_until_it_expires()
    {
        using var dir = new TempDir();
        var secret = AwayCrypto.SecretIn(dir.Path);
        // A second call in the same folder gives the same secret, so the secret is kept on disk
        // rather than made fresh each time.
        Assert.Equal(secret, AwayCrypto.SecretIn(dir.Path));

        // ClampDays leaves 10 unchanged, so the grant runs ten days. At Now+7.5 there are 2.5 days
        // left and the message says "in 2 days"; at Now+10 the grant has expired.
        new AwayState { Mode = "home", Grant = AwayCrypto.Sign(GrantFor(AwayPolicy.ClampDays(10)), secret) }.Save(dir.Path);
        var back = AwayState.Load(dir.Path);

        Assert.Equal(GrantCheck.Valid, AwayCrypto.Verify(back.Grant, secret, Now));
        Assert.Equal(AwayGate.Verdict.Open, AwayGate.Check(back, Now));
        Assert.Equal("", AwayGate.Message(back, Now));                       // no countdown with days to spare
        Assert.Contains("in 2 days", AwayGate.Message(back, Now.AddDays(7.5)));
        Assert.Equal(AwayGate.Verdict.Expired, AwayGate.Check(back, Now.AddDays(10)));
        Assert.Equal(GrantCheck.Expired, AwayCrypto.Verify(back.Grant, secret, Now.AddDays(10)));

        // A grant signed with another secret fails the check once it is reloaded, so the gate
        // reports NoGrant rather than Expired.
        new AwayState { Mode = "home", Grant = AwayCrypto.Sign(GrantFor(10), new string('7', 64)) }.Save(dir.Path);
        Assert.Equal(AwayGate.Verdict.NoGrant, AwayGate.Check(AwayState.Load(dir.Path), Now));
        Assert.Equal(AwayGate.Verdict.Open, AwayGate.Check(new AwayState(), Now));  // in the shop there is no loan
    }

    [Fact]
    public void Verify_refuses_a_missing_stretched_or_unreadable_grant()
    {
        var secret = new string('5', 64);
        var signed = AwayCrypto.Sign(GrantFor(5), secret);
        // The signature is copied unchanged while the expiry text moves a year later, so the
        // signature no longer matches the grant.
        var stretched = new SignedGrant { Grant = signed.Grant.Replace("2025-06", "2026-06"), Signature = signed.Signature };

        Assert.Equal(GrantCheck.Missing, AwayCrypto.Verify(null, secret, Now));
        Assert.Equal(GrantCheck.NotOurs, AwayCrypto.Verify(stretched, secret, Now));
        // This grant is correctly signed, yet "soon" is not a date, so it is Malformed rather than
        // NotOurs.
        Assert.Equal(GrantCheck.Malformed, AwayCrypto.Verify(AwayCrypto.Sign(new AwayGrant { ExpiresAt = "soon" }, secret), secret, Now));
    }

    static AwayEntry Entry(string record, long seq = 0) => new()
    { Seq = seq, CompanyId = "c1", Entity = "purchases", RecordId = record, Record = "{\"id\":\"" + record + "\"}" };

    [Fact]
    public void Journal_appends_reads_back_in_seq_order_and_archives()
    {
        using var dir = new TempDir();
        var journal = new AwayJournal(dir.Path);

        Assert.True(journal.Append(Entry("a", seq: 7)));
        Assert.True(journal.Append(Entry("b", seq: 3)));
        // A zero Seq lets the journal number the entry. The highest so far is 7, so this entry
        // gets 8, and the read sorts the entries to 3, 7, 8.
        Assert.True(journal.Append(Entry("c")));                           // takes one past the highest
        Assert.False(journal.Append(new AwayEntry { CompanyId = "c1", Entity = "purchases", RecordId = "d" })); // a save with no record

        var read = journal.Read();
        Assert.True(read.Ok);
        Assert.Equal(new long[] { 3, 7, 8 }, read.Entries.Select(e => e.Seq));
        Assert.Equal(9, journal.NextSeq());

        // Once the journal is archived the live journal is empty, so a second archive has nothing
        // to move and returns null.
        var moved = journal.Archive(Now);
        Assert.True(File.Exists(moved));
        Assert.Equal(0, journal.Count());
        Assert.Null(journal.Archive(Now));
    }

    [Fact]
    public void Journal_tolerates_a_torn_last_line_but_reports_corruption_before_it()
    {
        using var dir = new TempDir();
        var journal = new AwayJournal(dir.Path);
        journal.Append(Entry("a"));
        journal.Append(Entry("b"));
        // The half record has no newline, as if the write had stopped partway.
        File.AppendAllText(journal.FilePath, "{\"seq\":3,\"id\":\"x");

        var torn = journal.Read();
        Assert.True(torn.Ok && torn.TornLastLine);
        Assert.Equal(2, torn.Entries.Count);
        Assert.True(journal.Append(Entry("c")));                           // the torn fragment is cut off, not glued to
        var after = journal.Read();
        Assert.True(after.Ok);
        Assert.Equal(new[] { "a", "b", "c" }, after.Entries.Select(e => e.RecordId));

        var lines = File.ReadAllLines(journal.FilePath);
        // A bad line with a good line after it is corruption rather than a torn tail, and
        // CorruptAtLine counts from one.
        File.WriteAllLines(journal.FilePath, [lines[0], "not json", lines[1]]);
        Assert.Equal(2, journal.Read().CorruptAtLine);
        Assert.False(journal.Read().Ok);
    }

    [Fact]
    public void Policy_gates_kinds_carry_lists_phone_slots_days_and_blocks()
    {
        Assert.True(AwayPolicy.MayEnterAway("grn"));
        Assert.False(AwayPolicy.MayEnterAway("sale"));
        Assert.True(AwayPolicy.MayCarry("vouchers", AwayPolicy.KindLaptop));
        Assert.False(AwayPolicy.MayCarry("sales", AwayPolicy.KindLaptop));
        Assert.True(AwayPolicy.MayCarry("sales", AwayPolicy.KindPhone));
        Assert.False(AwayPolicy.MayCarry("vouchers", AwayPolicy.KindPhone));

        // The lowest free slot from one is 2. The null entry and the entry with no number do not
        // fill any slot.
        Assert.Equal(2, AwayPolicy.NextPhoneSlot(["MOB1", "MOB3", null, "MOBx", "MOB0"]));
        Assert.Equal("MOB2", AwayPolicy.PhoneSeries(2));

        Assert.Equal([30, 30, 45, 90], new[] { 0, -5, 45, 400 }.Select(AwayPolicy.ClampDays));

        // Purchase numbers 41 to 240 make a block of 200. A counter of 0, or one that is missing
        // such as nextGrnNo, starts at 1, so the next number after its block is 201.
        var (blocks, after) = AwayPolicy.CutBlocks(new Dictionary<string, long> { ["nextPurchaseNo"] = 41, ["nextPoNo"] = 0 }, 0);
        var p = blocks["nextPurchaseNo"];
        Assert.Equal((41L, 240L, 41L), (p.From, p.To, p.Next));
        Assert.Equal(241, after["nextPurchaseNo"]);
        Assert.Equal((1L, 200L), (blocks["nextPoNo"].From, blocks["nextPoNo"].To));
        Assert.Equal(201, after["nextGrnNo"]);
    }
}
