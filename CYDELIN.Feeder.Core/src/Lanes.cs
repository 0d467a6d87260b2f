/*
 * Immutable records with value equality and no logic of their own carry per-channel decoder state
 * and the settings for the two kinds of input.
 */
using System.Text.Json.Serialization;

namespace CYDELIN.Feeder.Core;

public sealed record DecoderLaneState(
    string? Loaded,
    long? Checkpoint,
    IReadOnlyDictionary<string, string> Files,
    IReadOnlyList<string> SkippedCheckpoints);

public sealed record LaneHello(
    int Channel,
    long FrequencyHz,
    DecoderLaneState State,
    string Archive);

/// <summary>
/// Only the first nine values are required; omitted gain details default to null or false and the
/// radio kind to "rtlsdr".
/// </summary>
public sealed record SdrInput(
    long Index,
    string Serial,
    string Name,
    string Tuner,
    string Side,
    long CenterHz,
    double Rate,
    int Ppm,
    double? GainDb,
    Tuning.RtlGainTelemetry? Gain = null,
    string? GainError = null,
    GainTrialInfo? GainTrial = null,
    bool GainTrialWritten = false,
    string Radio = "rtlsdr",
    double? NativeRate = null,
    string? GainText = null)
{
}

/// <summary>
/// Unlike SdrInput, this carries no gain or PPM settings.
/// </summary>
public sealed record IqInput(
    string File,
    bool Fast,
    string Side,
    long CenterHz,
    double Rate);
