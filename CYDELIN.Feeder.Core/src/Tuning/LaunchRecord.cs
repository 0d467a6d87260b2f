namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>
/// The launch the next trial inherits, as the console recorded it: the question it
/// was answering and what it found.
/// </summary>
public sealed record LaunchRecord(
    long Id,
    Guid? ForTrial,
    GainTrialSchedule? Schedule,
    string? Serial,
    string? Side,
    string? Channels,
    long? FrequencyHz,
    int? BaseTenthDb);
