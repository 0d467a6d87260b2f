/*
 * Holds one receive lane's reported status; the trailing counters default to zero or null.
 */
namespace CYDELIN.Feeder.Core;

public sealed record IqOnlyLane(
    int Channel, string State, string Reason, long Frames, long Idles, double LagSeconds,
    long SegmentsRun, long SegmentsSkipped, long SegmentErrors, long InputDrops,
    long Refused = 0, long Vetoes = 0, long Fallbacks = 0, long FallbacksRefused = 0,
    string Protocol = "cydelin", long FcsFailed = 0, long? InputSamples = null, long? ProcessedSamples = null)
{
    /// <summary>
    /// Only the exact, case-sensitive state string "active" counts as active.
    /// </summary>
    public bool Active => State == "active";
}
