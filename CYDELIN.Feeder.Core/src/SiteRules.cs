/*
 * Sorts CYDELIN frames by whether they fit what the site memory has learned. Offer sends a frame
 * that fits at once and holds one that is novel or deviates, with no outcome for it now; a held
 * frame is released when a second copy corroborates it (another key or path, two in a row when
 * that is on, or an FM copy taught) and dropped once the hold runs out. A held frame leaves a
 * sighting in the memory, so a copy that comes after its hold ran out, or after a restart, is
 * still corroborated within Recall. Teach learns FM frames into the memory. Timed-out holds always
 * come first in a returned list. Held items live only in this instance; Stop hands them all back
 * unsent.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>The site rules' windows.</summary>
public static class SiteRules
{
    /// <summary>How long a frame waits for a second copy before it is dropped.</summary>
    public static readonly TimeSpan Hold = TimeSpan.FromSeconds(60);

    /// <summary>How long a sighting of a held frame still corroborates a later copy.</summary>
    public static readonly TimeSpan Recall = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long a sighting of changed bytes in a known type still corroborates the same change; a
    /// site's states come back over hours, so this is longer than Recall.
    /// </summary>
    public static readonly TimeSpan PayloadRecall = TimeSpan.FromDays(1);
}

// Frames the memory cannot vouch for are held, not sent. One seen again in a way that is not the
// same decode of the same transmission is taken as real: it is learned and every held copy of it
// is released in order. Held frames never seen again are dropped once the hold runs out.
public sealed class SiteRules<T>(SiteMemory memory, TimeSpan? hold, bool sendTwoRow, bool lengthsOnly, bool counterHold, bool dataHold)
{
    /// <summary>Payload bytes before this position (the label and the counter after it) are counter bytes.</summary>
    private const int CounterEnd = 4;

    /// <summary>A sender whose types hold fewer records is still having its lengths learned.</summary>
    private const int KnownAfter = 5;

    /// <summary>A deviation this many bits from a state already seen is one indication changing.</summary>
    private const int NearBits = 1;

    private readonly List<Held> _held = [];
    /// <summary>The last frame offered under each key, for two in a row.</summary>
    private readonly Dictionary<string, string> _last = new(StringComparer.Ordinal);
    private readonly TimeSpan _hold = hold ?? SiteRules.Hold;
    private long _released;
    private long _dropped;

    public SiteMemory Memory { get; } = memory;

    public SiteRulesCounts Counts => new(_held.Count, _released, _dropped);

    /// <summary>
    /// Checks a frame: the outcomes of held frames it releases or that timed out, and its own,
    /// except when it is held.
    /// </summary>
    public List<SiteOutcome<T>> Offer(T item, string hex, string? key, DateTimeOffset now, SiteSpan? span, bool degraded, DateTimeOffset? frameAt)
    {
        var outcomes = Expire(now);
        var at = frameAt ?? now;
        var record = SiteRecord.Read(hex);
        var inRow = _last.TryGetValue(key ?? "", out var last) && last == hex;
        _last[key ?? ""] = hex;

        // A frame already held is corroborated by this copy, or held beside it.
        var copies = _held.FindAll(h => h.Hex == hex);
        if (copies.Count > 0)
        {
            if (!copies.Exists(h => h.Key != key || sendTwoRow && inRow && (span is null || h.Span != span)))
            {
                _held.Add(new Held(item, hex, copies[0].Why, key, span, now, record));
                return outcomes;
            }

            Release(copies, now, outcomes);
            if (!degraded && record is not null)
            {
                LearnReleased(record, hex, at, copies[0].Why);
            }

            outcomes.Add(new SiteOutcome<T>(item, true, null));
            return outcomes;
        }

        var (why, family, deviations) = lengthsOnly ? ByLength(record) : Check(record);
        if (why is null)
        {
            if (record is not null && !degraded && (lengthsOnly || family))
            {
                Memory.Learn(record, hex, at, family);
            }
            else if (record is not null)
            {
                Memory.Touch(record, at);
            }

            outcomes.Add(new SiteOutcome<T>(item, true, null));
            return outcomes;
        }

        // Seen before, in an earlier hold that ran out or before a restart.
        var reason = deviations.Count > 0 ? "payload" : why;
        if (record is not null && Memory.Sightings.Find(g => Sighted(g, record, hex, reason, deviations, now)) is { } sighting)
        {
            Memory.Sightings.Remove(sighting);
            if (!degraded)
            {
                LearnReleased(record, hex, at, why);
            }

            outcomes.Add(new SiteOutcome<T>(item, true, null));
            return outcomes;
        }

        // A first sighting is held with no outcome for the item itself. Its outcome comes later,
        // on release or on drop.
        _held.Add(new Held(item, hex, why, key, span, now, record));
        if (record is not null && !degraded)
        {
            Memory.Sightings.Add(new SiteMemory.Sighting(now, reason, record, deviations, hex,
                key?.StartsWith("history_", StringComparison.Ordinal) != true,
                reason == "payload" && record.Type is { } type ? Memory.Template(type)?.Generation : null));
        }

        return outcomes;
    }

    /// <summary>
    /// Learns an FM frame, unless it is degraded, and releases the held copies it corroborates. The
    /// taught item comes back unsent.
    /// </summary>
    public List<SiteOutcome<T>> Teach(T item, string hex, DateTimeOffset now, SiteSpan? span, bool degraded, DateTimeOffset? frameAt)
    {
        var outcomes = Expire(now);
        if (!degraded && SiteRecord.Read(hex) is { } record)
        {
            // A changing stream whose types this record fits goes back to learning at its offset:
            // the change is in the bytes, not the stream.
            if (record is { Stream: { } key, Offset: { } offset } && Memory.Stream(key) is { Variable: true } && Memory.FitsSoFar(record))
            {
                Memory.Relearn(key, offset);
            }

            // Repeats are learned too: a type's records count them.
            Memory.Learn(record, hex, frameAt ?? now);
            Release(_held.FindAll(h => h.Hex == hex || h.Record is { Type: { } t, Payload: { } p } && t == record.Type && p == record.Payload), now, outcomes);
        }

        outcomes.Add(new SiteOutcome<T>(item, false, null));
        return outcomes;
    }

    public List<SiteOutcome<T>> Stop()
    {
        // Every held item is reported as not sent, and the drop count rises by the same number.
        var outcomes = _held.Select(static h => new SiteOutcome<T>(h.Item, false, "held_at_stop")).ToList();
        _dropped += _held.Count;
        _held.Clear();
        _last.Clear();
        return outcomes;
    }

    /// <summary>Why a frame from the IQ decoder is to be held, or null when it fits the memory.</summary>
    private (string? Why, bool Family, List<(int, byte)> Deviations) Check(SiteRecord? record)
    {
        if (record is null)
        {
            return ("frame", false, []);
        }

        if (!Memory.Knows(record.Sender))
        {
            return ("sender", false, []);
        }

        if (record is not { Type: { } type, Payload: { } payload, Stream: { } key })
        {
            return (null, false, []);
        }

        // A stream that has kept one offset carries its messages there.
        if (Memory.Stream(key) is { Variable: false, Run: >= SiteMemory.StableAfter } stream && stream.Offset != record.Offset)
        {
            return ("offset", false, []);
        }

        if (!Memory.KnowsType(type))
        {
            // A type new here is vouched for by the same type at other units of its family.
            return Memory.FamilyFits(type, payload) == true ? (null, true, []) : ("type", false, []);
        }

        if (Memory.HasState(type, payload) || Memory.FitsSoFar(record))
        {
            return (null, false, []);
        }

        var deviations = Memory.Deviations(type, payload);
        if (deviations.Count == 0)
        {
            // No byte has held long enough to tell a counter from data.
            return ("payload", false, []);
        }

        if (deviations.TrueForAll(d => d.Position < CounterEnd))
        {
            if (counterHold)
            {
                return ("counter", false, deviations);
            }

            // Counters not held: their bytes stop counting against later frames.
            Memory.MarkVariable(type, deviations.Select(d => d.Position));
            return (null, false, []);
        }

        return dataHold && !Memory.NearState(type, payload, NearBits) ? ("data", false, deviations) : (null, false, []);
    }

    /// <summary>Without IQ: why a frame is to be held, judged by its sender and length.</summary>
    private (string? Why, bool Family, List<(int, byte)> Deviations) ByLength(SiteRecord? record)
    {
        if (record is null)
        {
            return ("frame", false, []);
        }

        if (!Memory.Knows(record.Sender))
        {
            return ("sender", false, []);
        }

        if (record.Type is not { } type)
        {
            return (null, false, []);
        }

        var (records, same) = Memory.SenderLength(record.Sender, type.Length);
        return records >= KnownAfter && !same ? ("length", false, []) : (null, false, []);
    }

    /// <summary>Whether a sighting kept in the memory is an earlier copy of this frame.</summary>
    private bool Sighted(SiteMemory.Sighting g, SiteRecord record, string hex, string reason, List<(int, byte)> deviations, DateTimeOffset now)
    {
        if (g.Past(now) || g.At >= now || g.Reason != reason)
        {
            return false;
        }

        // A change of bytes is the same change when the same bytes of the same type, still of the
        // same generation, took the same values; without such bytes only the same frame is.
        return reason == "payload"
            ? g.Record.Type == record.Type && Memory.SameGeneration(g) && (deviations.Count > 0 ? g.Deviations.SequenceEqual(deviations) : g.Hex == hex)
            : g.Hex == hex;
    }

    /// <summary>Learns a corroborated frame; a changed offset makes its stream the changing one.</summary>
    private void LearnReleased(SiteRecord record, string hex, DateTimeOffset at, string why)
    {
        if (!Memory.Learn(record, hex, at) && why == "offset" && record.Stream is { } key)
        {
            Memory.MarkVariable(key, hex);
        }
    }

    private void Release(List<Held> held, DateTimeOffset now, List<SiteOutcome<T>> outcomes)
    {
        // Their sightings have done their work once the frames are learned.
        Memory.Sightings.RemoveAll(g => held.Exists(h => h.Hex == g.Hex));
        foreach (var h in held)
        {
            _held.Remove(h);
            _released++;
            outcomes.Add(new SiteOutcome<T>(h.Item, true,
                $"held_{h.Why},released_after={(int)(now - h.At).TotalSeconds}s"));
        }
    }

    private List<SiteOutcome<T>> Expire(DateTimeOffset now)
    {
        var outcomes = new List<SiteOutcome<T>>();
        // The comparison is strictly greater, so an item held exactly the hold time still waits.
        foreach (var h in _held.Where(h => now - h.At > _hold).ToList())
        {
            _held.Remove(h);
            _dropped++;
            outcomes.Add(new SiteOutcome<T>(h.Item, false, $"dropped_{h.Why}"));
        }

        return outcomes;
    }

    private sealed record Held(T Item, string Hex, string Why, string? Key, SiteSpan? Span, DateTimeOffset At, SiteRecord? Record);
}
