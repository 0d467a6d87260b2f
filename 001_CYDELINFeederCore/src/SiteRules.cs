/*
 * The site rules: frames decoded from IQ are checked against the site memory and sent at once
 * when they fit it, or held until a second copy corroborates them and dropped when the hold runs
 * out. Frames decoded from FM teach the memory. The static class holds the hold and recall times
 * the rules and the memory share.
 */
namespace CYDELIN.Feeder.Core;

public static class SiteRules
{
    /// <summary>How long a frame is held for corroboration before it is dropped.</summary>
    public static TimeSpan Hold => throw new NotImplementedException();

    /// <summary>How long a sighting is remembered.</summary>
    public static TimeSpan Recall => throw new NotImplementedException();

    /// <summary>How long a <c>payload</c> sighting is remembered.</summary>
    public static TimeSpan PayloadRecall => throw new NotImplementedException();
}

public sealed class SiteRules<T>(SiteMemory memory, TimeSpan? hold, bool sendTwoRow, bool lengthsOnly,
    bool counterHold, bool dataHold)
{
    public SiteMemory Memory { get; } = memory;

    /// <summary>Items held now, and those released and dropped since the start.</summary>
    public SiteRulesCounts Counts => throw new NotImplementedException();

    /// <summary>Learns an FM-decoded frame into the memory, unless it is degraded.</summary>
    public List<SiteOutcome<T>> Teach(T item, string payload, DateTimeOffset now, SiteSpan? span,
        bool degraded, DateTimeOffset? frameAt) => throw new NotImplementedException();

    /// <summary>Checks a frame against the memory: sent, or held with no outcome for now.</summary>
    public List<SiteOutcome<T>> Offer(T item, string payload, string? key, DateTimeOffset now, SiteSpan? span,
        bool degraded, DateTimeOffset? frameAt) => throw new NotImplementedException();

    /// <summary>Every held item, not sent, as <c>held_at_stop</c>.</summary>
    public List<SiteOutcome<T>> Stop() => throw new NotImplementedException();
}
