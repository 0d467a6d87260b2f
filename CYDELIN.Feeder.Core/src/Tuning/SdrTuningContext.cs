namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>Capture identity shared by a tuning plan and candidate evidence window.</summary>
public sealed record SdrTuningContext(
    string CaptureId,
    long Epoch,
    ReceptionProfile Profile,
    IqSampleFormat Format)
{
    /// <summary>Capture SHA-256.</summary>
    public string CaptureId { get; init; } = CaptureId;
}
