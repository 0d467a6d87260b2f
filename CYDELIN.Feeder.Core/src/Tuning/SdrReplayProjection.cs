/*
 * Validates a replay's observations, reference spans and scored windows, then feeds activities and
 * packets in start-sample order through one RfPacketAssociation pass that links packets to
 * activity. Each distinct packet and each associated activity is turned into a support span by the
 * ReplaySampleMap. Every scored window is then counted against those spans and against the
 * available reference spans inside its interior range. The per-window counts and quality tags,
 * plus totals across the whole replay, form the returned evidence, and the association pass lives
 * only for one call.
 */
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>
/// Adapts recovered observations to the unchanged window scorer.
/// </summary>
public static class SdrReplayProjection
{
    /// <summary>
    /// Throws ArgumentException on invalid or over-capacity input, including any observation
    /// starting after through, and returns one interval per window in the order the windows were
    /// given.
    /// </summary>
    public static SdrReplayEvidence Project(
        ReplaySampleMap map,
        RfAssociationContext context,
        long through,
        IReadOnlyList<RfActivityObservation> activities,
        IReadOnlyList<RfPacketObservation> packets,
        IReadOnlyList<ReplayReferenceWindow> references,
        IReadOnlyList<ReplayScoredWindow> windows)
    {
        ArgumentNullException.ThrowIfNull(map);
        if (context is not { SampleRateHz: 44_100 } || through is < 1 or > 4_000_000_000 ||
            activities is null || packets is null || references is null || windows is null ||
            activities.Count + packets.Count > 50_000 || references.Count > 500_000 ||
            windows.Count > 48 || activities.Any(a => a is null) ||
            packets.Any(p => p is null) || references.Any(r => r is null) || windows.Any(w => w is null))
            throw new ArgumentException("Invalid replay input or capacity.");

        // References must tile [0, through) exactly, each starting where the previous one ended,
        // so for through 100 the spans [0,40) and [40,100) pass, while a gap or overlap at 40
        // throws.
        long cursor = 0;
        foreach (var r in references)
        {
            if (r.Start != cursor || r.End <= r.Start || r.End > through) throw new ArgumentException("Incomplete reference coverage.");
            cursor = r.End;
        }
        if (cursor != through) throw new ArgumentException("Incomplete reference coverage.");
        // Windows must come in start order and may touch but not overlap, each RunId must be
        // non-blank and unique under ordinal comparison, and rail hits cannot exceed the window
        // length.
        long lastEnd = 0;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var w in windows)
        {
            if (string.IsNullOrWhiteSpace(w.RunId) || !ids.Add(w.RunId) || w.Start < lastEnd || w.End <= w.Start ||
                w.End > 9_007_199_254_740_991 || w.RailHitSamples < 0 || w.RailHitSamples > w.End - w.Start)
                throw new ArgumentException("Invalid scored interval.");
            lastEnd = w.End;
        }
        // Hex is lowercased before Distinct, so packet records that differ only in hex case count
        // once, and all later packet totals use this deduplicated set.
        var distinctPackets = packets.Select(p => p with { Hex = p.Hex?.ToLowerInvariant() }).Distinct().ToArray();
        var pass = new RfPacketAssociation(context, 4096);
        var associations = new List<RfActivityAssociation>();
        int unmatched = 0;
        long relationships = 0;
        // Gathers each batch the pass returns and throws once packet links across all activities
        // exceed 50,000.
        void Add(RfAssociationBatch batch)
        {
            relationships += batch.Activities.Sum(a => (long)a.Packets.Length);
            if (relationships > 50_000) throw new ArgumentException("Replay relationship capacity exceeded.");
            associations.AddRange(batch.Activities);
            unmatched += batch.UnassociatedPackets.Length;
        }
        // Activities and packets are merged and grouped by start sample in ascending order, and
        // the pass is advanced to each start before that start's observations are pushed.
        foreach (var group in activities.Select(a => (Time: a.StartSample, Activity: a, Packet: (RfPacketObservation)null!))
            .Concat(distinctPackets.Select(p => (Time: p.StartSample, Activity: (RfActivityObservation)null!, Packet: p)))
            .OrderBy(e => e.Time).GroupBy(e => e.Time))
        {
            if (group.Key > through) throw new ArgumentException("Observation after completion.");
            Add(pass.Advance(group.Key));
            foreach (var item in group)
            {
                if (item.Activity is not null) pass.PushActivity(item.Activity);
                if (item.Packet is not null) pass.PushPacket(item.Packet);
            }
        }
        // Collects whatever batch the pass returns when it is completed at the end of the replay.
        Add(pass.Complete(through));

