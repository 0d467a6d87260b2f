/*
 * Defines one immutable status report record whose required fields come first and whose optional
 * detail sections follow, defaulting to null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CYDELIN.Feeder;
using CYDELIN.Feeder.Core;

namespace CYDELIN.Feeder.Core
{
    /// <summary>
    /// Arguments bind by position unless named, so the fifteen required values keep this order; any
    /// section after Raw may be omitted.
    /// </summary>
    public sealed record StatusMessage(
        string Utc,long Samples,long Epoch,CaptureHealth Capture,IReadOnlyList<StageState> Stages,
        SourceCounts Frames,long Duplicates,long Idles,StageCounts StageFailures,LastSave LastSave,
        string SaveError,string ArchiveError,long OutputDropped,long LogDropped,string Raw,
        IReadOnlyList<LaneStatus> Lanes = null,SdrHealth Sdr = null,AudioDiversityStatus AudioDiversity = null,
        IqOnlyBlock IqOnly = null,RecordingStatus Recording = null,GenisysReport GenisysRfl = null,
        GainTrialStatus GainTrial = null,AresRulesStatus AresRules = null):DecoderMessage;
}
