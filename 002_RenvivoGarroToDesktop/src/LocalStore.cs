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
        private readonly System.Collections.Generic.HashSet<string> _accReady = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Book revisions keyed by (companyId, year), holding the count of book changes and the
        /// writer of the latest one; BooksRevision reads this and NoteRevision updates it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<(string c, string y), (long v, string w)> _bookRevs = new System.Collections.Generic.Dictionary<(string c, string y), (long v, string w)>();
        private string _globalWriter = "";
        /// <summary>
        /// Inbox revision counts per (companyId, year), advanced only for keys ending ":awayInbox"
        /// and kept apart from _bookRevs.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<(string c, string y), long> _inboxRevs = new System.Collections.Generic.Dictionary<(string c, string y), long>();
        private readonly object _gate = new object();
        /// <summary>
        /// Open connections by file path, ignoring case; ChangesSince treats a path listed here as
        /// existing even if the file is not yet on disk.
        /// </summary>
        private readonly Dictionary<string, SqliteConnection> _open = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _folderOf = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<(string, string)> _dirtyYears = new HashSet<(string, string)>();

        /// <summary>
        /// Returns upserted row values and deleted ids per entity after sequence `since`, plus the
        /// file's current epoch and head sequence. The caller passes these back on its next call.
        /// </summary>
        public ChangeSet ChangesSince(string companyId, string year, string epoch, long since, System.Collections.Generic.IReadOnlyList<string> entities, int cap = 5000)
        {
            var res = new System.Collections.Generic.Dictionary<string, KeyChanges>(StringComparer.Ordinal);
            var absent = new KeyChanges(true, System.Array.Empty<string>(), System.Array.Empty<string>());
            // Missing arguments give an empty epoch, head 0 and no entity entries at all, which is
            // different from entries marked absent.
            if (string.IsNullOrEmpty(companyId) || string.IsNullOrEmpty(year) || entities == null || entities.Count == 0)
                return new ChangeSet("", 0, res);
            lock (_gate)
            {
                Net6Compat.ThrowIfDisposed(_disposed, this);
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
                    var ids = new System.Collections.Generic.List<string>();
                    // seen removes duplicate ids, so a record changed several times is reported
                    // once, at its first position in sequence order.
                    var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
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
                    var ups = new System.Collections.Generic.List<string>();
                    var dels = new System.Collections.Generic.List<string>();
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
                Net6Compat.ThrowIfDisposed(_disposed, this);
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

                int i = -1;
                // If the record already exists and its stored number equals the claim, the claim
                // is cleared. Re-saving a purchase without renumbering then never collides with
                // older duplicates.
                if (purchaseKey)
                {
                    int own = JsonArraySplice.IndexOf(slots, recordId);
                    if (own >= 0)
                    {
                        var curSpan = src.AsSpan(slots[own].Start, slots[own].End - slots[own].Start);
                        string? renumCur = NumOfText(key, System.Text.Encoding.UTF8.GetString(curSpan));
                        if (string.Equals(renumCur ?? "", claim, StringComparison.Ordinal)) claim = "";
                    }
                }
                for (int k = 0; k < slots.Count; k++)
                {
                    if (string.Equals(slots[k].Id, recordId, StringComparison.Ordinal)) i = k;
                    else if (claim.Length != 0)
                    {
                        // Example for a plain field: a slot field " INV-7 " becomes "inv-7" and
                        // clashes with the claim "inv-7".
                        string cand = !purchaseKey ? Norm(slots[k].Field)
                            : NumOfText(key, System.Text.Encoding.UTF8.GetString(src, slots[k].Start, slots[k].End - slots[k].Start)) ?? "";
                        if (string.Equals(cand, claim, StringComparison.Ordinal)) return ClaimResult.Taken;
                    }
                }
                var renderedNew = rec.ToJsonString();
                var newRaw = System.Text.Encoding.UTF8.GetBytes(renderedNew);
                // A byte-identical replacement returns Ok without writing, so no change is logged
                // and no revision advances.
                if (i >= 0 && newRaw.AsSpan().SequenceEqual(JsonArraySplice.Raw(src, slots[i]))) return ClaimResult.Ok;

                var outText = JsonArraySplice.Build(src, slots, i, newRaw);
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
            var recovery = new Dictionary<string, AwayGrant.NumberBlock>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(key) || fields == null || fields.Count == 0)
                return (false, recovery);
            lock (_gate)
            {
                Net6Compat.ThrowIfDisposed(_disposed, this);
                var path = FileForUnlocked(key);
                var text = ReadRawUnlocked(path, key);
                JsonObject doc;
                if (string.IsNullOrWhiteSpace(text))
                    doc = new JsonObject();
                else
                {
                    try { doc = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
                    catch (JsonException) { return (false, recovery); }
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
                // Every entry of cut.after overwrites its field in the document; the blocks are
                // kept for the return value.
                var cut = AwayPolicy.CutBlocks(before, size);
                recovery = cut.blocks;
                foreach (var kv in cut.after)
                    doc[kv.Key] = JsonValue.Create(kv.Value);

                // On a failed write an empty map is returned instead of the cut blocks, because
                // the advanced counters were not saved.
                if (!PutRawUnlocked(path, key, doc.ToJsonString(), DateTime.UtcNow.ToString("O")))
                    return (false, new Dictionary<string, AwayGrant.NumberBlock>(StringComparer.Ordinal));
                NoteChange(key);
                NoteRevision(key, writer);
                return (true, recovery);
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
                Net6Compat.ThrowIfDisposed(_disposed, this);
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
        public (bool ok, double newValue) AdjustNumber(string key, string recordId, string field, double delta, string writer)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(recordId) || string.IsNullOrEmpty(field)) return (false, 0);
            lock (_gate)
            {
                Net6Compat.ThrowIfDisposed(_disposed, this);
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
                JsonObject row2;
                try { row2 = JsonNode.Parse(JsonArraySplice.Raw(src, slots[i])) as JsonObject; if (row2 == null) return (false, 0); }
                catch (JsonException) { return (false, 0); }
                var newValue2 = ApplyAdjustment(row2, field, delta, writer);
                var outText = JsonArraySplice.Build(src, slots, i, System.Text.Encoding.UTF8.GetBytes(row2.ToJsonString()));
                if (!PutRawUnlocked(path, key, outText, DateTime.UtcNow.ToString("O"))) return (false, 0);
                NoteChange(key); NoteRevision(key, writer);
                return (true, newValue2);
            }
        }

        /// <summary>
        /// Applies several adjustments to one key and returns a result per change, in order. A
        /// failing change adds (false, 0) and does not stop the rest.
        /// </summary>
        public System.Collections.Generic.List<(bool ok, double newValue)> AdjustMany(string key, System.Collections.Generic.IReadOnlyList<(string recordId, string field, double delta)> changes, string writer)
        {
            var results = new System.Collections.Generic.List<(bool, double)>(changes != null ? changes.Count : 0);
            if (string.IsNullOrEmpty(key) || changes == null || changes.Count == 0) return results;
            lock (_gate)
            {
                Net6Compat.ThrowIfDisposed(_disposed, this);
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

        System.Collections.Generic.List<(bool ok, double newValue)> IBookStore.AdjustMany(string key, System.Collections.Generic.IReadOnlyList<(string recordId, string field, double delta)> changes)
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

        (bool ok, double newValue) IBookStore.AdjustNumber(string key, string recordId, string field, double delta)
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
                if (CompanyYearOf(key) is var inboxOf && inboxOf.HasValue) { _inboxRevs[inboxOf.Value] = (_inboxRevs.TryGetValue(inboxOf.Value, out var n) ? n : 0) + 1; return; }
            }
            // A null writer is stored as "", matching the "" that BooksRevision reports for
            // unknown books.
            var w = writer ?? "";
            // Keys with a company and year advance that book's revision; all other keys advance
            // the global revision.
            if (CompanyYearOf(key) is var cy && cy.HasValue)
            { _bookRevs[cy.Value] = ((_bookRevs.TryGetValue(cy.Value, out var t) ? t.v : 0) + 1, w); }
            else { _globalRev++; _globalWriter = w; }
        }

        /// <summary>
        /// Null ids are looked up as ""; a book never written gives (0, "").
        /// </summary>
        public (long rev, string writer) BooksRevision(string companyId, string year)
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
            using var c = Conn(path).CreateCommand();
            c.CommandText = "SELECT value FROM kv WHERE key = $k;";
            c.Parameters.AddWithValue("$k", key);
            string? v = c.ExecuteScalar() as string;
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
    }
}
