using System.Collections.Generic;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// Final session summary emitted at clean exit or on pipeline death.
/// </summary>
public sealed record ByeMessage(
    string Utc, string Reason, long Samples, CaptureHealth Capture, SourceCounts Frames,
    long Duplicates, long Idles, StageCounts StageFailures, LastSave LastSave,
    string SaveError, string ArchiveError, long OutputDropped, long LogDropped, string Raw,
    IReadOnlyList<LaneStatus>? Lanes = null,
    SdrHealth? Sdr = null,
    AudioDiversityStatus? AudioDiversity = null,
    IqOnlyBlock? IqOnly = null,
    RecordingStatus? Recording = null,
    GenisysReport? GenisysRfl = null,
    GainTrialStatus? GainTrial = null,
    AresRulesStatus? AresRules = null) : DecoderMessage;
