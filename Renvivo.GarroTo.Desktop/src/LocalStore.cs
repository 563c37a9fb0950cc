/*
 * Keeps keyed JSON values in per-book SQLite files and answers sync requests from a change log.
 * Each key is stored either as one JSON array, edited by splicing bytes, or as per-record rows.
 * Every public method takes _gate, finds the file and connection for the key, then reads or
 * writes. Mutating methods then call NoteChange and NoteRevision, which advance the in-memory
 * book, inbox or global revision counters. Helpers whose names end in Unlocked are only called
 * here while _gate is held. ChangesSince compares a caller's epoch and sequence number with the
 * chg log and reports "absent" whenever it cannot give a complete delta.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Renvivo.GarroTo.Desktop
{
    public sealed partial class LocalStore : IBookStore, IDisposable
    {
        private readonly HashSet<string> _accReady = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Book revisions keyed by (companyId, year), holding the count of book changes and the
        /// writer of the latest one; BooksRevision reads this and NoteRevision updates it.
        /// </summary>
        private readonly Dictionary<(string companyId, string year), (long rev, string writer)> _bookRevs = new Dictionary<(string companyId, string year), (long rev, string writer)>();
        private string _globalWriter = "";
        /// <summary>
        /// Inbox revision counts per (companyId, year), advanced only for keys ending ":awayInbox"
        /// and kept apart from _bookRevs.
        /// </summary>
        private readonly Dictionary<(string companyId, string year), long> _inboxRevs = new Dictionary<(string companyId, string year), long>();
        private readonly object _gate = new object();
        /// <summary>
        /// Open connections by file path, ignoring case; ChangesSince treats a path listed here as
        /// existing even if the file is not yet on disk.
        /// </summary>
        private readonly Dictionary<string, SqliteConnection> _open = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _folderOf = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<(string, string)> _dirtyYears = new HashSet<(string, string)>();
        private long _globalRev;
        private string? _instancePath;
        private bool _disposed;

        /// <summary>
        /// Returns upserted row values and deleted ids per entity after sequence `since`, plus the
        /// file's current epoch and head sequence. The caller passes these back on its next call.
        /// </summary>
        public ChangeSet ChangesSince(string companyId, string year, string epoch, long since, IReadOnlyList<string> entities, int cap = 5000)
        {
            var res = new Dictionary<string, KeyChanges>(StringComparer.Ordinal);
            var absent = new KeyChanges(true, Array.Empty<string>(), Array.Empty<string>());
            // Missing arguments give an empty epoch, head 0 and no entity entries at all, which is
            // different from entries marked absent.
            if (string.IsNullOrEmpty(companyId) || string.IsNullOrEmpty(year) || entities == null || entities.Count == 0)
                return new ChangeSet("", 0, res);
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // All entities are read from the file that the first entity's key maps to.
                var f = FileForUnlocked(CompanyYearKey(companyId, year, entities[0]));
                // No file yet means there is nothing to diff, so every entity is marked absent and
                // the caller must fetch in full.
                if (!File.Exists(f) && !_open.ContainsKey(f))
                {
                    foreach (var e in entities)
                        res[e] = absent;
                    return new ChangeSet("", 0, res);
                }
                var c = Conn(f);
                var ep = EpochUnlocked(c);
                // head is the newest logged sequence and floor the oldest one still kept; both are
                // 0 when chg is empty.
                long head = ChgScalar(c, "SELECT COALESCE(MAX(seq), 0) FROM chg;"),
                     floor = ChgScalar(c, "SELECT COALESCE(MIN(seq), 0) FROM chg;");
                // A full reset is needed when the cursor is negative, ahead of head, from another
                // epoch, or older than the kept log. For example, with floor 10, since 9 still
                // sees every change after it, but since 8 would miss sequence 9.
                bool reset = since < 0 || since > head || !string.Equals(epoch ?? "", ep, StringComparison.Ordinal)
                             || (floor > 0 && since < floor - 1);
                foreach (var e in entities)
                {
                    if (reset) { res[e] = absent; continue; }
                    var k = CompanyYearKey(companyId, year, e);
                    var ids = new List<string>();
                    // seen removes duplicate ids, so a record changed several times is reported
                    // once, at its first position in sequence order.
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    bool overflow = false;
                    using (var q = c.CreateCommand())
                    {
                        q.CommandText = "SELECT id FROM chg WHERE key = $k AND seq > $s ORDER BY seq;";
                        q.Parameters.AddWithValue("$k", k);
                        q.Parameters.AddWithValue("$s", since);
                        using var r = q.ExecuteReader();
                        while (r.Read())
                        {
                            var id = r.GetString(0);
                            // An empty id ends the scan as overflow. A new id that arrives when
                            // `cap` distinct ids are already collected does the same, so with cap
                            // 5000 the 5001st distinct id turns the entity into a full refetch.
                            if (id.Length == 0 || (seen.Add(id) && ids.Count >= cap)) { overflow = true; break; }
                            // seen grew only if the id was new, so this adds first sightings and
                            // skips repeats.
                            if (seen.Count > ids.Count) ids.Add(id);
                        }
                    }
                    // Row changes can only be read per id when the key is stored as rows. If ids
                    // exist but the kv value is not the rows sentinel, the entity falls back to
                    // absent.
                    if (overflow || (ids.Count > 0 && !string.Equals(KvValueUnlocked(c, k), RowsSentinel, StringComparison.Ordinal)))
                    {
                        res[e] = absent; continue;
                    }
                    var ups = new List<string>();
                    var dels = new List<string>();
                    // Each id resolves to its current stored row; an id with no row now is
                    // reported as deleted.
                    foreach (var id in ids)
                    {
                        var v = RowValueUnlocked(c, k, id);
                        if (v == null) dels.Add(id); else ups.Add(v);
                    }
                    res[e] = new KeyChanges(false, ups, dels);
                }
                // ep and head are returned even with a reset, so the caller can start a fresh
                // cursor from them.
                return new ChangeSet(ep, head, res);
            }
        }

        /// <summary>
        /// Counts every chg row in the key's file, across all keys.
        /// </summary>
        internal long ChangeRowsForTests(string key)
        { lock (_gate) return ChgScalar(Conn(FileForUnlocked(key)), "SELECT COUNT(*) FROM chg;"); }

        /// <summary>
        /// Inserts or replaces record recordId under key unless another record already holds the
        /// same unique value. Returns Taken on a clash, Ok on success or no change, and Failed on
        /// bad input or a failed write.
        /// </summary>
        public ClaimResult UpsertUnique(string key, string recordId, string recordJson, string uniqueField, string writer)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(recordId) || string.IsNullOrEmpty(uniqueField) || recordJson == null)
                return ClaimResult.Failed;
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                JsonNode parsed;
                try { parsed = JsonNode.Parse(recordJson); }
                catch (JsonException) { return ClaimResult.Failed; }
                if (parsed is not JsonObject rec) return ClaimResult.Failed;

                // claim is the value to check for uniqueness; an empty claim skips the clash check
                // below.
                var claim = ClaimValueOf(key, rec, uniqueField);
                var path = FileForUnlocked(key);
                var c = Conn(path);
                // Keys stored as rows take a separate row-based path; the rest of this method
                // edits the raw JSON array.
                if (EnsureRowsUnlocked(c, key))
                    return UpsertUniqueRowsUnlocked(c, key, recordId, rec, claim, uniqueField, writer);

                // A key with no value is treated as an empty array, so the first record creates
                // it.
                var text = ReadRawUnlocked(path, key) ?? "[]";
                var src = System.Text.Encoding.UTF8.GetBytes(text);
                // For the purchase identity field, slots are scanned without a field and the
                // number is read from each record's text with NumOfText. Other fields are compared
                // through Norm on the scanned field.
                bool purchaseKey = string.Equals(uniqueField, PurchaseIdentityField, StringComparison.Ordinal);
                var slots = JsonArraySplice.Scan(src, purchaseKey ? null : uniqueField);
                if (slots == null) return ClaimResult.Failed;

                int ownSlot = -1;
                // If the record already exists and its stored number equals the claim, the claim
                // is cleared. Re-saving a purchase without renumbering then never collides with
                // older duplicates.
                if (purchaseKey)
                {
                    int own = JsonArraySplice.IndexOf(slots, recordId);
                    if (own >= 0)
                    {
                        var curSpan = src.AsSpan(slots[own].Start, slots[own].End - slots[own].Start);
                        string? storedNum = NumOfText(key, System.Text.Encoding.UTF8.GetString(curSpan));
                        if (string.Equals(storedNum ?? "", claim, StringComparison.Ordinal)) claim = "";
                    }
                }
                for (int k = 0; k < slots.Count; k++)
                {
                    if (string.Equals(slots[k].Id, recordId, StringComparison.Ordinal)) ownSlot = k;
                    else if (claim.Length != 0)
                    {
                        // Example for a plain field: a slot field " INV-7 " becomes "inv-7" and
                        // clashes with the claim "inv-7".
                        string cand = !purchaseKey ? Norm(slots[k].Field)
                            : NumOfText(key, System.Text.Encoding.UTF8.GetString(src, slots[k].Start, slots[k].End - slots[k].Start)) ?? "";
                        if (string.Equals(cand, claim, StringComparison.Ordinal)) return ClaimResult.Taken;
                    }
                }
                var newRaw = System.Text.Encoding.UTF8.GetBytes(rec.ToJsonString());
                // A byte-identical replacement returns Ok without writing, so no change is logged
                // and no revision advances.
                if (ownSlot >= 0 && newRaw.AsSpan().SequenceEqual(JsonArraySplice.Raw(src, slots[ownSlot]))) return ClaimResult.Ok;

                var outText = JsonArraySplice.Build(src, slots, ownSlot, newRaw);
                // The array text is rewritten whole with a UTC round-trip timestamp; change and
                // revision notes follow only a successful write.
                if (!PutRawUnlocked(path, key, outText, DateTime.UtcNow.ToString("O"))) return ClaimResult.Failed;
                NoteChange(key); NoteRevision(key, writer);
                return ClaimResult.Ok;
            }
        }

        /// <summary>
        /// Cuts number blocks from the stored counter fields, writes the advanced counters back and
        /// returns the blocks. The blocks are returned only if the write succeeds.
        /// </summary>
        public (bool ok, Dictionary<string, AwayGrant.NumberBlock> blocks) ReserveCounters(
            string key,
            IReadOnlyList<string> fields,
            int size,
            string writer)
        {
            var blocks = new Dictionary<string, AwayGrant.NumberBlock>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(key) || fields == null || fields.Count == 0)
                return (false, blocks);
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var path = FileForUnlocked(key);
                var text = ReadRawUnlocked(path, key);
                JsonObject doc;
                if (string.IsNullOrWhiteSpace(text))
                    doc = new JsonObject();
                else
                {
                    try { doc = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
                    catch (JsonException) { return (false, blocks); }
                }

                var before = new Dictionary<string, long>(StringComparer.Ordinal);
                // Fields that are absent or not numeric are left out of `before`, so CutBlocks
                // never sees them.
                foreach (var field in fields)
                {
                    double? n = doc.TryGetPropertyValue(field, out var node) ? AsNumber(node) : null;
                    // Stored values are floored, so 12.7 counts as 12 and -0.5 counts as -1.
                    if (n != null) before[field] = (long)Math.Floor(n.Value);
                }
                // Every entry of cut.After overwrites its field in the document; the blocks are
                // kept for the return value.
                var cut = AwayPolicy.CutBlocks(before, size);
                blocks = cut.Blocks;
                foreach (var kv in cut.After)
                    doc[kv.Key] = JsonValue.Create(kv.Value);

                // On a failed write an empty map is returned instead of the cut blocks, because
                // the advanced counters were not saved.
                if (!PutRawUnlocked(path, key, doc.ToJsonString(), DateTime.UtcNow.ToString("O")))
                    return (false, new Dictionary<string, AwayGrant.NumberBlock>(StringComparer.Ordinal));
                NoteChange(key);
                NoteRevision(key, writer);
                return (true, blocks);
            }
        }

        /// <summary>
        /// Adds up to `amount` to the meter `id` under key without passing `cap`. Returns the
        /// amount actually taken and the new total; a negative cap means no limit.
        /// </summary>
        public MeterResult MeterTake(string key, string id, double amount, double cap, string writer)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(id) || !double.IsFinite(amount) || amount < 0 || !double.IsFinite(cap))
                return new MeterResult("failed", 0, 0);
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var path = FileForUnlocked(key);
                var text = ReadRawUnlocked(path, key);
                JsonObject doc;
                if (string.IsNullOrWhiteSpace(text))
                    doc = new JsonObject();
                else
                {
                    try { doc = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
                    catch (JsonException) { return new MeterResult("failed", 0, 0); }
                }
                // A missing, non-numeric or non-positive stored value starts the meter at 0.
                double before = doc.TryGetPropertyValue(id, out var node) && AsNumber(node) is double stored && stored > 0d ? stored : 0d;
                // With before 3, amount 5 and cap 6, taken is min(5, 3) = 3 and the meter reaches
                // 6. With before 7 and cap 6, cap - before is -1, which is clamped to 0.
                double taken = cap < 0 ? amount : Math.Max(0d, Math.Min(amount, cap - before));
                // Nothing to take still counts as "ok", and nothing is written, so no change or
                // revision is recorded.
                if (taken <= 0) return new MeterResult("ok", 0, before);
                doc[id] = JsonValue.Create(before + taken);
                if (!PutRawUnlocked(path, key, doc.ToJsonString(), DateTime.UtcNow.ToString("O")))
                    return new MeterResult("failed", 0, before);
                NoteChange(key);
                NoteRevision(key, writer);
                return new MeterResult("ok", taken, before + taken);
            }
        }

        /// <summary>
        /// The interface forms pass a null writer, which NoteRevision records as "".
        /// </summary>
        MeterResult IBookStore.MeterTake(string key, string id, double amount, double cap)
            => MeterTake(key, id, amount, cap, null);
        ClaimResult IBookStore.UpsertUnique(string key, string recordId, string recordJson, string uniqueField)
            => UpsertUnique(key, recordId, recordJson, uniqueField, null);
        bool IBookStore.MergeCounters(string key, string countersJson)
            => MergeCounters(key, countersJson, null);

        /// <summary>
        /// Adds delta to a numeric field of one record and returns the new value. Rows storage is
        /// used when the key has it; otherwise the record is spliced inside the JSON array.
        /// </summary>
        public (bool Found, double NewValue) AdjustNumber(string key, string recordId, string field, double delta, string writer)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(recordId) || string.IsNullOrEmpty(field)) return (false, 0);
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var path = FileForUnlocked(key);
                var adjConn = Conn(path);
                // Because of short-circuiting, EnsureRowsUnlocked runs only for candidate keys
                // that already hold a value.
                if (IsRowsCandidateKey(key) && KvValueUnlocked(adjConn, key) != null
                    && EnsureRowsUnlocked(adjConn, key))
                {
                    var rowText = RowValueUnlocked(adjConn, key, recordId);
                    if (rowText == null) return (false, 0);
                    JsonObject row;
                    try { row = JsonNode.Parse(rowText) as JsonObject; if (row == null) return (false, 0); }
                    catch (JsonException) { return (false, 0); }
                    var newValue = ApplyAdjustment(row, field, delta, writer);
                    PutRowUnlocked(adjConn, key, recordId, row, true, DateTime.UtcNow.ToString("O"));
                    NoteChange(key); NoteRevision(key, writer);
                    return (true, newValue);
                }
                // An empty or missing array has no record to adjust, so the call fails rather than
                // creating one.
                var text = ReadRawUnlocked(path, key);
                if (string.IsNullOrWhiteSpace(text)) return (false, 0);
                var src = System.Text.Encoding.UTF8.GetBytes(text);
                var slots = JsonArraySplice.Scan(src, null);
                if (slots == null) return (false, 0);
                int i = JsonArraySplice.IndexOf(slots, recordId);
                if (i < 0) return (false, 0);
                JsonObject arrayRow;
                try { arrayRow = JsonNode.Parse(JsonArraySplice.Raw(src, slots[i])) as JsonObject; if (arrayRow == null) return (false, 0); }
                catch (JsonException) { return (false, 0); }
                var arrayNewValue = ApplyAdjustment(arrayRow, field, delta, writer);
                var outText = JsonArraySplice.Build(src, slots, i, System.Text.Encoding.UTF8.GetBytes(arrayRow.ToJsonString()));
                if (!PutRawUnlocked(path, key, outText, DateTime.UtcNow.ToString("O"))) return (false, 0);
                NoteChange(key); NoteRevision(key, writer);
                return (true, arrayNewValue);
            }
        }

        /// <summary>
        /// Applies several adjustments to one key and returns a result per change, in order. A
        /// failing change adds (false, 0) and does not stop the rest.
        /// </summary>
        public List<(bool Found, double NewValue)> AdjustMany(string key, IReadOnlyList<(string recordId, string field, double delta)> changes, string writer)
        {
            var results = new List<(bool, double)>(changes != null ? changes.Count : 0);
            if (string.IsNullOrEmpty(key) || changes == null || changes.Count == 0) return results;
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var path = FileForUnlocked(key);
                var c = Conn(path);
                // Keys not held as rows fall back to one AdjustNumber per change. Re-entering
                // `lock (_gate)` on the same thread is allowed for a C# monitor.
                if (!IsRowsCandidateKey(key) || KvValueUnlocked(c, key) == null || !EnsureRowsUnlocked(c, key))
                {
                    foreach (var ch in changes) results.Add(AdjustNumber(key, ch.recordId, ch.field, ch.delta, writer));
                    return results;
                }
                var ts = DateTime.UtcNow.ToString("O");
                bool any = false;
                // All reads and updates share one transaction, so a record named twice sees its
                // first update and the deltas add up.
                using (var tx = c.BeginTransaction())
                {
                    foreach (var ch in changes)
                    {
                        if (string.IsNullOrEmpty(ch.recordId) || string.IsNullOrEmpty(ch.field)) { results.Add((false, 0)); continue; }
                        string? rowText;
                        using (var sel = c.CreateCommand())
                        {
                            sel.Transaction = tx;
                            sel.CommandText = "SELECT value FROM rec WHERE key = $k AND id = $i;";
                            sel.Parameters.AddWithValue("$k", key); sel.Parameters.AddWithValue("$i", ch.recordId);
                            rowText = sel.ExecuteScalar() as string;
                        }
                        if (rowText == null) { results.Add((false, 0)); continue; }
                        JsonObject row;
                        try { row = JsonNode.Parse(rowText) as JsonObject; if (row == null) { results.Add((false, 0)); continue; } }
                        catch (JsonException) { results.Add((false, 0)); continue; }
                        var newValue = ApplyAdjustment(row, ch.field, ch.delta, writer);
                        using (var upd = c.CreateCommand())
                        {
                            upd.Transaction = tx;
                            upd.CommandText = "UPDATE rec SET value = $v, num = $n WHERE key = $k AND id = $i;";
                            upd.Parameters.AddWithValue("$k", key); upd.Parameters.AddWithValue("$i", ch.recordId);
                            upd.Parameters.AddWithValue("$v", row.ToJsonString());
                            upd.Parameters.AddWithValue("$n", NumOf(key, row) ?? (object)DBNull.Value);
                            upd.ExecuteNonQuery();
                        }
                        // Each successful update writes its own change-log entry inside the same
                        // transaction, so ChangesSince sees all or none of the batch.
                        LogChangeUnlocked(c, tx, key, ch.recordId);
                        results.Add((true, newValue));
                        any = true;
                    }
                    // The key is touched once per batch, and only if some change succeeded.
                    if (any) TouchUnlocked(c, tx, key, ts);
                    tx.Commit();
                }
                // One change note and one revision step are made per batch, not per change.
                if (any) { NoteChange(key); NoteRevision(key, writer); }
                return results;
            }
        }

        List<(bool Found, double NewValue)> IBookStore.AdjustMany(string key, IReadOnlyList<(string recordId, string field, double delta)> changes)
            => AdjustMany(key, changes, null);

        /// <summary>
        /// Rewrites the field and the record's rev, updatedAt and device stamps in place, and
        /// returns the new field value.
        /// </summary>
        private static double ApplyAdjustment(JsonObject row, string field, double delta, string writer)
        {
            // A missing or non-numeric field counts as 0. The sum is rounded to 3 places away from
            // zero, so 0.1 + 0.2 is stored as 0.3.
            double newValue = Math.Round((row.TryGetPropertyValue(field, out var node) ? AsNumber(node) ?? 0d : 0d) + delta, 3, MidpointRounding.AwayFromZero);
            row[field] = JsonValue.Create(newValue);
            // rev is truncated to a whole number before the increment, so a stored 4.9 becomes 5.
            double rev = row.TryGetPropertyValue("rev", out var r) ? (AsNumber(r) ?? 0d) : 0d;
            row["rev"] = JsonValue.Create((long)rev + 1);
            row["updatedAt"] = JsonValue.Create(DateTime.UtcNow.ToString("O"));
            if (!string.IsNullOrEmpty(writer)) row["device"] = JsonValue.Create(writer);
            return newValue;
        }

        (bool Found, double NewValue) IBookStore.AdjustNumber(string key, string recordId, string field, double delta)
            => AdjustNumber(key, recordId, field, delta, null);

        /// <summary>
        /// Runs under _gate from the mutating methods and chooses which revision counter a write of
        /// `key` advances.
        /// </summary>
        private void NoteRevision(string key, string writer)
        {
            if (IsMachineryKey(key)) { return; }
            // A trip stamp is device machinery, never a book change.
            if (key.EndsWith(":awayTrips", StringComparison.Ordinal)) { return; }
            // Inbox rows advance inboxRevision, never the book's revision.
            if (key.EndsWith(":awayInbox", StringComparison.Ordinal))
            {
                // If CompanyYearOf cannot read company and year from an inbox key, the key falls
                // through to the book or global counter below.
                if (CompanyYearOf(key) is { } inboxOf) { _inboxRevs[inboxOf] = (_inboxRevs.TryGetValue(inboxOf, out var n) ? n : 0) + 1; return; }
            }
            // A null writer is stored as "", matching the "" that BooksRevision reports for
            // unknown books.
            var w = writer ?? "";
            // Keys with a company and year advance that book's revision; all other keys advance
            // the global revision.
            if (CompanyYearOf(key) is { } cy)
            { _bookRevs[cy] = ((_bookRevs.TryGetValue(cy, out var t) ? t.rev : 0) + 1, w); }
            else { _globalRev++; _globalWriter = w; }
        }

        /// <summary>
        /// Null ids are looked up as ""; a book never written gives (0, "").
        /// </summary>
        public (long Revision, string Stamp) BooksRevision(string companyId, string year)
            { lock (_gate) return _bookRevs.TryGetValue((companyId ?? "", year ?? ""), out var t) ? t : (0, ""); }
        public long InboxRevision(string companyId, string year)
            { lock (_gate) return _inboxRevs.TryGetValue((companyId ?? "", year ?? ""), out var t) ? t : 0; }
        public (long rev, string writer) GlobalRevision()
            { lock (_gate) return (_globalRev, _globalWriter); }

        /// <summary>
        /// Returns a key's stored text, or null if absent. A key held as rows is rebuilt into its
        /// text form by AssembleRows from the "main" rows.
        /// </summary>
        private string? ReadRawUnlocked(string path, string key)
        {
            using var q = Conn(path).CreateCommand();
            q.CommandText = "SELECT value FROM kv WHERE key = $k;";
            q.Parameters.AddWithValue("$k", key);
            string? v = q.ExecuteScalar() as string;
            return string.Equals(v, RowsSentinel, StringComparison.Ordinal)
                ? AssembleRows(Conn(path), key, "main") : v;
        }

        /// <summary>
        /// A string node gives its value; any other node gives its JSON text with surrounding
        /// quotes trimmed, so the number 12 becomes "12".
        /// </summary>
        private static string? AsText(JsonNode? n)
        {
            if (n == null) return null;
            try { return n.GetValue<string>(); } catch (Exception) { }
            try { return n.ToJsonString().Trim('"'); } catch (Exception) { return null; }
        }

        /// <summary>
        /// Only JSON numbers convert; the string "5" or any other non-number gives null instead of
        /// throwing.
        /// </summary>
        private static double? AsNumber(JsonNode? n)
        {
            if (n == null) return null;
            try { return n.GetValue<double>(); } catch (Exception) { return null; }
        }

        /// <summary>
        /// Example: " INV-7 " becomes "inv-7".
        /// </summary>
        private static string Norm(string? s) => (s ?? "").Trim().ToLowerInvariant();

        /// <summary>
        /// True only when incoming has the same prefix, suffix and digit width as stored but a
        /// smaller number. For example, stored "INV-0042" and incoming "INV-0041" gives true, while
        /// "INV-099" against "INV-0100" gives false because the widths differ.
        /// </summary>
        private static bool BackwardsDocNo(string? stored, string? incoming)
        {
            var (ss, ns, ts) = Split(stored);
            var (si, ni, ti) = Split(incoming);
            if (ns == null || ni == null) return false;
            if (!string.Equals(ss, si, StringComparison.Ordinal)) return false;
            if (!string.Equals(ts, ti, StringComparison.Ordinal)) return false;
            // Numbers with a different number of digits are never compared, so widening a number
            // is not treated as going backwards.
            if (ns.Length != ni.Length) return false;
            return long.TryParse(ns, out var a) && long.TryParse(ni, out var b) && b < a;
        }

        /// <summary>
        /// Splits a document number around its last run of digits; a value with no digits gives a
        /// null number.
        /// </summary>
        private static (string prefix, string? number, string suffix) Split(string? no)
        {
            var s = no ?? "";
            // Example: "INV-0042/A" splits into "INV-", "0042" and "/A", and "A1B2" splits into
            // "A1B", "2" and "".
            var m = System.Text.RegularExpressions.Regex.Match(s, @"^(.*?)(\d+)([^\d]*)$");
            if (!m.Success) return (s, null, "");
            return (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
        }

        public string DataFolder { get; }

        /// <summary>
        /// Computed on first use and cached in _instancePath.
        /// </summary>
        public string DatabasePath
            => _instancePath ??= BookFiles.InstancePath(DataFolder);

        /// <summary>
        /// Creates the data folder if needed, then prepares the store under _gate in order: open
        /// the instance file, index the folders on disk, name them, and encrypt stray backups.
        /// </summary>
        public LocalStore(string dataFolder)
        {
            DataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
            Directory.CreateDirectory(DataFolder);
            lock (_gate)
            {
                Conn(DatabasePath);                  // instance file: the one guaranteed home
                LoadFolderMapUnlocked();             // index what exists on disk
                NameFoldersFromMetaUnlocked();       // name the folders that are found
                // Runs after the folder map is loaded, with LogSecurityNote as its callback.
                BookCrypto.EncryptStrayBackups(DataFolder, LogSecurityNote);
            }
        }

        /// <summary>SQLCipher is the engine under every connection, so it is loaded before the first one.</summary>
        static LocalStore() => SqlCipher.Load();

        /// <summary>What UpsertUnique answers.</summary>
        public enum ClaimResult { Ok, Taken, Failed }

        /// <summary>A lease on (key, id) as it stands: Result "ok" (held; after a take, by the taker), "free",
        /// "held" (another owner's live lease), "moved" (not at the generation expected) or "failed".</summary>
        public sealed record FenceState(string Result, string Owner, string Session, long Gen);

        /// <summary>One write of a batch: "set" (Key, Value), "upsert" (Key, Id, Value: a record) or "remove" (Key, Id).</summary>
        public sealed record BatchOp(string Op, string Key, string? Id, string? Value);

        /// <summary>A batch's answer: "ok", "fenced" (the fence is not held at that generation by that owner) or
        /// "failed" with the index of the op that failed (-1 when no op did).</summary>
        public sealed record BatchResult(string Result, int Index);

        /// <summary>The kv value of a key whose records are kept one per rec row; never valid JSON.</summary>
        private const string RowsSentinel = "@rows";
        /// <summary>The uniqueField that claims a purchase's identity (supplier and the supplier's bill number).</summary>
        internal const string PurchaseIdentityField = "purchaseIdentity";
        /// <summary>The kv key holding a book file's epoch.</summary>
        private const string EpochKey = "sys:epoch";
        /// <summary>How many change-log rows a book file keeps; a cursor older than them gets a reset.</summary>
        private const int ChgKeep = 10000;

        /// <summary>Supplier bills entered twice that the last opened book file already held.</summary>
        internal int LegacyPurchaseDuplicates { get; private set; }

        public string? Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var path = FileForUnlocked(key);
                // A read never creates a book file.
                return File.Exists(path) || _open.ContainsKey(path) ? ReadRawUnlocked(path, key) : null;
            }
        }

        /// <summary>
        /// Set, Upsert and Remove are one-op batches with no fence: true when written or when there was
        /// nothing to change (a record already so, a record already gone), false on bad input or a failed write.
        /// </summary>
        public bool Set(string key, string json, string? writer)
            => !string.IsNullOrEmpty(key) && json != null && WriteOne(new BatchOp("set", key, null, json), writer);
        public bool Upsert(string key, string recordId, string recordJson, string? writer)
            => !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(recordId) && recordJson != null
               && WriteOne(new BatchOp("upsert", key, recordId, recordJson), writer);
        public bool Remove(string key, string recordId, string? writer)
            => !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(recordId) && WriteOne(new BatchOp("remove", key, recordId, null), writer);
        public bool Set(string key, string json) => Set(key, json, null);
        public bool Upsert(string key, string recordId, string recordJson) => Upsert(key, recordId, recordJson, null);
        public bool Remove(string key, string recordId) => Remove(key, recordId, null);

        private bool WriteOne(BatchOp op, string? writer)
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return RunOpsUnlocked(new[] { op }, writer).Result == "ok";
            }
        }

        /// <summary>
        /// Merges counters into the key's JSON object: a number only ever moves up, and a document number
        /// ("INV-0042") is taken unless it would step the stored one backwards. False on bad input or a
        /// failed write.
        /// </summary>
        public bool MergeCounters(string key, string countersJson, string? writer)
        {
            if (string.IsNullOrEmpty(key) || countersJson == null) return false;
            JsonObject incoming;
            try { if (JsonNode.Parse(countersJson) is not JsonObject o) return false; incoming = o; }
            catch (JsonException) { return false; }
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var path = FileForUnlocked(key);
                var text = ReadRawUnlocked(path, key);
                JsonObject doc;
                try { doc = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
                catch (JsonException) { return false; }
                bool changed = false;
                foreach (var (name, node) in incoming)
                {
                    doc.TryGetPropertyValue(name, out var stored);
                    if (AsNumber(node) is double n) { if (AsNumber(stored) is double s && s >= n) continue; }
                    else if (node is JsonValue v && v.TryGetValue<string>(out var docNo))
                    {
                        var was = AsText(stored);
                        if (was == docNo || BackwardsDocNo(was, docNo)) continue;
                    }
                    else continue;
                    doc[name] = node!.DeepClone();
                    changed = true;
                }
                if (!changed) return true;
                if (!PutRawUnlocked(path, key, doc.ToJsonString(), DateTime.UtcNow.ToString("O"))) return false;
                NoteChange(key); NoteRevision(key, writer);
                return true;
            }
        }

        /// <summary>
        /// Takes the lease on (key, id) for owner+session when it is free, already theirs, or stale (untouched
        /// for staleMs), and only at generation expectGen; each take moves the generation on by one.
        /// </summary>
        public FenceState FenceTake(string key, string id, string owner, string session, long expectGen, long staleMs)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(owner)) return new FenceState("failed", "", "", 0);
            session ??= "";
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var c = Conn(FileForUnlocked(key));
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var (cur, at) = FenceRowUnlocked(c, key, id);
                bool mine = cur.Owner == owner && cur.Session == session;
                if (cur.Gen > 0 && !mine && now - at < staleMs) return cur with { Result = "held" };
                if (cur.Gen != expectGen) return cur with { Result = "moved" };
                using var q = Cmd(c, null, "INSERT OR REPLACE INTO fence(key, id, owner, session, gen, at) VALUES ($a, $b, $c, $d, $e, $f);",
                    key, id, owner, session, cur.Gen + 1, now);
                q.ExecuteNonQuery();
                return new FenceState("ok", owner, session, cur.Gen + 1);
            }
        }

        public FenceState FenceRead(string key, string id)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(id)) return new FenceState("failed", "", "", 0);
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return FenceRowUnlocked(Conn(FileForUnlocked(key)), key, id).state;
            }
        }

        private static (FenceState state, long at) FenceRowUnlocked(SqliteConnection c, string key, string id)
        {
            using var q = Cmd(c, null, "SELECT owner, session, gen, at FROM fence WHERE key = $a AND id = $b;", key, id);
            using var r = q.ExecuteReader();
            return r.Read()
                ? (new FenceState("ok", r.GetString(0), r.GetString(1), r.GetInt64(2)), r.GetInt64(3))
                : (new FenceState("free", "", "", 0), 0);
        }

        /// <summary>
        /// Applies the ops only while (fenceKey, fenceId) is held at generation gen by owner, all or none.
        /// </summary>
        public BatchResult FencedBatch(string fenceKey, string fenceId, long gen, string owner, IReadOnlyList<BatchOp> ops, string? writer)
        {
            if (string.IsNullOrEmpty(fenceKey) || string.IsNullOrEmpty(fenceId) || ops == null) return new BatchResult("failed", -1);
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var (fence, _) = FenceRowUnlocked(Conn(FileForUnlocked(fenceKey)), fenceKey, fenceId);
                if (fence.Gen == 0 || fence.Gen != gen || fence.Owner != owner) return new BatchResult("fenced", -1);
                return RunOpsUnlocked(ops, writer);
            }
        }

        public BatchResult FencedBatch(string fenceKey, string fenceId, long gen, string owner, IReadOnlyList<BatchOp> ops)
            => FencedBatch(fenceKey, fenceId, gen, owner, ops, null);

        /// <summary>
        /// Applies the ops in one transaction per book file, committed only when every op went through;
        /// otherwise all are rolled back and the index of the failing op is given.
        /// </summary>
        private BatchResult RunOpsUnlocked(IReadOnlyList<BatchOp> ops, string? writer)
        {
            // Files, folders and row storage are settled before any transaction opens.
            var paths = new string[ops.Count];
            for (int i = 0; i < ops.Count; i++)
            {
                paths[i] = FileForUnlocked(ops[i].Key);
                var c = Conn(paths[i]);
                if (ops[i].Op == "upsert" || (ops[i].Op == "remove" && KvValueUnlocked(c, ops[i].Key) != null))
                    EnsureRowsUnlocked(c, ops[i].Key);
            }
            var txs = new Dictionary<string, SqliteTransaction>(StringComparer.OrdinalIgnoreCase);
            var changed = new List<string>();
            int at = 0;
            try
            {
                var ts = DateTime.UtcNow.ToString("O");
                for (; at < ops.Count; at++)
                {
                    if (!txs.TryGetValue(paths[at], out var tx)) txs[paths[at]] = tx = Conn(paths[at]).BeginTransaction();
                    var done = ApplyOpUnlocked(ops[at], paths[at], tx, ts);
                    if (done == null) return new BatchResult("failed", at);
                    if (done == true) changed.Add(ops[at].Key);
                }
                foreach (var tx in txs.Values) tx.Commit();
            }
            catch (SqliteException) { return new BatchResult("failed", Math.Min(at, ops.Count - 1)); }
            finally { foreach (var tx in txs.Values) tx.Dispose(); }
            foreach (var k in changed.Distinct()) { NoteChange(k); NoteRevision(k, writer); }
            return new BatchResult("ok", -1);
        }

        /// <summary>One op inside its file's transaction: true when written, false when there was nothing to
        /// change, null when it cannot be applied.</summary>
        private bool? ApplyOpUnlocked(BatchOp op, string path, SqliteTransaction tx, string ts)
        {
            if (op.Op == "set") return PutRawUnlocked(path, op.Key, op.Value!, ts, tx) ? true : null;
            var c = Conn(path);
            JsonObject? rec = null;
            if (op.Op == "upsert")
            {
                try { rec = JsonNode.Parse(op.Value!) as JsonObject; } catch (JsonException) { }
                if (rec == null) return null;
            }
            if (string.Equals(KvValueUnlocked(c, op.Key), RowsSentinel, StringComparison.Ordinal))
            {
                if (rec != null)
                {
                    if (string.Equals(RowValueUnlocked(c, op.Key, op.Id!), rec.ToJsonString(), StringComparison.Ordinal)) return false;
                    PutRowUnlocked(c, op.Key, op.Id!, rec, true, ts, tx);
                    return true;
                }
                using var del = Cmd(c, tx, "DELETE FROM rec WHERE key = $a AND id = $b;", op.Key, op.Id);
                if (del.ExecuteNonQuery() == 0) return false;
                LogChangeUnlocked(c, tx, op.Key, op.Id!);
                TouchUnlocked(c, tx, op.Key, ts);
                return true;
            }
            // A key kept as one JSON array: the record is spliced in or out of its text.
            var text = ReadRawUnlocked(path, op.Key);
            if (rec == null && string.IsNullOrWhiteSpace(text)) return false;
            var src = System.Text.Encoding.UTF8.GetBytes(text ?? "[]");
            var slots = JsonArraySplice.Scan(src);
            if (slots == null) return null;
            int i = JsonArraySplice.IndexOf(slots, op.Id!);
            var raw = rec == null ? null : System.Text.Encoding.UTF8.GetBytes(rec.ToJsonString());
            if (raw == null ? i < 0 : i >= 0 && JsonArraySplice.Raw(src, slots[i]).SequenceEqual(raw)) return false;
            return PutRawUnlocked(path, op.Key, JsonArraySplice.Build(src, slots, i, raw), ts, tx) ? true : null;
        }

        /// <summary>Every key in the books (the instance file and each company's books), the store's own left out.</summary>
        public List<string> Keys()
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                var keys = new List<string>();
                var paths = new List<string> { DatabasePath };
                foreach (var dir in _folderOf.Values.Where(Directory.Exists))
                {
                    if (File.Exists(BookFiles.CompanyPath(dir))) paths.Add(BookFiles.CompanyPath(dir));
                    paths.AddRange(StorageNames.Files(dir, BookFiles.YearGlobs.Concat(BookFiles.ScanGlobs)).Select(f => f.FullName));
                }
                foreach (var path in paths)
                {
                    using var q = Cmd(Conn(path), null, "SELECT key FROM kv ORDER BY key;");
                    using var r = q.ExecuteReader();
                    while (r.Read())
                        if (!IsMachineryKey(r.GetString(0))) keys.Add(r.GetString(0));
                }
                return keys;
            }
        }

        public bool IsEmpty() => Keys().Count == 0;

        /// <summary>The page's view of a lease: {"result":...,"owner":...,"session":...,"gen":n}.</summary>
        public static object FenceWire(FenceState s) => new { result = s.Result, owner = s.Owner, session = s.Session, gen = s.Gen };

        /// <summary>The page's view of a batch: {"result":...,"index":n}.</summary>
        public static object BatchWire(BatchResult r) => new { result = r.Result, index = r.Index };

        /// <summary>
        /// The page's ops, [{"op":"set","key":..,"value":..}, {"op":"upsert","key":..,"id":..,"value":{..}},
        /// {"op":"remove","key":..,"id":..}], or null when any op is not one of these.
        /// </summary>
        public static IReadOnlyList<BatchOp>? OpsFromJson(JsonElement root)
        {
            if (root.ValueKind != JsonValueKind.Array) return null;
            var ops = new List<BatchOp>();
            foreach (var el in root.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) return null;
                string? op = Str(el, "op"), key = Str(el, "key"), id = Str(el, "id");
                el.TryGetProperty("value", out var value);
                bool usable = !string.IsNullOrEmpty(key) && op switch
                {
                    "set" => value.ValueKind != JsonValueKind.Undefined,
                    "upsert" => !string.IsNullOrEmpty(id) && value.ValueKind == JsonValueKind.Object,
                    "remove" => !string.IsNullOrEmpty(id),
                    _ => false,
                };
                if (!usable) return null;
                ops.Add(new BatchOp(op!, key!, id, value.ValueKind == JsonValueKind.Undefined ? null : value.GetRawText()));
            }
            return ops;
        }

        private static string? Str(JsonElement el, string name)
            => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                foreach (var cn in _open.Values) { SqliteConnection.ClearPool(cn); cn.Dispose(); }
                _open.Clear();
            }
        }

        // ---------------------------------------------------------------
        // Where a key lives.
        // ---------------------------------------------------------------

        /// <summary>
        /// The book file a key lives in: a company-and-year key in that year's book (a scan key in the year's
        /// scanner archive), a company-only key in the company's book, any other key in the instance file.
        /// A company met for the first time gets the next numbered folder, kept in the instance file's map.
        /// </summary>
        private string FileForUnlocked(string key)
        {
            var company = BookFiles.CompanyIdOf(key);
            if (company == null) return DatabasePath;
            if (!_folderOf.TryGetValue(company, out var folder))
            {
                var taken = Directory.GetDirectories(DataFolder).Concat(_folderOf.Values).Select(d => Path.GetFileName(d));
                var name = BookFiles.FolderName(BookFiles.NextSequence(taken));
                folder = _folderOf[company] = Path.Combine(DataFolder, name);
                PutRawUnlocked(DatabasePath, BookFiles.FolderMapPrefix + company, name, DateTime.UtcNow.ToString("O"));
                Directory.CreateDirectory(folder);
                BookFiles.WriteMarker(folder, company, "");
                NameFoldersFromMetaUnlocked();
            }
            var year = BookFiles.YearOf(key);
            if (year == null) return BookFiles.CompanyPath(folder);
            return BookFiles.IsScanKey(key) ? BookFiles.ScanPath(folder, year) : BookFiles.YearPath(folder, year);
        }

        private static string CompanyYearKey(string companyId, string year, string entity)
            => BookFiles.CompanyKeyHead + companyId + BookFiles.YearMid + year + ":" + entity;

        private static (string companyId, string year)? CompanyYearOf(string key)
            => BookFiles.CompanyIdOf(key) is { } c && BookFiles.YearOf(key) is { } y ? (c, y) : null;

        /// <summary>The store's own keys (the folder map, the epoch): never a book change, never listed.</summary>
        private static bool IsMachineryKey(string key)
            => key.StartsWith(BookFiles.FolderMapPrefix, StringComparison.Ordinal) || key == EpochKey;

        /// <summary>A company-year table (its records have ids) may be kept as rows.</summary>
        private static bool IsRowsCandidateKey(string key) => BookFiles.TableOf(key) != null;

        /// <summary>
        /// Indexes the company folders: the instance file's map first, then any folder on disk whose marker
        /// names a company the map lacks (that link is written back to the map).
        /// </summary>
        private void LoadFolderMapUnlocked()
        {
            _folderOf.Clear();
            using (var q = Cmd(Conn(DatabasePath), null, "SELECT key, value FROM kv WHERE substr(key, 1, length($a)) = $a;", BookFiles.FolderMapPrefix))
            using (var r = q.ExecuteReader())
                while (r.Read()) _folderOf[r.GetString(0)[BookFiles.FolderMapPrefix.Length..]] = Path.Combine(DataFolder, r.GetString(1));
            foreach (var dir in Directory.GetDirectories(DataFolder))
            {
                if (BookFiles.ReadMarkerId(dir) is not { Length: > 0 } id || _folderOf.ContainsKey(id)) continue;
                _folderOf[id] = dir;
                PutRawUnlocked(DatabasePath, BookFiles.FolderMapPrefix + id, Path.GetFileName(dir), DateTime.UtcNow.ToString("O"));
            }
        }

        /// <summary>Writes each company's name from "meta" (companies[].id/name) into its folder's marker.</summary>
        private void NameFoldersFromMetaUnlocked()
        {
            JsonArray? companies;
            // meta is the page's; one that is not JSON, or not an object, names nothing.
            try { companies = JsonNode.Parse(KvValueUnlocked(Conn(DatabasePath), "meta") ?? "{}")?["companies"] as JsonArray; }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return; }
            foreach (var co in companies ?? new JsonArray())
            {
                if (co is not JsonObject o || AsText(o["id"]) is not { Length: > 0 } id
                    || !_folderOf.TryGetValue(id, out var dir) || !Directory.Exists(dir)) continue;
                var name = AsText(o["name"]) ?? "";
                if (BookFiles.ReadMarkerName(dir) != name) BookFiles.WriteMarker(dir, id, name);
            }
        }

        /// <summary>Notes the company-year a write touched, and renames the folder markers when "meta" changes.</summary>
        private void NoteChange(string key)
        {
            if (CompanyYearOf(key) is { } cy) _dirtyYears.Add(cy);
            if (key == "meta") NameFoldersFromMetaUnlocked();
        }

        // ---------------------------------------------------------------
        // Tables: kv (one value per key), rec (one row per record of a key kept as rows, in insertion
        // order), chg (the change log ChangesSince reads), fence (the leases).
        // ---------------------------------------------------------------

        private void CreateRowsSchema(SqliteConnection cn)
        {
            Exec(cn, "CREATE TABLE IF NOT EXISTS rec(key TEXT NOT NULL, id TEXT NOT NULL, value TEXT NOT NULL, num TEXT, PRIMARY KEY(key, id));");
            Exec(cn, "CREATE INDEX IF NOT EXISTS rec_num ON rec(key, num);");
            Exec(cn, "CREATE TABLE IF NOT EXISTS chg(seq INTEGER PRIMARY KEY AUTOINCREMENT, key TEXT NOT NULL, id TEXT NOT NULL);");
            Exec(cn, "CREATE INDEX IF NOT EXISTS chg_key ON chg(key, seq);");
            Exec(cn, "CREATE TABLE IF NOT EXISTS fence(key TEXT NOT NULL, id TEXT NOT NULL, owner TEXT NOT NULL, session TEXT NOT NULL, gen INTEGER NOT NULL, at INTEGER NOT NULL, PRIMARY KEY(key, id));");
            using var q = Cmd(cn, null, "SELECT COUNT(*) FROM (SELECT 1 FROM rec WHERE num IS NOT NULL GROUP BY key, num HAVING COUNT(*) > 1);");
            LegacyPurchaseDuplicates = Convert.ToInt32(q.ExecuteScalar());
        }

        /// <summary>A command with $a, $b, ... bound to args in order; it joins the connection's open transaction, if any.</summary>
        private static SqliteCommand Cmd(SqliteConnection c, SqliteTransaction? tx, string sql, params object?[] args)
        {
            var q = c.CreateCommand();
            q.Transaction = tx ?? q.Transaction;
            q.CommandText = sql;
            for (int i = 0; i < args.Length; i++) q.Parameters.AddWithValue("$" + (char)('a' + i), args[i] ?? DBNull.Value);
            return q;
        }

        private static string? KvValueUnlocked(SqliteConnection c, string key)
        {
            using var q = Cmd(c, null, "SELECT value FROM kv WHERE key = $a;", key);
            return q.ExecuteScalar() as string;
        }

        private static string? RowValueUnlocked(SqliteConnection c, string key, string id)
        {
            using var q = Cmd(c, null, "SELECT value FROM rec WHERE key = $a AND id = $b;", key, id);
            return q.ExecuteScalar() as string;
        }

        private static long ChgScalar(SqliteConnection c, string sql)
        {
            using var q = Cmd(c, null, sql);
            return Convert.ToInt64(q.ExecuteScalar());
        }

        /// <summary>The file's epoch, made the first time it is asked for.</summary>
        private static string EpochUnlocked(SqliteConnection c)
        {
            if (KvValueUnlocked(c, EpochKey) is { } ep) return ep;
            ep = Guid.NewGuid().ToString("N");
            using var q = Cmd(c, null, "INSERT INTO kv(key, value, updated_at) VALUES ($a, $b, $c);", EpochKey, ep, DateTime.UtcNow.ToString("O"));
            q.ExecuteNonQuery();
            return ep;
        }

        /// <summary>Logs one change (an empty id: the key's whole value) and lets go of the rows past ChgKeep.</summary>
        private static void LogChangeUnlocked(SqliteConnection c, SqliteTransaction tx, string key, string id)
        {
            using (var q = Cmd(c, tx, "INSERT INTO chg(key, id) VALUES ($a, $b);", key, id)) q.ExecuteNonQuery();
            using (var q = Cmd(c, tx, "DELETE FROM chg WHERE seq <= last_insert_rowid() - $a;", ChgKeep)) q.ExecuteNonQuery();
        }

        private static void TouchUnlocked(SqliteConnection c, SqliteTransaction tx, string key, string ts)
        {
            using var q = Cmd(c, tx, "UPDATE kv SET updated_at = $b WHERE key = $a;", key, ts);
            q.ExecuteNonQuery();
        }

        /// <summary>A key kept as rows, as the JSON array it stands for.</summary>
        private static string AssembleRows(SqliteConnection c, string key, string schema)
        {
            var parts = new List<string>();
            using var q = Cmd(c, null, "SELECT value FROM \"" + schema.Replace("\"", "\"\"") + "\".rec WHERE key = $a ORDER BY rowid;", key);
            using var r = q.ExecuteReader();
            while (r.Read()) parts.Add(r.GetString(0));
            return "[" + string.Join(",", parts) + "]";
        }

        /// <summary>
        /// Writes a key's whole value as text (a key kept as rows stops being rows) and logs it with an empty
        /// id, which sends a sync reader to fetch the key whole. False when the write fails.
        /// </summary>
        private bool PutRawUnlocked(string path, string key, string text, string ts, SqliteTransaction? outer = null)
        {
            try
            {
                var c = Conn(path);
                using var own = outer == null ? c.BeginTransaction() : null;
                var tx = outer ?? own!;
                using (var q = Cmd(c, tx, "DELETE FROM rec WHERE key = $a;", key)) q.ExecuteNonQuery();
                using (var q = Cmd(c, tx, "INSERT OR REPLACE INTO kv(key, value, updated_at) VALUES ($a, $b, $c);", key, text, ts)) q.ExecuteNonQuery();
                LogChangeUnlocked(c, tx, key, "");
                own?.Commit();
                return true;
            }
            catch (SqliteException) { return false; }
        }

        /// <summary>Writes one record's row in place (a new one goes last); logged writes also log it and touch the key.</summary>
        private static void PutRowUnlocked(SqliteConnection c, string key, string id, JsonObject row, bool logged, string ts, SqliteTransaction? outer = null)
        {
            using var own = outer == null ? c.BeginTransaction() : null;
            var tx = outer ?? own!;
            string value = row.ToJsonString();
            object? num = NumOf(key, row);
            using (var q = Cmd(c, tx, "UPDATE rec SET value = $c, num = $d WHERE key = $a AND id = $b;", key, id, value, num))
                if (q.ExecuteNonQuery() == 0)
                    using (var ins = Cmd(c, tx, "INSERT INTO rec(key, id, value, num) VALUES ($a, $b, $c, $d);", key, id, value, num)) ins.ExecuteNonQuery();
            if (logged) { LogChangeUnlocked(c, tx, key, id); TouchUnlocked(c, tx, key, ts); }
            own?.Commit();
        }

        /// <summary>
        /// True when the key is kept as rows, moving a candidate key's stored array (or no value) into rows
        /// first; false for any other key, or an array whose elements are not records with distinct ids.
        /// </summary>
        private bool EnsureRowsUnlocked(SqliteConnection c, string key)
        {
            if (!IsRowsCandidateKey(key)) return false;
            var v = KvValueUnlocked(c, key);
            if (string.Equals(v, RowsSentinel, StringComparison.Ordinal)) return true;
            var rows = new List<(string id, JsonObject row)>();
            if (v != null)
            {
                JsonArray? arr;
                try { arr = JsonNode.Parse(v) as JsonArray; } catch (JsonException) { return false; }
                if (arr == null) return false;
                foreach (var n in arr)
                {
                    if (n is not JsonObject o || AsText(o["id"]) is not { Length: > 0 } id || rows.Any(x => x.id == id)) return false;
                    rows.Add((id, o));
                }
            }
            var ts = DateTime.UtcNow.ToString("O");
            using var tx = c.BeginTransaction();
            using (var q = Cmd(c, tx, "INSERT OR REPLACE INTO kv(key, value, updated_at) VALUES ($a, $b, $c);", key, RowsSentinel, ts)) q.ExecuteNonQuery();
            foreach (var (id, row) in rows) PutRowUnlocked(c, key, id, row, false, ts, tx);
            tx.Commit();
            return true;
        }

        /// <summary>UpsertUnique for a key kept as rows: the same rules as its array path.</summary>
        private ClaimResult UpsertUniqueRowsUnlocked(SqliteConnection c, string key, string recordId, JsonObject rec, string claim, string uniqueField, string? writer)
        {
            var cur = RowValueUnlocked(c, key, recordId);
            bool purchaseKey = string.Equals(uniqueField, PurchaseIdentityField, StringComparison.Ordinal);
            // A purchase re-saved under the identity it already holds makes no claim.
            if (purchaseKey && cur != null && string.Equals(NumOfText(key, cur) ?? "", claim, StringComparison.Ordinal)) claim = "";
            if (claim.Length != 0)
            {
                using var q = purchaseKey
                    ? Cmd(c, null, "SELECT value FROM rec WHERE key = $a AND id <> $b AND num = $c;", key, recordId, claim)
                    : Cmd(c, null, "SELECT value FROM rec WHERE key = $a AND id <> $b;", key, recordId);
                using var r = q.ExecuteReader();
                while (r.Read())
                    if (JsonNode.Parse(r.GetString(0)) is JsonObject other && ClaimValueOf(key, other, uniqueField) == claim) return ClaimResult.Taken;
            }
            if (string.Equals(cur, rec.ToJsonString(), StringComparison.Ordinal)) return ClaimResult.Ok;
            try { PutRowUnlocked(c, key, recordId, rec, true, DateTime.UtcNow.ToString("O")); }
            catch (SqliteException) { return ClaimResult.Failed; }
            NoteChange(key); NoteRevision(key, writer);
            return ClaimResult.Ok;
        }

        /// <summary>The value a record claims: its purchase identity, or its uniqueField normalised.</summary>
        private static string ClaimValueOf(string key, JsonObject rec, string uniqueField)
            => string.Equals(uniqueField, PurchaseIdentityField, StringComparison.Ordinal)
                ? NumOf(key, rec) ?? ""
                : Norm(AsText(rec[uniqueField]));

        /// <summary>
        /// What rec.num holds: for a purchases record, its identity, the supplier (partyId) and the supplier's
        /// bill number (billNo) normalised, e.g. "p1|inv-7"; null for other books or when either is missing.
        /// </summary>
        private static string? NumOf(string key, JsonObject row)
        {
            if (!string.Equals(BookFiles.TableOf(key), "purchases", StringComparison.Ordinal)) return null;
            string party = Norm(AsText(row["partyId"])), bill = Norm(AsText(row["billNo"]));
            return party.Length == 0 || bill.Length == 0 ? null : party + "|" + bill;
        }

        private static string? NumOfText(string key, string recordText)
        {
            try { return JsonNode.Parse(recordText) is JsonObject o ? NumOf(key, o) : null; }
            catch (JsonException) { return null; }
        }
    }
}
