namespace CYDELIN.Feeder.Core;

/// <summary>A receiver-housekeeping event from the SDR frequency-correction loop, carried through
/// the decoder channel for the health report's ppm line.</summary>
public sealed record SdrTuningMessage(string Run, string EventJson) : DecoderMessage;
