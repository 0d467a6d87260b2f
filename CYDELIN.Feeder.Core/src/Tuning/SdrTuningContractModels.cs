/*
 * Immutable records carry SDR tuning state. SdrTuningBoundary pairs a sample position and gain
 * revision with a gain snapshot, and the chunk, progress and measurement records each embed one
 * boundary alongside their own counters or observations. SdrTuningException reports failures by
 * code.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed record SdrTuningBoundary(
    SdrTuningContext Context,
    long Sample,
    long GainRevision,
    RtlGainSnapshot Gain);

public sealed record SdrTuningChunk(
    SdrTuningBoundary State,
    ReadOnlyMemory<byte> Iq,
    long LostSamples,
    long QueueDrops,
    long StageFailures,
    long Restarts);

public sealed record SdrTuningProgress(
    SdrTuningBoundary State,
    IqRailObservation Window,
    long TrailingRailRun,
    long LostSamples,
    long QueueDrops,
    long StageFailures,
    long Restarts);

public sealed record SdrTuningMeasurement(
    RtlGainStep Step,
    SdrTuningBoundary Applied,
    long ScoredStart,
    long ScoredEnd,
    IqRailObservation Iq,
    ReceptionHealth Health,
    ReceptionInputGuardResult Guard);

public sealed class SdrTuningException : Exception
{
    /// <summary>
    /// The code also becomes the exception message through the base constructor, and OwnershipLost
    /// stays false unless a caller sets it.
    /// </summary>
    public SdrTuningException(
        string code,
        bool ownershipLost = false)
        : base(code)
    {
        Code = code;
        OwnershipLost = ownershipLost;
    }

    public string Code { get; }
    public bool OwnershipLost { get; }
}
