/*
 * What the page's bridge asks of a book store, and the answer shapes the store hands back: a meter
 * take, and the change set a sync worker reads after its last cursor. LocalStore is the store.
 */
namespace Renvivo.GarroTo.Desktop;

/// <summary>The book calls HostBridge makes on whichever store it was given.</summary>
public interface IBookStore
{
    string? Get(string key);
    bool Set(string key, string json);
    bool Upsert(string key, string recordId, string recordJson);
    bool Remove(string key, string recordId);
    LocalStore.ClaimResult UpsertUnique(string key, string recordId, string recordJson, string uniqueField);
    LocalStore.FenceState FenceTake(string key, string id, string owner, string session, long expectGen, long staleMs);
    LocalStore.FenceState FenceRead(string key, string id);
    LocalStore.BatchResult FencedBatch(string fenceKey, string fenceId, long gen, string owner, IReadOnlyList<LocalStore.BatchOp> ops);
    bool MergeCounters(string key, string countersJson);
    MeterResult MeterTake(string key, string id, double amount, double cap);
    (bool Found, double NewValue) AdjustNumber(string key, string recordId, string field, double delta);
    List<(bool Found, double NewValue)> AdjustMany(string key, IReadOnlyList<(string recordId, string field, double delta)> changes);
    (long Revision, string Stamp) BooksRevision(string companyId, string year);
    bool IsEmpty();
    List<string> Keys();
    string DatabasePath { get; }
}

/// <summary>A meter take: Result "ok" or "failed", the amount taken and the meter's total after it.</summary>
public sealed record MeterResult(string Result, double Taken, double Used);

/// <summary>One entity's changes: Absent means the caller must fetch it whole; else the rows upserted and the ids deleted.</summary>
public sealed record KeyChanges(bool Absent, IReadOnlyList<string> Upserts, IReadOnlyList<string> Deletes);

/// <summary>A book file's epoch and head sequence (the caller's next cursor), with the changes per entity.</summary>
public sealed record ChangeSet(string Epoch, long Head, IReadOnlyDictionary<string, KeyChanges> Entities);
