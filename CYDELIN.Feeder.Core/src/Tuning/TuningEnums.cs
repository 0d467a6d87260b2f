/*
 * The small enums of the tuning code. GainTrialPhase and GainTrialOutcome are written to
 * sdr-tune.json as snake_case names, so their names are part of that file; the others are read
 * and compared in memory only. Where a field starts at its default, the first member is that
 * start state.
 */
namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>
/// Where a gain trial stands. A new trial is <see cref="Running"/>; evidence counts while it runs
/// and in its <see cref="Tail"/>.
/// </summary>
public enum GainTrialPhase { Running, Tail, Decided, Applying, Applied }

/// <summary>
/// How a gain trial ended, or what its analysis found: a winner to apply, the base kept, too little
/// evidence, or a stop or abort before any decision.
/// </summary>
public enum GainTrialOutcome { Applied, Keep, Inconclusive, Stopped, Aborted }

/// <summary>Where the evidence of a reception run came from.</summary>
public enum ReceptionInputKind { Live, Replay }

/// <summary>How a reception metric is combined over its interval.</summary>
public enum ReceptionMetricAggregation { Mean }

/// <summary>Whether a reception metric may be compared: unqualified until proven.</summary>
public enum ReceptionMetricQualification { Unqualified, Qualified }

/// <summary>The protocol a received packet was decoded as.</summary>
public enum ReceptionProtocol { Cydelin, Ares, Genisys }

/// <summary>An RF observation's state; it starts <see cref="Configured"/> and is cast to and
/// from an int.</summary>
public enum RfObservationState { Configured, Active, Running, WaitingForDecoder, Eos, Complete, Failed }

/// <summary>How a packet lies against an activity interval.</summary>
public enum RfPacketRelationship { Contained, BoundaryOverlap }

/// <summary>A lane's streaming association: running from the start, then completed or failed.</summary>
public enum RfStreamState { Running, Completed, Failed }

/// <summary>Where an RTL tuning session stands; it starts applying its first gain.</summary>
public enum RtlTuningPhase { Applying, Measuring, AwaitingRestore, Finished }

/// <summary>How an RTL tuning session ended.</summary>
public enum RtlTuningOutcome { Completed, Cancelled, Failed, RecoveryRequired }
