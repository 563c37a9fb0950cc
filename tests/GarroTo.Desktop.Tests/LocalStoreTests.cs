/*
 * The book store as HostBridge uses it: values, records, unique claims, adjustments, meters, counters,
 * number blocks, the change log, revisions, fences, the file layout with its encryption, and a reopen.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renvivo.GarroTo.Desktop;

namespace GarroTo.Desktop.Tests;

/// <summary>
/// Each test builds its own TempStore, so every case starts on an empty folder and leaves none
/// behind; the key strings decide where a value is kept, as the folder and revision tests show.
/// </summary>
public class LocalStoreTests
{
    /// <summary>
    /// The key has the shape company, id, fy, year, entity; the ChangesSince and BooksRevision
    /// calls below pass c1 and 2024 to name this same company and year.
    /// </summary>
    private const string Sales = "company:c1:fy:2024:sales";

    [Fact]
    public void Set_value_reads_back_and_is_listed()
    {
        using var t = new TempStore();
        // A fresh store is empty, and a missing key reads as null rather than as an empty string.
        Assert.True(t.Store.IsEmpty());
        Assert.Null(t.Store.Get("meta"));
        Assert.True(t.Store.Set("meta", "{\"companies\":[]}", "d"));
        Assert.True(t.Store.Set(Sales, "[]", "d"));
        Assert.Equal("{\"companies\":[]}", t.Store.Get("meta"));
        // The store's own keys (the company's folder link) are not listed.
        Assert.Equal(new[] { Sales, "meta" }, t.Store.Keys().Order());
        Assert.False(t.Store.IsEmpty());
    }

    [Fact]
    public void Company_year_key_lands_in_its_own_year_book_and_that_book_is_encrypted()
    {
        using var t = new TempStore();
        t.Store.Set("meta", "{\"companies\":[{\"id\":\"c1\",\"name\":\"Shree Traders\"}]}", "d");
        // A year written as 2024-25 becomes the file FY_2024_25.renvivo, and each year gets its
        // own file in the one company folder; c1 is the first company written, so its folder is
        // Company_001.
        t.Store.Set("company:c1:fy:2024-25:sales", "[1]", "d");
        t.Store.Set("company:c1:fy:2025-26:sales", "[2]", "d");
        var folder = Path.Combine(t.Dir, "Company_001");
        var book = Path.Combine(folder, "FY_2024_25.renvivo");
        Assert.True(File.Exists(book));
        Assert.True(File.Exists(Path.Combine(folder, "FY_2025_26.renvivo")));
        // The company name from meta is copied, in readable text, into company.json beside the
        // year books.
        Assert.Contains("Shree Traders", File.ReadAllText(Path.Combine(folder, "company.json")));
        // Plain SQLite knows its files by this header; an encrypted file does not carry it.
        foreach (var file in new[] { book, t.Store.DatabasePath })
        {
            // ReadExactly throws if a file is shorter than 16 bytes, so both the year book and the
            // main file at DatabasePath must be at least that long for the check to run.
            var head = new byte[16];
            using (var f = File.OpenRead(file)) f.ReadExactly(head);
            Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(head));
        }
    }

    /// <summary>
    /// The same steps run on a key kept as rows and on one kept as a single JSON array, so both
    /// must give identical JSON back.
    /// </summary>
    [Theory]
    [InlineData(Sales)]      // kept as rows
    [InlineData("drafts")]   // kept as one JSON array
    public void Upsert_replaces_in_place_and_remove_takes_out(string key)
    {
        using var t = new TempStore();
        Assert.True(t.Store.Upsert(key, "a", "{\"id\":\"a\",\"v\":1}", "d"));
        Assert.True(t.Store.Upsert(key, "b", "{\"id\":\"b\",\"v\":2}", "d"));
        // Upserting a again replaces it where it stands, so a stays ahead of b instead of moving
        // to the end.
        Assert.True(t.Store.Upsert(key, "a", "{\"id\":\"a\",\"v\":3}", "d"));
        Assert.Equal("[{\"id\":\"a\",\"v\":3},{\"id\":\"b\",\"v\":2}]", t.Store.Get(key));
        // A value that is a JSON array rather than a record is refused with false.
        Assert.False(t.Store.Upsert(key, "c", "[1]", "d"));
        Assert.True(t.Store.Remove(key, "a", "d"));
        Assert.Equal("[{\"id\":\"b\",\"v\":2}]", t.Store.Get(key));
        Assert.True(t.Store.Remove(key, "b", "d"));
        // Removing the last record leaves an empty array, not a missing key.
        Assert.Equal("[]", t.Store.Get(key));
    }

    [Theory]
    [InlineData(Sales)]
    [InlineData("bills")]
    public void UpsertUnique_refuses_a_second_record_with_the_same_value(string key)
    {
        using var t = new TempStore();
        Assert.Equal(LocalStore.ClaimResult.Ok, t.Store.UpsertUnique(key, "a", "{\"id\":\"a\",\"no\":\"INV-7\"}", "no", "d"));
        // The claim compares values trimmed and without regard to case, so " inv-7 " clashes with
        // the INV-7 that a holds.
        Assert.Equal(LocalStore.ClaimResult.Taken, t.Store.UpsertUnique(key, "b", "{\"id\":\"b\",\"no\":\" inv-7 \"}", "no", "d"));
        // Resaving a with the value it already holds is no clash with itself.
        Assert.Equal(LocalStore.ClaimResult.Ok, t.Store.UpsertUnique(key, "a", "{\"id\":\"a\",\"no\":\"INV-7\",\"total\":5}", "no", "d"));
        Assert.Equal(LocalStore.ClaimResult.Ok, t.Store.UpsertUnique(key, "b", "{\"id\":\"b\",\"no\":\"INV-8\"}", "no", "d"));
        // Input that is not JSON gives Failed rather than Taken, and nothing is stored, so only a
        // and b remain.
        Assert.Equal(LocalStore.ClaimResult.Failed, t.Store.UpsertUnique(key, "c", "not json", "no", "d"));
        Assert.Equal(2, JsonNode.Parse(t.Store.Get(key)!)!.AsArray().Count);
    }

    [Fact]
    public void Purchase_resaved_under_its_own_identity_is_no_clash()
    {
        using var t = new TempStore();
        // No record carries a purchaseIdentity property, so the claim is made from partyId and
        // billNo, compared trimmed and without regard to case; that makes p1 and p2 share one
        // identity.
        const string key = "company:c1:fy:2024:purchases", field = "purchaseIdentity";
        // One supplier bill entered twice, as an older build allowed.
        t.Store.Upsert(key, "p1", "{\"id\":\"p1\",\"partyId\":\"S1\",\"billNo\":\"B-9\"}", "d");
        t.Store.Upsert(key, "p2", "{\"id\":\"p2\",\"partyId\":\"s1\",\"billNo\":\"b-9 \"}", "d");
        // Resaving p1 is Ok although p2 already shares its identity; only the new id p3 is Taken.
        Assert.Equal(LocalStore.ClaimResult.Ok, t.Store.UpsertUnique(key, "p1", "{\"id\":\"p1\",\"partyId\":\"S1\",\"billNo\":\"B-9\",\"total\":5}", field, "d"));
        Assert.Equal(LocalStore.ClaimResult.Taken, t.Store.UpsertUnique(key, "p3", "{\"id\":\"p3\",\"partyId\":\"S1\",\"billNo\":\"B-9\"}", field, "d"));
        // Once p3 carries a different bill number, its claim succeeds.
        Assert.Equal(LocalStore.ClaimResult.Ok, t.Store.UpsertUnique(key, "p3", "{\"id\":\"p3\",\"partyId\":\"S1\",\"billNo\":\"B-10\"}", field, "d"));
    }

    [Fact]
    public void AdjustMany_rounds_moves_rev_and_reports_a_missing_record()
    {
        using var t = new TempStore();
        const string key = "company:c1:fy:2024:items";
        t.Store.Upsert(key, "i1", "{\"id\":\"i1\",\"qty\":1,\"rev\":4.9}", "d");
        // Results come back one per entry, in input order; the missing id gives (false, 0) without
        // stopping the other entries.
        var rs = t.Store.AdjustMany(key, new[] { ("i1", "qty", 0.1), ("i1", "qty", 0.2), ("nope", "qty", 1.0) }, "d2");
        // Sums are rounded: 1 + 0.1 gives 1.1, and adding 0.2 gives 1.3 where plain doubles would
        // give 1.3000000000000003.
        Assert.Equal(new[] { (true, 1.1), (true, 1.3), (false, 0d) }, rs.Select(r => (r.Found, r.NewValue)));
        var row = JsonNode.Parse(t.Store.Get(key)!)![0]!;
        Assert.Equal(1.3, (double)row["qty"]!);
        // The stored rev of 4.9 ends at 6 after the call, and device becomes the caller's d2.
        Assert.Equal(6, (long)row["rev"]!);
        Assert.Equal("d2", (string)row["device"]!);
    }

    [Fact]
    public void AdjustNumber_on_an_array_rounds_and_misses_an_unknown_record()
    {
        using var t = new TempStore();
        t.Store.Set("stock", "[{\"id\":\"s1\",\"qty\":0.1}]", "d");
        // On a key written whole with Set, 0.1 + 0.2 is stored and returned as 0.3, not
        // 0.30000000000000004.
        Assert.Equal((true, 0.3), t.Store.AdjustNumber("stock", "s1", "qty", 0.2, "d"));
        // An unknown id reports (false, 0), and s1 keeps its 0.3.
        Assert.Equal((false, 0d), t.Store.AdjustNumber("stock", "s9", "qty", 1, "d"));
        Assert.Equal(0.3, (double)JsonNode.Parse(t.Store.Get("stock")!)![0]!["qty"]!);
    }

    [Fact]
    public void MeterTake_stops_at_the_cap_and_takes_all_without_one()
    {
        using var t = new TempStore();
        // MeterResult holds the result, the amount taken and the new total; a cap of -1 means no
        // cap, so all 3 are taken.
        Assert.Equal(new MeterResult("ok", 3, 3), t.Store.MeterTake("meters", "m1", 3, -1, "d"));
        // With a cap of 6 and 3 already used, a request for 5 takes only the 3 that fit and still
        // reports ok.
        Assert.Equal(new MeterResult("ok", 3, 6), t.Store.MeterTake("meters", "m1", 5, 6, "d"));
        // At the cap, a further request is ok with 0 taken rather than a failure.
        Assert.Equal(new MeterResult("ok", 0, 6), t.Store.MeterTake("meters", "m1", 1, 6, "d"));
        // A negative amount is failed.
        Assert.Equal("failed", t.Store.MeterTake("meters", "m1", -1, 6, "d").Result);
    }

    [Fact]
    public void MergeCounters_never_moves_a_counter_backwards()
    {
        using var t = new TempStore();
        t.Store.Set("counters", "{\"nextSaleNo\":10,\"lastNo\":\"INV-0042\"}", "d");
        // Lower values are ignored field by field: 8 does not replace 10, and INV-0041 does not
        // replace INV-0042, yet the call still returns true.
        Assert.True(t.Store.MergeCounters("counters", "{\"nextSaleNo\":8,\"lastNo\":\"INV-0041\"}", "d"));
        Assert.Equal("{\"nextSaleNo\":10,\"lastNo\":\"INV-0042\"}", t.Store.Get("counters"));
        // Higher values replace the stored ones, and a field not yet stored, nextPoNo, is added.
        Assert.True(t.Store.MergeCounters("counters", "{\"nextSaleNo\":12,\"lastNo\":\"INV-0043\",\"nextPoNo\":1}", "d"));
        Assert.Equal("{\"nextSaleNo\":12,\"lastNo\":\"INV-0043\",\"nextPoNo\":1}", t.Store.Get("counters"));
        // A payload that is not a JSON object returns false.
        Assert.False(t.Store.MergeCounters("counters", "[1]", "d"));
    }

    [Fact]
    public void ReserveCounters_hands_out_blocks_that_do_not_overlap()
    {
        using var t = new TempStore();
        const string key = "company:c1:counters";
        var fields = new[] { "nextPurchaseNo", "nextPoNo", "nextGrnNo" };
        t.Store.Set(key, "{\"nextPurchaseNo\":10,\"nextPoNo\":3}", "d");
        // Each call reserves 5 numbers per field: nextPurchaseNo at 10 gives 10 to 14 with Next
        // 10, then 15 to 19, and stores 20; nextPoNo at 3 gives 3 to 7, then 8 to 12, and stores
        // 13.
        var first = t.Store.ReserveCounters(key, fields, 5, "d");
        var second = t.Store.ReserveCounters(key, fields, 5, "d");
        Assert.True(first.ok && second.ok);
        Assert.Equal((10L, 14L, 10L), (first.blocks["nextPurchaseNo"].From, first.blocks["nextPurchaseNo"].To, first.blocks["nextPurchaseNo"].Next));
        Assert.Equal((15L, 19L), (second.blocks["nextPurchaseNo"].From, second.blocks["nextPurchaseNo"].To));
        // nextGrnNo is not stored yet, so its first block starts at 1 and the second at 6.
        Assert.Equal((1L, 6L), (first.blocks["nextGrnNo"].From, second.blocks["nextGrnNo"].From));
        var stored = JsonNode.Parse(t.Store.Get(key)!)!;
        Assert.Equal((20L, 13L), ((long)stored["nextPurchaseNo"]!, (long)stored["nextPoNo"]!));
    }

    [Fact]
    public void ChangesSince_gives_the_delta_after_a_cursor_and_resets_when_it_cannot()
    {
        using var t = new TempStore();
        var entities = new[] { "sales" };
        t.Store.Upsert(Sales, "a", "{\"id\":\"a\",\"v\":1}", "d");
        t.Store.Upsert(Sales, "b", "{\"id\":\"b\",\"v\":1}", "d");
        var first = t.Store.ChangesSince("c1", "2024", "", 0, entities);
        Assert.True(first.Entities["sales"].Absent);   // no epoch yet: fetch whole
        t.Store.Upsert(Sales, "a", "{\"id\":\"a\",\"v\":2}", "d");
        t.Store.Remove(Sales, "b", "d");
        // The cursor from the first call yields only what changed since it: the new value of a as
        // an upsert and b as a delete.
        var next = t.Store.ChangesSince("c1", "2024", first.Epoch, first.Head, entities);
        Assert.False(next.Entities["sales"].Absent);
        Assert.Equal(new[] { "{\"id\":\"a\",\"v\":2}" }, next.Entities["sales"].Upserts);
        Assert.Equal(new[] { "b" }, next.Entities["sales"].Deletes);
        // A cursor whose epoch the store did not hand out is answered with Absent, even at the
        // current head.
        Assert.True(t.Store.ChangesSince("c1", "2024", "another", next.Head, entities).Entities["sales"].Absent);
        // More changes than the log keeps: a cursor from before them can no longer be answered.
        t.Store.AdjustMany(Sales, Enumerable.Repeat(("a", "v", 1.0), 10_001).ToList(), "d");
        var late = t.Store.ChangesSince("c1", "2024", next.Epoch, next.Head, entities);
        Assert.True(late.Entities["sales"].Absent);
        // A cursor taken from the late answer, even one change behind its head, is answered as a
        // delta again.
        Assert.False(t.Store.ChangesSince("c1", "2024", late.Epoch, late.Head - 1, entities).Entities["sales"].Absent);
    }

    [Fact]
    public void Revisions_move_for_the_right_keys()
    {
        using var t = new TempStore();
        t.Store.Set(Sales, "[]", "devA");
        // A books key written by devA moves that year's revision to 1 and records devA as its last
        // writer.
        Assert.Equal((1L, "devA"), t.Store.BooksRevision("c1", "2024"));
        t.Store.Set("company:c1:fy:2024:awayInbox", "[]", "devB");
        t.Store.Set("company:c1:fy:2024:awayTrips", "[]", "devB");
        // The awayInbox and awayTrips writes leave the books revision at devA's 1.
        Assert.Equal((1L, "devA"), t.Store.BooksRevision("c1", "2024"));
        // Of the two away writes, only one moves the inbox revision, so it reads 1.
        Assert.Equal(1, t.Store.InboxRevision("c1", "2024"));
        // None of the company keys written so far has moved the global revision; the write to meta
        // then does.
        Assert.Equal((0L, ""), t.Store.GlobalRevision());
        t.Store.Set("meta", "{}", "devC");
        Assert.Equal((1L, "devC"), t.Store.GlobalRevision());
        // A year with no writes reads as revision 0 with no device.
        Assert.Equal((0L, ""), t.Store.BooksRevision("c1", "2025"));
    }

    [Fact]
    public void Fence_is_held_by_one_owner_and_a_batch_applies_whole_only_at_its_generation()
    {
        using var t = new TempStore();
        var s = t.Store;
        // The first take on a free fence succeeds at generation 1, with devA's session s1 as
        // holder.
        Assert.Equal(new LocalStore.FenceState("ok", "devA", "s1", 1), s.FenceTake(Sales, "bill-1", "devA", "s1", 0, 60_000));
        // Within the 60,000 ms staleness window, another device is told held, and FenceRead shows
        // the holder unchanged.
        Assert.Equal("held", s.FenceTake(Sales, "bill-1", "devB", "s2", 1, 60_000).Result);
        Assert.Equal(new LocalStore.FenceState("ok", "devA", "s1", 1), s.FenceRead(Sales, "bill-1"));

        // OpsFromJson turns the JSON array into BatchOps: an upsert of x into Sales and a set of
        // notes.
        var ops = LocalStore.OpsFromJson(JsonDocument.Parse(
            "[{\"op\":\"upsert\",\"key\":\"" + Sales + "\",\"id\":\"x\",\"value\":{\"id\":\"x\"}},{\"op\":\"set\",\"key\":\"notes\",\"value\":{\"n\":1}}]").RootElement)!;
        // A batch at generation 2 against a fence at 1 is fenced before any op runs, so index is
        // -1 and notes stays unset; BatchWire gives the JSON shape with result and index.
        Assert.Equal("{\"result\":\"fenced\",\"index\":-1}", JsonSerializer.Serialize<object>(LocalStore.BatchWire(s.FencedBatch(Sales, "bill-1", 2, "devA", ops, "devA"))));
        Assert.Null(s.Get("notes"));
        // An op that cannot be applied (notes is no longer an array) rolls back the ops before it.
        var bad = new[] { new LocalStore.BatchOp("upsert", Sales, "y", "{\"id\":\"y\"}"), ops[1], new LocalStore.BatchOp("upsert", "notes", "z", "{\"id\":\"z\"}") };
        // The failure reports 2, the index from 0 of the op that could not be applied.
        Assert.Equal(new LocalStore.BatchResult("failed", 2), s.FencedBatch(Sales, "bill-1", 1, "devA", bad, "devA"));
        // Sales was never written and Get may give null, so the fallback lets both null and []
        // show that y was rolled back.
        Assert.Equal("[]", s.Get(Sales) ?? "[]");
        Assert.Equal(new LocalStore.BatchResult("ok", -1), s.FencedBatch(Sales, "bill-1", 1, "devA", ops, "devA"));
        Assert.Equal("[{\"id\":\"x\"}]", s.Get(Sales));
        Assert.Equal("{\"n\":1}", s.Get("notes"));
        // An upsert whose value is a number makes the whole parse return null.
        Assert.Null(LocalStore.OpsFromJson(JsonDocument.Parse("[{\"op\":\"upsert\",\"key\":\"k\",\"id\":\"i\",\"value\":1}]").RootElement));

        // A lease left untouched past staleMs is taken over, and its old holder's batches are refused.
        Thread.Sleep(30);
        // The 30 ms sleep passes the 20 ms staleness given here, so devB takes over at generation
        // 2.
        Assert.Equal(new LocalStore.FenceState("ok", "devB", "s2", 2), s.FenceTake(Sales, "bill-1", "devB", "s2", 1, 20));
        Assert.Equal("fenced", s.FencedBatch(Sales, "bill-1", 1, "devA", ops, "devA").Result);
    }

    [Fact]
    public void Plain_books_are_sealed_and_their_plain_copy_outlives_old_dates_and_a_lost_sealed_file()
    {
        using var t = new TempStore();
        var path = t.Store.DatabasePath;
        // Disposing releases the store's file, so it can be deleted and rewritten as a plain
        // SQLite book holding a kv table.
        t.Store.Dispose();
        File.Delete(path);
        // Pooling=False makes Microsoft.Data.Sqlite close the file when the connection is
        // disposed, so the store can open it next.
        using (var cn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + path + ";Pooling=False"))
        {
            cn.Open();
            using var c = cn.CreateCommand();
            c.CommandText = "CREATE TABLE kv(key TEXT PRIMARY KEY, value TEXT NOT NULL, updated_at TEXT NOT NULL);"
                          + "INSERT INTO kv VALUES('meta', '{\"companies\":[]}', '');";
            c.ExecuteNonQuery();
        }
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-60));   // books last touched two months ago

        // Reopening reads meta from the plain book and leaves a plain copy at the .plain.bak path
        // beside it.
        Assert.Equal("{\"companies\":[]}", t.Reopen().Get("meta"));
        var plain = path + ".plain.bak";
        Assert.True(File.Exists(plain));                                 // the grace days start at the sealing
        // There is one more open and close, then the sealed file is removed and the store is
        // opened again, and the plain copy must still exist after both.
        t.Reopen().Dispose();
        File.Delete(path);                                               // the sealed file lost before the last of the opens
        t.Reopen();
        Assert.True(File.Exists(plain));
    }

    [Fact]
    public void A_book_that_will_not_open_leaves_no_file_handle_behind()
    {
        // TempDir is used rather than TempStore, so the store is built only over a file that is
        // already there.
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "instance.renvivo");
        File.WriteAllBytes(path, Enumerable.Repeat((byte)7, 4096).ToArray());   // not a book at all
        // Constructing twice checks that a second failed open also lets go of the file.
        Assert.ThrowsAny<Exception>(() => new LocalStore(dir.Path));
        Assert.ThrowsAny<Exception>(() => new LocalStore(dir.Path));
        // On Linux each entry in /proc/self/fd is a link to a file this process holds open, and
        // none may point at the book.
        Assert.DoesNotContain(path, Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget));
    }

    [Fact]
    public void Reopened_store_still_holds_its_books()
    {
        using var t = new TempStore();
        t.Store.Set("meta", "{\"companies\":[]}", "d");
        t.Store.Upsert(Sales, "a", "{\"id\":\"a\"}", "d");
        // meta, a company-year key and a plain company key each go to their own file; c1 and c2
        // take Company_001 and Company_002.
        t.Store.Set("company:c2:settings", "{\"x\":1}", "d");
        var s = t.Reopen();
        Assert.Equal("{\"companies\":[]}", s.Get("meta"));
        Assert.Equal("[{\"id\":\"a\"}]", s.Get(Sales));
        Assert.Equal("{\"x\":1}", s.Get("company:c2:settings"));
        // The company folders are remembered, so a new company gets the next one.
        s.Set("company:c3:settings", "{}", "d");
        Assert.True(File.Exists(Path.Combine(t.Dir, "Company_003", "company.renvivo")));
    }
}
