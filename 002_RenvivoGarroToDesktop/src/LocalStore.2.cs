using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Renvivo.GarroTo.Desktop {
/// <summary>Stores the books in SQLite.</summary>
public sealed partial class LocalStore : IBookStore, IDisposable
{
    public string DataFolder { get; }
    /// <summary>This instance's database file.</summary>
    public string DatabasePath => _instancePath ?? (_instancePath = BookFiles.InstancePath(DataFolder));
    private readonly HashSet<string> _accReady = new(StringComparer.Ordinal);
    private readonly Dictionary<(string, string), (long rev, string writer)> _bookRevs = new();
    private string _globalWriter = "";
    private readonly Dictionary<(string, string), long> _inboxRevs = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, SqliteConnection> _open = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _folderOf = new(StringComparer.Ordinal);
    private readonly HashSet<(string comp, string year)> _dirtyYears = new();
    /// <summary>Opens (or creates) the book data inside <paramref name="dataFolder"/>.</summary>
    public LocalStore(string dataFolder)
    {
        DataFolder = dataFolder ?? throw new ArgumentNullException(nameof(dataFolder));
        Directory.CreateDirectory(DataFolder);
        lock (_gate)
        {
            Conn(DatabasePath);
            LoadFolderMapUnlocked();
            NameFoldersFromMetaUnlocked();
            BookCrypto.EncryptStrayBackups(DataFolder, LogSecurityNote);
        }
    }
    private SqliteConnection Conn(string path)
    {
        Net6Compat.ThrowIfDisposed(_disposed, this);
        if (_open.TryGetValue(path, out var existing)) return existing;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try { BookCrypto.EncryptInPlace(path); } catch (Exception ex) { LogEncryptFailure(path, ex); }
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Private };
        var cn = new SqliteConnection(builder.ToString());
        cn.Open();
        BookCrypto.Unlock(cn);
        BookCrypto.RetirePlainOriginal(path, m => LogSecurityNote(m));
        Exec(cn, "PRAGMA journal_mode=WAL;");
        Exec(cn, "PRAGMA synchronous=FULL;");
        Exec(cn, "PRAGMA busy_timeout=5000;");
        Exec(cn, "PRAGMA wal_autocheckpoint=64;");
        Exec(cn, "CREATE TABLE IF NOT EXISTS kv(\r\n    key        TEXT PRIMARY KEY,\r\n    value      TEXT NOT NULL,\r\n    updated_at TEXT NOT NULL\r\n);");
        var before = LegacyPurchaseDuplicates;
        CreateRowsSchema(cn);
        if (LegacyPurchaseDuplicates > 0 && LegacyPurchaseDuplicates != before)
            LogSecurityNote($"Purchase identity: {Path.GetFileName(path)} already holds {LegacyPurchaseDuplicates} supplier bill(s) entered twice - kept as they are; no third copy can be saved.");
        try { Exec(cn, "PRAGMA wal_checkpoint(TRUNCATE);"); } catch { }
        _open[path] = cn;
        return cn;
    }
    private static void LogEncryptFailure(string path, Exception ex) => LogSecurityNote("could not encrypt " + Path.GetFileName(path) + ": " + ex.Message);
    private static void LogSecurityNote(string message) { try { LogFile.Append(Path.Combine(AppPaths.LogsDir, "security.log"), $"{DateTime.Now:u}  {message}" + Environment.NewLine, System.Text.Encoding.ASCII); } catch { /* notice only */ } }
    private static void Exec(SqliteConnection cn, string sql) { using var c = cn.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }

    /// <summary>Everything that changed in one company's year since sequence number <paramref name="since"/>, for the sync worker's incremental push. A client whose epoch differs, or whose <paramref name="since"/> is ahead of or older than what the change log holds, gets every key marked for a full snapshot instead.</summary>
    public ChangeSet ChangesSince(string companyId, string year, string epoch, long since, IReadOnlyList<string> entities, int cap = 5000)
    {
        var none = new Dictionary<string, KeyChanges>(StringComparer.Ordinal);
        var whole = new KeyChanges(true, Array.Empty<string>(), Array.Empty<string>());
        if (string.IsNullOrEmpty(companyId) || string.IsNullOrEmpty(year) || entities == null || entities.Count == 0) return new ChangeSet("", 0L, none);
        lock (_gate)
        {
            Net6Compat.ThrowIfDisposed(_disposed, this);
            var path = FileForUnlocked(CompanyYearKey(companyId, year, entities[0]));
            if (!File.Exists(path) && !_open.ContainsKey(path)) { foreach (var e in entities) none[e] = whole; return new ChangeSet("", 0L, none); }
            var cn = Conn(path);
            var curEpoch = EpochUnlocked(cn);
            var max = ChgScalar(cn, "SELECT COALESCE(MAX(seq), 0) FROM chg;");
            var min = ChgScalar(cn, "SELECT COALESCE(MIN(seq), 0) FROM chg;");
            // The change log is only trusted when the client's epoch matches this database's and its watermark is reachable (`<= max`, and not older than what the log still holds); otherwise every key is answered with a full snapshot.
            var full = since < 0 || since > max || !string.Equals(epoch ?? "", curEpoch, StringComparison.Ordinal) || (min > 0 && since < min - 1);
            foreach (var entity in entities)
            {
                if (full) { none[entity] = whole; continue; }
                var key = CompanyYearKey(companyId, year, entity);
                var upserts = new List<string>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var capped = false;
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "SELECT id FROM chg WHERE key = $k AND seq > $s ORDER BY seq;";
                    cmd.Parameters.AddWithValue("$k", key); cmd.Parameters.AddWithValue("$s", since);
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        var id = rd.GetString(0);
                        if (id.Length == 0) { capped = true; break; }
                        if (seen.Add(id) && upserts.Count >= cap) { capped = true; break; } // a bound on what a lagging client can be made to buffer
                        if (seen.Count > upserts.Count) upserts.Add(id); // the same id notched up twice is still one record
                    }
                }
                if (capped || (upserts.Count > 0 && !string.Equals(KvValueUnlocked(cn, key), RowsSentinel, StringComparison.Ordinal))) { none[entity] = whole; continue; }
                var keyUpserts = new List<string>();
                var deletes = new List<string>();
                foreach (var id in upserts)
                {
                    var row = RowValueUnlocked(cn, key, id);
                    if (row == null) deletes.Add(id); else keyUpserts.Add(row);
                }
                none[entity] = new KeyChanges(false, keyUpserts, deletes);
            }
            return new ChangeSet(curEpoch, max, none);
        }
    }
    /// <summary>How many change-log rows the file holding <paramref name="key"/> has.</summary>
    internal long ChangeRowsForTests(string key) { lock (_gate) return ChgScalar(Conn(FileForUnlocked(key)), "SELECT COUNT(*) FROM chg;"); }
    /// <summary>Inserts or replaces a record, unless its claim value - <paramref name="uniqueField"/> - is already held by a different id, in which case <see cref="ClaimResult.Taken"/> is returned. For <see cref="PurchaseIdentityField"/> the claim value is the purchase identity read from each stored record. <see cref="ClaimResult.Failed"/> when the record is not a JSON object or the store cannot keep it. The claim and the insert are one file update.</summary>
    public ClaimResult UpsertUnique(string key, string recordId, string recordJson, string uniqueField, string writer)
    {
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(recordId) || string.IsNullOrEmpty(uniqueField) || recordJson == null) return ClaimResult.Failed;
        lock (_gate)
        {
            Net6Compat.ThrowIfDisposed(_disposed, this);
            JsonNode parseNode;
            try { parseNode = JsonNode.Parse(recordJson); } catch (JsonException) { return ClaimResult.Failed; }
            if (parseNode is not JsonObject rec) return ClaimResult.Failed;
            var want = ClaimValueOf(key, rec, uniqueField);
            var path = FileForUnlocked(key);
            var cn = Conn(path);
            if (EnsureRowsUnlocked(cn, key)) return UpsertUniqueRowsUnlocked(cn, key, recordId, rec, want, uniqueField, writer);
            var raw = ReadRawUnlocked(path, key) ?? "[]";
            var data = System.Text.Encoding.UTF8.GetBytes(raw);
            var purchase = string.Equals(uniqueField, PurchaseIdentityField, StringComparison.Ordinal);
            var slots = JsonArraySplice.Scan(data, purchase ? null : uniqueField);
            if (slots == null) return ClaimResult.Failed;
            var idx = -1;
            // A bill this id is already recorded under has no claim to make.
            if (purchase)
            {
                var at = JsonArraySplice.IndexOf(slots, recordId);
                if (at >= 0 && string.Equals(NumOfText(key, System.Text.Encoding.UTF8.GetString(data, slots[at].Start, slots[at].End - slots[at].Start)) ?? "", want, StringComparison.Ordinal)) want = "";
            }
            for (var i = 0; i < slots.Count; i++)
            {
                if (string.Equals(slots[i].Id, recordId, StringComparison.Ordinal)) idx = i; // the id's existing row
                else if (want.Length != 0 && string.Equals(purchase ? (NumOfText(key, System.Text.Encoding.UTF8.GetString(data, slots[i].Start, slots[i].End - slots[i].Start)) ?? "") : Norm(slots[i].Field), want, StringComparison.Ordinal)) return ClaimResult.Taken; // another id holds this value
            }
            var fresh = System.Text.Encoding.UTF8.GetBytes(rec.ToJsonString());
            if (idx >= 0 && JsonArraySplice.Raw(data, slots[idx]).SequenceEqual(fresh)) return ClaimResult.Ok; // unchanged - nothing to write
            var rebuilt = JsonArraySplice.Build(data, slots, idx, fresh);
            if (!PutRawUnlocked(path, key, rebuilt, DateTime.UtcNow.ToString("O"))) return ClaimResult.Failed;
            NoteChange(key);
            NoteRevision(key, writer);
            return ClaimResult.Ok;
        }
    }
    /// <summary>Reserves numbered blocks from a key's counters by moving them on by <paramref name="size"/> apiece, and returns each reserved range. <paramref name="fields"/> names the counters to move; only names with a stored numeric entry reserve at all. <b>false</b> when the stored counters cannot be parsed or the write fails. The read, the move-on and the write are one file write.</summary>
    public (bool ok, Dictionary<string, AwayGrant.NumberBlock> reserved) ReserveCounters(string key, IReadOnlyList<string> fields, int size, string writer)
    {
        var reserved = new Dictionary<string, AwayGrant.NumberBlock>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(key) || fields == null || fields.Count == 0) return (false, reserved);
        lock (_gate)
        {
            Net6Compat.ThrowIfDisposed(_disposed, this);
            var path = FileForUnlocked(key);
            var raw = ReadRawUnlocked(path, key);
            JsonObject container;
            if (string.IsNullOrWhiteSpace(raw)) container = new JsonObject();
            else { try { container = JsonNode.Parse(raw) as JsonObject ?? new JsonObject(); } catch (JsonException) { return (false, reserved); } }
            var moves = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var field in fields) if (container.TryGetPropertyValue(field, out var node) && AsNumber(node) is { } n) moves[field] = (long)Math.Floor(n);
            var (ranges, change) = AwayPolicy.CutBlocks(moves, size);
            foreach (var c in change) container[c.Key] = c.Value;
            if (!PutRawUnlocked(path, key, container.ToJsonString(), DateTime.UtcNow.ToString("O"))) return (false, reserved);
            NoteChange(key);
            NoteRevision(key, writer);
            return (true, ranges);
        }
    }
    ClaimResult IBookStore.UpsertUnique(string key, string recordId, string recordJson, string uniqueField) // Bridge: the interface predates the device-of-origin parameter.
        => UpsertUnique(key, recordId, recordJson, uniqueField, null);
    bool IBookStore.MergeCounters(string key, string countersJson) => MergeCounters(key, countersJson, null);
    /// <summary>Changes one number inside a record, read-add-write under this store's lock, writes the record back with its own revision notched up, and returns the rounded result - or false when there is no such record or the store could not keep the change. The device stamp is the caller's <paramref name="writer"/>; null leaves the record's device as it was.</summary>
    public (bool changed, double value) AdjustNumber(string key, string recordId, string field, double delta, string writer)
    {
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(recordId) || string.IsNullOrEmpty(field)) return (false, 0d);
        lock (_gate)
        {
            Net6Compat.ThrowIfDisposed(_disposed, this);
            var path = FileForUnlocked(key);
            var cn = Conn(path);
            string raw;
            byte[] data;
            List<JsonArraySplice.Slot> slots;
            int idx;
            JsonObject row;
            if (IsRowsCandidateKey(key) && KvValueUnlocked(cn, key) != null && EnsureRowsUnlocked(cn, key))
            {
                var rawRow = RowValueUnlocked(cn, key, recordId);
                if (rawRow == null) return (false, 0d);
                JsonObject rowObject;
                try { rowObject = JsonNode.Parse(rawRow) as JsonObject; } catch (JsonException) { return (false, 0d); }
                if (rowObject == null) return (false, 0d);
                var rowNumber = ApplyAdjustment(rowObject, field, delta, writer);
                PutRowUnlocked(cn, key, recordId, rowObject, true, DateTime.UtcNow.ToString("O"));
                NoteChange(key);
                NoteRevision(key, writer);
                return (true, rowNumber);
            }
            raw = ReadRawUnlocked(path, key);
            if (string.IsNullOrWhiteSpace(raw)) return (false, 0d);
            data = System.Text.Encoding.UTF8.GetBytes(raw);
            slots = JsonArraySplice.Scan(data);
            if (slots == null) return (false, 0d);
            idx = JsonArraySplice.IndexOf(slots, recordId);
            if (idx < 0) return (false, 0d);
            try { row = JsonNode.Parse(JsonArraySplice.Raw(data, slots[idx])) as JsonObject; } catch (JsonException) { return (false, 0d); }
            if (row == null) return (false, 0d);
            var result = ApplyAdjustment(row, field, delta, writer);
            var rebuilt = JsonArraySplice.Build(data, slots, idx, System.Text.Encoding.UTF8.GetBytes(row.ToJsonString()));
            if (!PutRawUnlocked(path, key, rebuilt, DateTime.UtcNow.ToString("O"))) return (false, 0d);
            NoteChange(key);
            NoteRevision(key, writer);
            return (true, result);
        }
    }
    /// <summary>Adjusts several numbers of one key's records in a single transaction; each change's result is stored in the matching result slot. One NoteChange/NoteRevision at the end when at least one record changed. A key not held as rows falls back to one AdjustNumber per change.</summary>
    public List<(bool changed, double value)> AdjustMany(string key, IReadOnlyList<(string recordId, string field, double delta)> changes, string writer)
    {
        var results = new List<(bool changed, double value)>(changes?.Count ?? 0);
        if (string.IsNullOrEmpty(key) || changes == null || changes.Count == 0) return results;
        lock (_gate)
        {
            Net6Compat.ThrowIfDisposed(_disposed, this);
            var path = FileForUnlocked(key);
            var cn = Conn(path);
            if (!IsRowsCandidateKey(key) || KvValueUnlocked(cn, key) == null || !EnsureRowsUnlocked(cn, key))
            {
                foreach (var change in changes) results.Add(AdjustNumber(key, change.recordId, change.field, change.delta, writer));
                return results;
            }
            var clock = DateTime.UtcNow.ToString("O");
            var anyChanged = false;
            using var txn = cn.BeginTransaction();
            foreach (var change in changes)
            {
                if (string.IsNullOrEmpty(change.recordId) || string.IsNullOrEmpty(change.field)) { results.Add((false, 0d)); continue; }
                string raw;
                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = txn;
                    cmd.CommandText = "SELECT value FROM rec WHERE key = $k AND id = $i;";
                    cmd.Parameters.AddWithValue("$k", key);
                    cmd.Parameters.AddWithValue("$i", change.recordId);
                    raw = cmd.ExecuteScalar() as string;
                }
                if (raw == null) { results.Add((false, 0d)); continue; }
                JsonObject row;
                try { row = JsonNode.Parse(raw) as JsonObject; } catch (JsonException) { results.Add((false, 0d)); continue; }
                if (row == null) { results.Add((false, 0d)); continue; }
                var after = ApplyAdjustment(row, change.field, change.delta, writer);
                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = txn;
                    cmd.CommandText = "UPDATE rec SET value = $v, num = $n WHERE key = $k AND id = $i;";
                    cmd.Parameters.AddWithValue("$k", key);
                    cmd.Parameters.AddWithValue("$i", change.recordId);
                    cmd.Parameters.AddWithValue("$v", row.ToJsonString());
                    cmd.Parameters.AddWithValue("$n", (object)NumOf(key, row) ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
                LogChangeUnlocked(cn, txn, key, change.recordId);
                results.Add((true, after));
                anyChanged = true;
            }
            if (anyChanged) TouchUnlocked(cn, txn, key, clock);
            txn.Commit();
            if (anyChanged)
            {
                NoteChange(key);
                NoteRevision(key, writer);
            }
            return results;
        }
    }
    List<(bool changed, double value)> IBookStore.AdjustMany(string key, IReadOnlyList<(string recordId, string field, double delta)> changes) => AdjustMany(key, changes, null);
    /// <summary>Adds <paramref name="delta"/> to one number of a record, rounded to three places (halves away from zero), moves the record's own rev on by one, and stamps updatedAt and, when given, the device. Doesn't write, log or notch revisions - the caller does.</summary>
    private static double ApplyAdjustment(JsonObject row, string field, double delta, string writer)
    {
        var cur = row.TryGetPropertyValue(field, out var v) ? AsNumber(v) : null;
        var after = Math.Round((cur ?? 0d) + delta, 3, MidpointRounding.AwayFromZero);
        row[field] = JsonValue.Create(after);
        row["rev"] = JsonValue.Create((long)((row.TryGetPropertyValue("rev", out var rv) ? AsNumber(rv) : null) ?? 0d) + 1L);
        row["updatedAt"] = JsonValue.Create(DateTime.UtcNow.ToString("O"));
        if (!string.IsNullOrEmpty(writer)) row["device"] = JsonValue.Create(writer);
        return after;
    }
    (bool changed, double value) IBookStore.AdjustNumber(string key, string recordId, string field, double delta) => AdjustNumber(key, recordId, field, delta, null);
    /// <summary>Notches the in-memory revision counter a key belongs to: the company-year's inbox counter, the company-year's books counter, or the global one.</summary>
    /// <param name="key">The key that was written.</param>
    /// <param name="writer">The device the change came from. Recorded beside the counter, for <see cref="BooksRevision"/>.</param>
    private void NoteRevision(string key, string writer)
    {
        if (IsMachineryKey(key)) return;
        if (key.EndsWith(":awayTrips", StringComparison.Ordinal)) return;   // the away trips ledger is never counted
        if (key.EndsWith(":awayInbox", StringComparison.Ordinal))
        {
            if (CompanyYearOf(key) is { } comp) { _inboxRevs[comp] = (_inboxRevs.TryGetValue(comp, out var n) ? n : 0L) + 1L; return; } // the per-year inbox's notches feed the inbox counter alone.
        }
        var stamp = writer ?? "";
        if (CompanyYearOf(key) is { } p) { var cur = _bookRevs.TryGetValue(p, out var e) ? e.rev : 0L; _bookRevs[p] = (cur + 1, stamp); }
        else { _globalRev++; _globalWriter = stamp; }
    }
    /// <summary>The local books revision for one company-year and who wrote the latest one. Zero after a restart until something is written here: the counters are in-memory.</summary>
    public (long revision, string writer) BooksRevision(string companyId, string year) { lock (_gate) return _bookRevs.TryGetValue((companyId ?? "", year ?? ""), out var b) ? b : (0L, ""); }
    /// <summary>The revision counter for one company-year's inbox. Zero until something is written in this instance.</summary>
    public long InboxRevision(string companyId, string year) { lock (_gate) return _inboxRevs.TryGetValue((companyId ?? "", year ?? ""), out var n) ? n : 0L; }
    /// <summary>The local global revision - for everything that has no company-year - and who wrote the latest one.</summary>
    public (long revision, string writer) GlobalRevision() { lock (_gate) return (_globalRev, _globalWriter); }
    private string ReadRawUnlocked(string path, string key) { using var cmd = Conn(path).CreateCommand(); cmd.CommandText = "SELECT value FROM kv WHERE key = $k;"; cmd.Parameters.AddWithValue("$k", key); var v = cmd.ExecuteScalar() as string; return string.Equals(v, RowsSentinel, StringComparison.Ordinal) ? AssembleRows(Conn(path), key, "main") : v; }
    private static string AsText(JsonNode n) { if (n == null) return null; try { return n.GetValue<string>(); } catch (Exception) { } try { return n.ToJsonString().Trim('"'); } catch (Exception) { return null; } }
    private static double? AsNumber(JsonNode n) { if (n == null) return null; try { return n.GetValue<double>(); } catch (Exception) { return null; } }
    private static string Norm(string s) => (s ?? "").Trim().ToLowerInvariant();
    /// <summary>True when <paramref name="incoming"/> has the same prefix, tail and digit width as <paramref name="stored"/> but a lower number.</summary>
    private static bool BackwardsDocNo(string stored, string incoming)
    {
        var (ps, pn, pt) = Split(stored); var (is_, in_, it) = Split(incoming);
        if (pn == null || in_ == null) { return false; }
        if (!string.Equals(ps, is_, StringComparison.Ordinal)) return false;
        if (!string.Equals(pt, it, StringComparison.Ordinal)) return false;
        if (pn.Length != in_.Length) return false;
        return long.TryParse(pn, out var n1) && long.TryParse(in_, out var n2) && n2 < n1;
    }
    private static (string prefix, string digits, string tail) Split(string no)
    {
        var s = no ?? "";
        var m = System.Text.RegularExpressions.Regex.Match(s, @"^(.*?)(\d+)([^\d]*)$");
        if (!m.Success) return (s, null, "");
        return (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
    }
}
}
