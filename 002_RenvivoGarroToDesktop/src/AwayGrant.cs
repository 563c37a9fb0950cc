/*
 * The Away Mode grant: what the shop allows a computer to do while it is away.
 */
namespace Renvivo.GarroTo.Desktop;

public sealed class AwayGrant
{
    /// <summary>A block of bill numbers handed out for one counter: From..To, Next is the next to use.</summary>
    public sealed class NumberBlock
    {
        public long From { get; set; }
        public long To { get; set; }
        public long Next { get; set; }
    }
}
