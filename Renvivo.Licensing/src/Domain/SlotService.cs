namespace Renvivo.Licensing.Domain;

/// <summary>
/// A counter holding one of the licence's extra-user slots.
///
/// <para><paramref name="MachineName"/> is what the seller sees when a
/// counter is refused, so it is the host's name, not a GUID.</para>
/// </summary>
public sealed record SlotHolder(
    string SlotId, string ClientId, string MachineName,
    DateTimeOffset HeldUntil, string Version = "", bool MayBill = true);

public sealed record SlotResult(bool Ok, string? SlotId, int RenewWithin,
    string? Reason, IReadOnlyList<SlotHolder> Holders, bool MayBill = true);

/// <summary>
/// The counter roster. A counter holds a slot for as long as it keeps
/// renewing it; a slot that is not renewed within the lease expires and
/// frees its place for another counter.
/// </summary>
public sealed class CounterSlots
{
    public const int LeaseSeconds = 60;
    public const int HeartbeatSeconds = 20;
    public const string BehindMessage =
        "This counter is running an older version of GarroTo than the main " +
        "counter. You can look things up, print and take reports on it, but " +
        "new entries have to be made on the main counter until it is updated.";

    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, SlotHolder> _held = new();

    public CounterSlots(Func<DateTimeOffset>? now = null) =>
        _now = now ?? (() => DateTimeOffset.UtcNow);

    /// <summary>
    /// Acquire or renew. Renewal never fails for a counter already holding
    /// a slot.
    /// </summary>
    public SlotResult Acquire(string clientId, string machineName,
                              int extraUsers) =>
        Acquire(clientId, machineName, extraUsers, "", "");

    /// <summary>
    /// Acquire or renew, knowing the versions involved.
    /// <para>A counter running an <i>earlier</i> build than the owner's is
    /// still granted the slot, but is marked as not allowed to bill and is
    /// told why.</para>
    /// </summary>
    public SlotResult Acquire(string clientId, string machineName, int extraUsers,
                              string clientVersion, string ownerVersion)
    {
        lock (_gate)
        {
            var now = _now();
            Expire(now);

            if (string.IsNullOrWhiteSpace(clientId))
            {
                return Refuse(
                    "This counter did not identify itself.",
                    now);
            }

            var upToDate = MayBillAt(clientVersion, ownerVersion);

            if (_held.TryGetValue(clientId, out var mine))
            {
                _held[clientId] = mine with
                {
                    HeldUntil = now.AddSeconds(LeaseSeconds),
                    Version = clientVersion,
                    MayBill = upToDate
                };
                return new SlotResult(true, mine.SlotId, HeartbeatSeconds,
                    upToDate ? "" : BehindMessage, Snapshot(), upToDate);
            }

            if (extraUsers <= 0)
            {
                return Refuse(
                    "This licence covers the main counter only. Call RENVIVO " +
                    "TECHNOLOGY LLP to add an extra user.",
                    now);
            }

            if (_held.Count >= extraUsers)
            {
                return Refuse(
                    $"All {extraUsers} extra user{(extraUsers == 1 ? "" : "s")} " +
                    "on this licence are in use. Close GarroTo on one of the " +
                    "machines below, or call RENVIVO to add another.",
                    now);
            }

            var slot = new SlotHolder(
                Guid.NewGuid().ToString("N")[..12],
                clientId,
                string.IsNullOrWhiteSpace(machineName) ? "(unnamed)" : machineName.Trim(),
                now.AddSeconds(LeaseSeconds),
                clientVersion ?? "",
                upToDate);
            _held[clientId] = slot;

            return new SlotResult(true, slot.SlotId, HeartbeatSeconds,
                upToDate ? "" : BehindMessage, Snapshot(), upToDate);
        }
    }

    /// <summary>
    /// May a counter on <paramref name="clientVersion"/> write, knowing the
    /// owner is on <paramref name="ownerVersion"/>?
    /// <para>A version that will not parse is never blocked.</para>
    /// </summary>
    public static bool MayBillAt(string? clientVersion, string? ownerVersion)
    {
        if (!Version.TryParse((clientVersion ?? "").Trim(), out var mine)) return true;
        if (!Version.TryParse((ownerVersion ?? "").Trim(), out var owner)) return true;
        return mine >= owner;
    }

    public void Release(string? clientId)
    {
        lock (_gate) { if (clientId != null) _held.Remove(clientId); }
    }

    public IReadOnlyList<SlotHolder> Holders()
    {
        lock (_gate) { Expire(_now()); return Snapshot(); }
    }

    public int Available(int extraUsers)
    {
        lock (_gate) { Expire(_now()); return Math.Max(0, extraUsers - _held.Count); }
    }

    private void Expire(DateTimeOffset now)
    {
        foreach (var id in _held.Where(kv => kv.Value.HeldUntil <= now)
                                .Select(kv => kv.Key).ToList())
        {
            _held.Remove(id);
        }
    }

    private List<SlotHolder> Snapshot() =>
        _held.Values.OrderBy(h => h.MachineName).ToList();

    private SlotResult Refuse(string why, DateTimeOffset now) =>
        new(false, null, HeartbeatSeconds, why, Snapshot());
}
