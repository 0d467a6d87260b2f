/*
 * Declares immutable positional records that carry status snapshots between capture, processing
 * and reporting code; they hold no shared state and compare by value. Callers with nothing to
 * report can omit the trailing parameters that have defaults, such as the Ares counts, Off and the
 * audio summary.
 */
using System.Collections.Generic;

namespace CYDELIN.Feeder.Core;

/// <summary>Per-lane blend gain-block summary at segment close.</summary>
public sealed record GainBlockLane(
    int Channel,
    long MeasuredSamples,
    IReadOnlyDictionary<string, long> FcsFailures,
    long DroppedSamples,
    long UnmeasuredSegments,
    long SegmentErrors,
    double? GateFloorDb);
/// <summary>Counters and audio summary for one periodic process-health window.</summary>
public sealed record CaptureHealth(
    long Blocks,
    long Gaps,
    long LostSamples,
    long Starved,
    long QueueDrops,
    long QueuePeak,
    long Clipped,
    long MaxReturnGapMs,
    AudioLevelWindow? Audio = null,
    string? AudioError = null);
/// <summary>Synchronized-window byte/sample count at a Source capture segment boundary.</summary>
public sealed record SourceCounts(long Raw, long Equalized, long Ldx, long Ares = 0);
/// <summary>Per-capture-segment record decision count for one stage: the Equalizer gate, the bounded Union, compression, or one Ares stage.</summary>
public sealed record StageCounts(long Equalizer, long Union, long Ldx, long Ares = 0);
/// <summary>Last completed local capture file.</summary>
public sealed record LastSave(long Checkpoint, string Utc);
/// <summary>A stage's run in the context of a capture.</summary>
public sealed record StageState(string Stage, string? FailedReason, bool Off = false)
{
    /// <summary>
    /// Active needs both a null failure reason and Off false, so a stage that is off but has not
    /// failed is neither Active nor Failed.
    /// </summary>
    public bool Active => FailedReason is null && !Off;
    /// <summary>
    /// Failed ignores Off: with FailedReason set and Off true, Failed is true and Active is false.
    /// </summary>
    public bool Failed => FailedReason is not null;
}
