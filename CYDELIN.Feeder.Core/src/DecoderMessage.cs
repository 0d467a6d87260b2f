namespace CYDELIN.Feeder.Core;

/// <summary>Decoder meta frames, terminated by a blank line on stdout.</summary>
public abstract record DecoderMessage;
