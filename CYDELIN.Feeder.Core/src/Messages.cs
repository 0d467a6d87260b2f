/*
 * Declares two immutable positional records, both deriving from DecoderMessage, that
 * System.Text.Json serializes; attributes pin some property names to snake_case, while the rest
 * follow whatever naming the serializer is configured with.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// Required parameters come first, and the optional receiver, diversity, recording and tone blocks
/// default to null, so a caller can build a greeting naming only what applies; whether null members
/// are written depends on serializer options.
/// </summary>
public sealed record HelloMessage(
    string Version,
    string ExeSha256,
    string Run,
    string Input,
    [property: JsonPropertyName("sample_rate")] double SampleRate,
    [property: JsonPropertyName("epoch_seconds")] long EpochSeconds,
    [property: JsonPropertyName("state_loaded")] string StateLoaded,
    [property: JsonPropertyName("state_checkpoint")] long? StateCheckpoint,
    [property: JsonPropertyName("skipped_checkpoints")] IReadOnlyList<string> SkippedCheckpoints,
    string Archive,
    string Utc,
    IReadOnlyList<string> Protocols,
    IReadOnlyList<LaneHello>? Lanes = null,
    SdrInput? Sdr = null,
    IqInput? Iq = null,
    [property: JsonPropertyName("audio_diversity")] AudioDiversityStatus? AudioDiversity = null,
    [property: JsonPropertyName("iq_only")] IqOnlyBlock? IqOnly = null,
    RecordingStatus? Recording = null,
    [property: JsonPropertyName("genisys_rfl")] GenisysTones? GenisysRfl = null) : DecoderMessage;

/// <summary>
/// Protocol defaults to "cydelin" when omitted; CorrectedSymbols has no default, so every caller must
/// pass it, even as null.
/// </summary>
public sealed record FrameMessage(
    string Hex,
    string Source,
    [property: JsonPropertyName("start_sample")] double StartSample,
    [property: JsonPropertyName("end_sample")] double EndSample,
    long Epoch,
    string Utc,
    [property: JsonPropertyName("corrected_symbols")] long? CorrectedSymbols,
    string Protocol = "cydelin",
    int? Channel = null,
    CydelinPacketQuality? Quality = null,
    [property: JsonPropertyName("quality_error")] string? QualityError = null,
    [property: JsonPropertyName("audio_level")] int? AudioLevel = null,
    RfFrameQuality? Rf = null,
    [property: JsonPropertyName("rf_error")] string? RfError = null,
    [property: JsonPropertyName("receiver_path")]
    string? ReceiverPath = null,
    [property: JsonPropertyName("gain_trial")]
    GainTrialTag? GainTrial = null) : DecoderMessage;
