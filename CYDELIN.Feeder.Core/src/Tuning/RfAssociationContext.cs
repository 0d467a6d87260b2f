namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>Identifies the capture, front end, tuned frequency and sample rate that a lane's observations belong to.</summary>
public sealed record RfAssociationContext(string CaptureId, string FrontendId, long FrequencyHz, int SampleRateHz);
