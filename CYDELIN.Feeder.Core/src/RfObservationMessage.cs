namespace CYDELIN.Feeder.Core;

/// <summary>An RF measurement per received block, independent of the message stream. Divergence
/// between this and the message rate is the channel-health signal.</summary>
public sealed record RfObservationMessage : DecoderMessage;
