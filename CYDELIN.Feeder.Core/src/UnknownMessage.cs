namespace CYDELIN.Feeder.Core;

/// <summary>A complete long frame with an unrecognised type character, forwarded by identified shape
/// rather than discarded. RAW fields are not provided on this path: there is no schema
/// for an unknown type, and inventing one would violate the source-not-checksum raw rule.</summary>
public sealed record UnknownMessage(string Type) : DecoderMessage;
