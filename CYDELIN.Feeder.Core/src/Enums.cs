/*
 * The small enums the service, its settings and its status share. Settings files store SourceKind,
 * SdrSide, SdrRadio, GenisysProfile and GenisysHoldRule as numbers, so their member order is part
 * of the file format. Where a field starts at its default, the first member is that start state.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>Where the feed comes from: this computer's decoders, an aggregator, an SDR or a
/// Genisys SD9 incident feed.</summary>
public enum SourceKind { Decoder, Aggregator, Sdr, Sd9Genisys }

/// <summary>The decoder child's lifecycle as the supervisor reports it; a new supervisor is
/// <see cref="Idle"/>.</summary>
public enum DecoderState { Idle, Starting, Running, Restarting, Stopping, Stopped, Exited, Failed }

/// <summary>The aggregator session's state; <see cref="Idle"/> before the session starts.</summary>
public enum SourceState { Idle, Receiving, OutOfRange, Rejected, Stopped, Failed }

/// <summary>A Pitch link's verdict: no verdict yet (<see cref="Connecting"/>), answered by the
/// router (<see cref="Acked"/>) or down.</summary>
public enum UplinkState { Connecting, Acked, Down }

/// <summary>Which band plan an SDR listens to: the BCP or MCP side, each also in its A Block
/// form.</summary>
public enum SdrSide { Bcp, Mcp, ABlockBcp, ABlockMcp }

/// <summary>The SDR radio family, in the order of <see cref="SdrSettings.RadioLabels"/>.</summary>
public enum SdrRadio { RtlSdr, AirSpy, HydraSdr, SdrPlay }

/// <summary>The Genisys protocol decoded beside CYDELIN; <see cref="Off"/> by default.</summary>
public enum GenisysProfile { Off, Bcp, Mcp, Genisys202T, Genisys202T300 }

/// <summary>How Genisys messages are held: not at all, or until their station is known.</summary>
public enum GenisysHoldRule { Off, Station }

/// <summary>Why a datagram was not re-emitted; <see cref="None"/> when it was.</summary>
public enum DropReason { None, Empty, Keepalive, Status, Stats, Rejected }

/// <summary>The colour a status line is shown in.</summary>
public enum StatusTone { Good, Warn, Fault, Muted }

/// <summary>Whether a channel is heard: never since Start, absent from the input, quiet now or
/// receiving.</summary>
public enum Reception { Never, Absent, Quiet, Active }
