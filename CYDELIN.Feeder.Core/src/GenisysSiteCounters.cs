/*
 * Immutable per-site traffic snapshot of datagram, byte, peer and frame-kind totals, with
 * rejection counts keyed by string and nullable last-seen times.
 */
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core;

public sealed record GenisysSiteCounters(
    ulong Datagrams,
    ulong Bytes,
    ulong AcceptedPeer,
    ulong ForeignPeer,
    ulong Oversize,
    ulong Truncated,
    long? LastReceiveMs,
    ulong Acknowledgements,
    ulong Indications,
    ulong Checkbacks,
    ulong NoiseBytes,
    ImmutableDictionary<string, ulong> Rejections,
    DateTimeOffset? LastMessageUtc);
