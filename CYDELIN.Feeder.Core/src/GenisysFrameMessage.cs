/*
 * Immutable record for one decoded frame; run, sequence and time go to the GenisysDecoderMessage
 * base, while wire and relay bytes stay immutable arrays.
 */
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core;

public sealed record GenisysFrameMessage(
    Guid Run,
    ulong Sequence,
    DateTimeOffset Utc,
    string SiteId,
    string RelayAddress,
    string PeerIp,
    int PeerPort,
    string LocalIp,
    int LocalPort,
    ulong DatagramOrdinal,
    int CandidateIndex,
    byte Station,
    string Kind,
    string Checksum,
    ImmutableArray<byte> Wire,
    ImmutableArray<byte> Relay)
    : GenisysDecoderMessage(Run, Sequence, Utc);
