/*
 * Immutable records carry a tuning trial from request, through measured runs, to a journal that
 * keeps original and expected endpoint settings for recovery.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed record AudioTrialRequest(
    string EndpointId,
    string DeviceName,
    string DecoderPath,
    string DecoderSha256,
    bool Ares = true,
    int ScoredSeconds = 30,
    int SettlingSeconds = 5);

/// <summary>
/// Only the wave file, sample count and gap count are required; every other quality figure defaults
/// to null or zero.
/// </summary>
public sealed record AudioTrialMeasurement(
    string WaveFile,
    long Samples,
    long Gaps,
    AudioActivityResult? Activity = null,
    double? RmsDbfs = null,
    double? PeakDbfs = null,
    long RailSamples = 0,
    long ConversionClippedSamples = 0,
    IReadOnlyList<FrameMessage>? Frames = null,
    string? WaveSha256 = null,
    string? DecoderSha256 = null,
    int SettlingSeconds = 0)
{
    /// <summary>
    /// Fixed text, identical for every measurement and not derived from its fields.
    /// </summary>
    public string Conversion => "PCM16 mono 44100 Hz; fixed 2x amplitude, saturate to PCM16, unsigned 8-bit quantization";
}

public sealed record AudioTrialRun(int Index, string Arm, double ActualDb, AudioTrialMeasurement Measurement);

public sealed record AudioTrialJournal(
    AudioEndpointSetting Original,
    AudioEndpointSetting Expected,
    double? PendingDb,
    bool PendingRestore,
    string Phase,
    int WorkerPid,
    long WorkerStartTicks,
    DateTimeOffset DeadlineUtc,
    string? Error = null);
