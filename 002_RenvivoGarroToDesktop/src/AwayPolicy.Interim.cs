/*
 * INTERIM, for this branch alone: Away.cs holds the real AwayPolicy, and Away.cs joins the build with
 * issue 4 (Away Mode). Until then this copy of its block cutting lets LocalStore.ReserveCounters build and
 * be tested. Delete this file when Away.cs is in the build (the two would otherwise clash).
 */
namespace Renvivo.GarroTo.Desktop;

public static class AwayPolicy
{
    /// <summary>How many numbers to cut from the top of each counter.</summary>
    public const int DefaultBlock = 200;

    /// <summary>The counters this app hands out blocks from.</summary>
    public static readonly IReadOnlyList<string> BlockedCounters =
        new[] { "nextPurchaseNo", "nextPoNo", "nextGrnNo" };

    /// <summary>Cut the top <paramref name="size"/> numbers off every counter, from where each one currently
    /// stands; a counter never used starts at 1.</summary>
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
