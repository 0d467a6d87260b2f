/*
 * Records carry one counter snapshot, shared by status and farewell messages, which pass run,
 * sequence and time to their base message.
 */
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// Record equality compares Sites by reference, not by its contents.
/// </summary>
public sealed record GenisysCounters(ulong Progress, ImmutableDictionary<string, GenisysSiteCounters> Sites, ulong QueuedOutput, ulong DroppedOutput, GenisysLogHealth InputLog);
public sealed record GenisysStatusMessage(Guid Run, ulong Sequence, DateTimeOffset Utc, GenisysCounters Counters) : GenisysDecoderMessage(Run, Sequence, Utc);
public sealed record GenisysByeMessage(Guid Run, ulong Sequence, DateTimeOffset Utc, string Reason, GenisysCounters Counters, Boolean Drained) : GenisysDecoderMessage(Run, Sequence, Utc);
