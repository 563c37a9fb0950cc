using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvivo.GarroTo.Desktop;

/// <summary>
/// One change made while this GarroTo is away from the shop.
///
/// Entry-level, not "apply this snapshot at the end": a whole-file snapshot keeps no
/// intent and no history and only wins on the clock.
///
/// A record copied whole rather than a patch of fields, so that two devices editing
/// the same row while they were apart can be resolved by a person rather than by
/// blending two halves into one neither of them wrote.
/// </summary>
public sealed class AwayEntry
{
    /// <summary>
    /// Monotonic per journal. Derived from the highest seq already in the file
    /// rather than counted.
    /// </summary>
    [JsonPropertyName("seq")]
    public long Seq { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>The grant this was made under, so it can be traced back to a ticket.</summary>
    [JsonPropertyName("grantId")]
    public string GrantId { get; set; } = "";

    [JsonPropertyName("companyId")]
    public string CompanyId { get; set; } = "";

    [JsonPropertyName("year")]
    public string Year { get; set; } = "";

    /// <summary>The <c>store</c> the change was made in.</summary>
    [JsonPropertyName("entity")]
    public string Entity { get; set; } = "";

    /// <summary><c>save</c> or <c>delete</c>.</summary>
    [JsonPropertyName("action")]
    public string Action { get; set; } = "save";

    [JsonPropertyName("recordId")]
    public string RecordId { get; set; } = "";

    /// <summary>The whole record, as it now stands. Empty for a delete.</summary>
    [JsonPropertyName("record")]
    public string Record { get; set; } = "";

    /// <summary>Human readable, for the office list and for the status panel.</summary>
    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    [JsonPropertyName("at")]
    public string At { get; set; } = "";

    /// <summary>
    /// Wire-level well-formedness — NOT domain validity. <see cref="AwayJournal"/>'s
    /// tail check leans on this, so it must stay too narrow to see domain garbage.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed =>
        !string.IsNullOrWhiteSpace(Id)
        && Seq >= 1
        && !string.IsNullOrWhiteSpace(CompanyId)
        && !string.IsNullOrWhiteSpace(Entity)
        && !string.IsNullOrWhiteSpace(RecordId)
        && (Action == "save"
            ? !string.IsNullOrWhiteSpace(Record) // a save with no record is not a save
            : Action == "delete");
}

/// <summary>What loading the journal found.</summary>
public sealed class JournalRead
{
    public List<AwayEntry> Entries { get; } = new();

    /// <summary>
    /// The line number of the first line that is NOT a valid entry, or <c>0</c> if
    /// every line is. A torn <i>last</i> line is tolerated because that is the one
    /// shape a crash mid-append leaves behind; anything earlier is corruption.
    /// </summary>
    public int CorruptAtLine { get; set; }

    public bool TornLastLine { get; set; }

    public bool Ok => CorruptAtLine == 0;
}

/// <summary>
/// The append-only journal, <c>journal.jsonl</c> in the folder it is given.
///
/// Append-only and one writer means the normal case has no conflict at all.
/// </summary>
public sealed class AwayJournal
{
    public const string FileName = "journal.jsonl";

    private readonly string _path;
    private readonly object _gate = new();

    public AwayJournal(string folder)
    {
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, FileName);
    }

    public string FilePath => _path;

    /// <summary>
    /// The seq the NEXT entry would take: one past the highest already in the file,
    /// or 1. Computed from the file rather than a counter.
    /// </summary>
    public long NextSeq()
    {
        lock (_gate)
        {
            var read = ReadUnlocked();
            return read.Entries.Count == 0 ? 1 : read.Entries.Max(e => e.Seq) + 1;
        }
    }

    /// <summary>
    /// Append one change and flush it to disk before returning, so a change the
    /// status panel has announced survives a power cut.
    /// </summary>
    public bool Append(AwayEntry entry)
    {
        if (entry == null) return false;

        lock (_gate)
        {
            if (entry.Seq <= 0) entry.Seq = NextSeqUnlocked();
            if (string.IsNullOrWhiteSpace(entry.Id)) entry.Id = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(entry.At)) entry.At = DateTime.UtcNow.ToString("O");
            if (!entry.IsWellFormed) return false;

            var line = JsonSerializer.Serialize(entry);
            if (line.Contains('\n') || line.Contains('\r')) return false;

            try
            {
                var torn = ReadUnlocked().TornLastLine;
                using var stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                // A crash mid-append leaves a last line with no newline: a torn one was never
                // confirmed and is cut off, a whole one is ended, so the new entry gets a line of its own.
                var end = stream.Length;
                while (end > 0) { stream.Position = end - 1; if (stream.ReadByte() == '\n') break; end--; }
                if (torn) stream.SetLength(end);
                var lead = stream.Length > end ? "\n" : "";
                stream.Position = stream.Length;
                var bytes = Encoding.UTF8.GetBytes(lead + line + "\n");
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public JournalRead Read()
    {
        lock (_gate) return ReadUnlocked();
    }

    public int Count()
    {
        lock (_gate) return ReadUnlocked().Entries.Count;
    }

    /// <summary>
    /// Move the journal aside within its own folder, stamped so two merges do not
    /// overwrite each other. Returns where it went, or <c>null</c> if there was
    /// nothing to move or the move failed.
    /// </summary>
    public string? Archive(DateTime now)
    {
        lock (_gate)
        {
            if (!File.Exists(_path)) return null;

            var dir = Path.GetDirectoryName(_path)!;
            var name = $"journal-merged-{now:yyyyMMdd-HHmmss}.jsonl";
            var dest = Path.Combine(dir, name);

            try
            {
                File.Move(_path, dest, overwrite: false);
                return dest;
            }
            catch (Exception)
            {
                // Held, or the stamp already exists. The caller records that the
                // archive did not happen.
                return null;
            }
        }
    }

    private long NextSeqUnlocked()
    {
        var read = ReadUnlocked();
        return read.Entries.Count == 0 ? 1 : read.Entries.Max(e => e.Seq) + 1;
    }

    private JournalRead ReadUnlocked()
    {
        var result = new JournalRead();
        string[] lines;

        try
        {
            if (!File.Exists(_path)) return result;
            lines = File.ReadAllLines(_path);
        }
        catch (Exception)
        {
            result.CorruptAtLine = 1;
            return result;
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            if (raw.Trim().Length == 0) continue;

            AwayEntry? entry = null;
            try { entry = JsonSerializer.Deserialize<AwayEntry>(raw); }
            catch (Exception) { entry = null; }

            if (entry == null || !entry.IsWellFormed)
            {
                if (i == lines.Length - 1)
                {
                    // The last line torn by a crash is expected and safe to drop —
                    // the entry it held was never confirmed to the user.
                    result.TornLastLine = true;
                    continue;
                }

                result.CorruptAtLine = i + 1;
                return result;
            }

            result.Entries.Add(entry);
        }

        // Callers depend on entries being in seq order, so sort rather than trust
        // the file's order.
        result.Entries.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        return result;
    }
}
