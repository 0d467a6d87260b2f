using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning
{
    /// <summary>
    /// Replay comparison material for one validation interval.
    /// </summary>
    public sealed record ReplayIntervalEvidence(
        string RunId,
        long Start,
        long End,
        long RailHitSamples,
        int ContainedPackets,
        int BoundaryPackets,
        int ContainedActivities,
        int BoundaryActivities,
        int ActivitiesWithoutPackets,
        long ReferenceSupportedSamples,
        long ReferenceMissingSamples,
        ImmutableArray<string> Reasons);

    /// <summary>
    /// Per-interval result of an SDR replay.
    /// </summary>
    public sealed record SdrReplayEvidence(
        int PacketObservations,
        int ActivityObservations,
        int UnassociatedPackets,
        int ActivitiesWithoutPackets,
        int PacketsOutsideIntervals,
        ImmutableArray<ReplayIntervalEvidence> Intervals)
    {
        /// <summary>Always false.</summary>
        public bool ComparisonReady => false;

        /// <summary>Always zero.</summary>
        public int IndependentSamples => 0;

        /// <summary>Preserved explicitly so callers cannot mistake the evidence for a recommendation.</summary>
        public string Qualification => "unqualified";

        /// <summary>Always null; replay never computes a gain recommendation.</summary>
        public int? GainRecommendation => null;
    }
}
