/*
 * The enums of the Genisys parser: a frame's kind and checksum status, the reason a parse failed
 * and the relay profiles the envelope check knows.
 */
namespace PTC.Worker.Collector;

/// <summary>What a Genisys message is, from its header byte.</summary>
public enum GenisysMessageKind { Acknowledgement, Indication, Checkback, Control }

/// <summary>An acknowledgement carries no CRC; every other parsed frame has a verified one.</summary>
public enum GenisysChecksumStatus { AbsentOnAcknowledgement, Verified }

/// <summary>Why a frame was refused; <see cref="None"/> when it parsed.</summary>
public enum GenisysParseError
{
    None,
    FrameTooLarge,
    InvalidLength,
    InvalidEnvelope,
    MissingTerminator,
    UnsupportedHeader,
    UnsupportedRelayProfile,
    InvalidBody,
    InvalidCrc,
}

/// <summary>The relay envelopes the parser accepts.</summary>
public enum GenisysRelayProfile { ObservedTexas }
