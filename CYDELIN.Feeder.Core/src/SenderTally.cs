/*
 * Keeps running pass and drop counts per sender address, and the time each sender last passed, for
 * readers on other threads. Count records each outcome, Wius counts recent passing senders whose
 * address starts with 7, Snapshot copies the totals, and Clear empties both dictionaries. One lock
 * guards both dictionaries.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>
/// One sender address, and how many of its packets passed and were dropped.
/// </summary>
public sealed record SenderCount(string Address, int? Channel, long Packets, long Dropped, DateTimeOffset LastHeard);

/// <summary>
/// The per-sender traffic log: how many packets of each sender passed and were
/// dropped, and when each sender last passed.
/// </summary>
public sealed class SenderTally
{
    /// <summary>
    /// A pass exactly one minute old still counts.
    /// </summary>
    public static readonly TimeSpan WiuWindow = TimeSpan.FromMinutes(1);
    private readonly object _gate = new();
    /// <summary>
    /// Holds immutable records, so each update replaces the whole entry.
    /// </summary>
    private readonly Dictionary<string, SenderCount> _senders = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the latest pass time written for each sender, used only by Wius.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _passed = new(StringComparer.Ordinal);

    public void Clear()
    {
        lock (_gate)
        {
            _senders.Clear();
            _passed.Clear();
        }
    }

    /// <summary>Count one packet's outcome against its sender.</summary>
    public void Count(string address, int? channel, bool passed, bool dropped, DateTimeOffset at,
        DateTimeOffset? received = null)
    {
        // A packet that neither passed nor dropped is not recorded.
        if (!passed && !dropped) return;
        lock (_gate)
        {
            // A report older than LastHeard still adds to the counts. A null channel keeps the
            // previous channel.
            var existing = _senders.GetValueOrDefault(address);
            // The newest report sets the channel and the last-heard time.
            var newest = existing is null || at >= existing.LastHeard;
            _senders[address] = new SenderCount(address, newest ? channel ?? existing?.Channel : existing!.Channel,
                (existing?.Packets ?? 0) + (passed ? 1 : 0),
                (existing?.Dropped ?? 0) + (dropped ? 1 : 0),
                newest ? at : existing!.LastHeard);
            // A pass is timed by when it was received, when that is known.
            if (passed) _passed[address] = received ?? at;
        }
    }

    /// <summary>How many senders whose address starts with 7 passed within the last minute.</summary>
    public int Wius(DateTimeOffset now)
    {
        lock (_gate)
            return _passed.Count(p => p.Key.StartsWith('7') && now - p.Value <= WiuWindow);
    }

    public IReadOnlyList<SenderCount> Snapshot()
    {
        // Copies the records so callers can read them outside the lock.
        lock (_gate)
            return [.. _senders.Values];
    }
}