        // Packet spans are built with true and activity spans with false, and all window counting
        // below uses these spans rather than the raw sample ranges.
        var packetSupport = distinctPackets.Select(p => map.Support(p.StartSample, p.EndSample, true)).ToArray();
        var activitySupport = associations
            .Select(a => (S: map.Support(a.Activity.StartSample, a.Activity.EndSample, false), Unmatched: a.Packets.IsEmpty, Censored: a.Activity.LeftCensored || a.Activity.RightCensored))
            .ToArray();
        var intervals = ImmutableArray.CreateBuilder<ReplayIntervalEvidence>();
        foreach (var w in windows)
        {
            // Spans are half-open, so for window [100,200) a span [120,180) is contained,
            // [150,250) is a boundary observation and [200,260) is not counted.
            int cp = packetSupport.Count(s => Contained(s, w));
            int bp = packetSupport.Count(s => Overlaps(s, w) && !Contained(s, w));
            int ca = activitySupport.Count(a => Contained(a.S, w));
            int ba = activitySupport.Count(a => Overlaps(a.S, w) && !Contained(a.S, w));
            // Activities without packets are counted whether they are contained or sit on a
            // boundary.
            int noTarget = activitySupport.Count(a => Overlaps(a.S, w) && a.Unmatched);
            var range = map.Interior(w.Start, w.End, through);
            // For an interior range of [100,200) with available spans [0,150) and [180,300),
            // usable noise is 50+20=70 and missing noise is 30.
            long usableNoise = references.Where(r => r.Available).Sum(r => Math.Max(0L, Math.Min(range.End, r.End) - Math.Max(range.Start, r.Start)));
            long missingNoise = range.End - range.Start - usableNoise;
            var reasons = ImmutableArray.CreateBuilder<string>();
            // These four tags are added to every interval, and the conditional tags follow in a
            // fixed order.
            reasons.AddRange("recorded_iq", "simulated_gain", "quality_unqualified", "transmitter_unknown");
            if (w.RailHitSamples > 0) reasons.Add("input_rails");
            if (cp + bp == 0) reasons.Add("no_decoded_packets");
            if (bp + ba > 0) reasons.Add("boundary_observations");
            if (noTarget > 0) reasons.Add("activity_without_packets");
            if (activitySupport.Any(a => Overlaps(a.S, w) && a.Censored)) reasons.Add("censored_activity");
            // An empty interior range is tagged even though its missing noise is zero.
            if (missingNoise > 0 || range.Start == range.End) reasons.Add("noise_reference_missing");
            intervals.Add(new(w.RunId, w.Start, w.End, w.RailHitSamples, cp, bp, ca, ba, noTarget, usableNoise, missingNoise, reasons.ToImmutable()));
        }
        // The totals are distinct packets, associations, unassociated packets, activities with no
        // packets and packets that overlap no window.
        return new(distinctPackets.Length, associations.Count, unmatched, activitySupport.Count(a => a.Unmatched),
            packetSupport.Count(s => !windows.Any(w => Overlaps(s, w))), intervals.ToImmutable());
    }

    /// <summary>
    /// A span that only touches a window edge does not overlap it.
    /// </summary>
    internal static bool Overlaps(ReplaySupport s, ReplayScoredWindow w) => s.Start < w.End && s.End > w.Start;
    internal static bool Contained(ReplaySupport s, ReplayScoredWindow w) => s.Start >= w.Start && s.End <= w.End;
}

/// <summary>
/// Retrospective replayed evidence for one fixed scored interval.
/// </summary>
public sealed record SdrTrialEvidence(
    string RunId,
    int GainTenthDb,
    long Start,
    long End,
    long RailHitSamples,
    long ContainedPackets,
    long BoundaryPackets,
    long ContainedActivities,
    long BoundaryActivities,
    long ActivitiesWithoutTargetPackets,
    long CensoredActivities,
    bool RfSettled)
{
    /// <summary>No scorer-adjacent baseline is measured at this point.</summary>
    public string NoiseReferenceCoverage => "unmeasured";
}
