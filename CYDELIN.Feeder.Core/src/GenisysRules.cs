/*
 * Sorts incoming messages by whether their lane and station are already in GenisysMemory. Each
 * Offer returns a list of outcomes that say, for each item, whether to send it and why. Timed-out
 * holds always come first in that list. Held items and first sightings live only in this instance,
 * and Stop discards both but leaves learned stations in memory.
 */

namespace CYDELIN.Feeder.Core;

// Messages from stations it never heard of are held, not sent. A station heard again in time
// is learned as real and every held message for it is released in order; held messages for
// one that never is are dropped once the hold runs out.
public sealed class GenisysRules<T>(GenisysMemory memory, TimeSpan? hold = null)
{
    private readonly List<Held> _held = [];
    private readonly Dictionary<(int?, byte), DateTimeOffset> _seen = [];
    /// <summary>
    /// When no hold time is given, it falls back to SiteRules.Hold.
    /// </summary>
    private readonly TimeSpan _hold = hold ?? SiteRules.Hold;
    private long _released;
    private long _dropped;

    public GenisysMemory Memory { get; } = memory;

    public SiteRulesCounts Counts => new(_held.Count, _released, _dropped);

    public List<SiteOutcome<T>> Offer(T item, int? lane, ReadOnlySpan<byte> message,
        DateTimeOffset now)
    {
        // The station is the message's second byte, so the message needs at least two bytes.
        var station = message[1];
        var outcomes = Expire(now);
        if (Memory.Knows(lane, station))
        {
            Memory.Heard(lane, station, now);
        }
        else if (_seen.Remove((lane, station)))
        {
            Memory.Learn(lane, station, now);
            foreach (var h in _held.Where(h => h.Lane == lane && h.Station == station).ToList())
            {
                _held.Remove(h);
                _released++;
                outcomes.Add(new SiteOutcome<T>(h.Item, true,
                    $"held_station,released_after={(int)(now - h.At).TotalSeconds}s"));
            }
        }
        else
        {
            // A first sighting is held with no outcome for the item itself. Its outcome comes
            // later, on release or on drop.
            _seen[(lane, station)] = now;
            _held.Add(new Held(item, lane, station, now));
            return outcomes;
        }
        outcomes.Add(new SiteOutcome<T>(item, true, null));
        return outcomes;
    }

    public List<SiteOutcome<T>> Stop()
    {
        // Every held item is reported as not sent, and the drop count rises by the same number.
        var outcomes = _held.Select(static h => new SiteOutcome<T>(h.Item, false, "held_at_stop")).ToList();
        _dropped += _held.Count;
        _held.Clear();
        _seen.Clear();
        return outcomes;
    }

    private List<SiteOutcome<T>> Expire(DateTimeOffset now)
    {
        var outcomes = new List<SiteOutcome<T>>();
        // The comparison is strictly greater, so an item held exactly the hold time still waits.
        // _seen entries age out on the same rule.
        foreach (var h in _held.Where(h => now - h.At > _hold).ToList())
        {
            _held.Remove(h);
            _dropped++;
            outcomes.Add(new SiteOutcome<T>(h.Item, false, "dropped_station"));
        }
        foreach (var key in _seen.Where(s => now - s.Value > _hold).Select(static s => s.Key).ToList())
        {
            _seen.Remove(key);
        }
        return outcomes;
    }

    private sealed record Held(T Item, int? Lane, byte Station, DateTimeOffset At);
}
