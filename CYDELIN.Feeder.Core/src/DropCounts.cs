/*
 * Holds per-kind tallies of datagrams that were not re-emitted, plus snapshot records of decoder
 * and uplink state. Being records, these compare by value.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>Counts of datagrams that were not re-emitted, by kind.</summary>
/// <remarks>
/// <see cref="Total"/> preserves the coarse signal for clients that only look at one number.
/// </remarks>
/// <param name="Empty">Zero-length datagrams.</param>
/// <param name="Keepalive">Keepalive datagrams.</param>
/// <param name="Status">Status text.</param>
/// <param name="Stats">Statistics text.</param>
/// <param name="Rejected">Frames the ring refused to take.</param>
public sealed record DropCounts(long Empty, long Keepalive, long Status, long Stats, long Rejected)
{
    /// <summary>Sum of all five counts.</summary>
    public long Total => Empty + Keepalive + Status + Stats + Rejected;

    /// <summary>
    /// Shared all-zero starting value. As a record it cannot be changed in place, so sharing the
    /// one instance is harmless.
    /// </summary>
    public static readonly DropCounts Zero = new(0, 0, 0, 0, 0);
}
