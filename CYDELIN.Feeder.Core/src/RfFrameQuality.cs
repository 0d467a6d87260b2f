/*
 * Validates an RF quality JSON object from the decoder against its frame and turns it into a
 * record. Read checks size and duplicate keys, then fixed schema constants, then frame and
 * measurement intervals, then window counts, and finally that the SNR agrees with the unavailable
 * reason. Any failure throws FormatException.
 */
namespace CYDELIN.Feeder.Core;

using System.Text.Json;

/// Frame-level RF quality from a FrameMessage, estimated over complete 441-sample windows in the frame
/// interior that remains after dropping every sample within 55 samples of the edge. Only a non-null SNR
/// is a real measurement.
public sealed record RfFrameQuality(
    double FrameStartSample, double FrameEndSample, long? StartSample, long? EndSample, int WindowCount, int ValidWindows,
    double? SnrDb, string? UnavailableReason)
{
    public string Format => "rf-frame/1";
    public string Estimator => "m2m4-frame-interior/1";
    public string Qualification => "unqualified";
    public int IndependentSamples => 0;
    public string Domain => "channel_baseband";
    public int SampleRateHz => 44_100;
    public int WindowSamples => 441;
    public double DelaySamples => 27.5;
    public int EdgeGuardSamples => 55;

    internal static RfFrameQuality Read(JsonElement value, FrameMessage frame)
    {
        // Rejects non-objects, and any object whose raw JSON text exceeds 8192 characters, before
        // any field is read.
        if (value.ValueKind != JsonValueKind.Object || value.GetRawText().Length > 8192) throw new FormatException("invalid RF quality object");
        var keys = value.EnumerateObject().Select(p => p.Name).ToArray();
        // The local readers throw when a field is missing or of the wrong kind. Number also
        // rejects NaN and infinities, and Integer rejects negatives and values that do not fit a
        // long.
        JsonElement Field(string name) => value.TryGetProperty(name, out var item) ? item : throw new FormatException($"missing RF quality field: {name}");
        string Text(string name) { var item = Field(name); return item.ValueKind == JsonValueKind.String ? item.GetString()! : throw new FormatException($"invalid RF quality field: {name}"); }
        double Number(string name) { var item = Field(name); return item.ValueKind == JsonValueKind.Number && item.TryGetDouble(out var d) && double.IsFinite(d) ? d : throw new FormatException($"invalid RF quality number: {name}"); }
        long Integer(string name) { var item = Field(name); return item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var n) && n >= 0 ? n : throw new FormatException($"invalid RF quality count: {name}"); }
        // A position is either JSON null or a non-negative integer.
        long? Position(string name) => Field(name).ValueKind == JsonValueKind.Null ? null : Integer(name);
        // TryGetProperty would return just one of a repeated name, so any duplicate key fails the
        // object.
        if (keys.Distinct(StringComparer.Ordinal).Count() != keys.Length) throw new FormatException("duplicate RF quality field");

        // The protocol must be cydelin, ares or genisys with a channel set, and every schema field
        // must equal its constant.
        if (frame.Protocol is not ("cydelin" or "ares" or "genisys") || frame.Channel is null
            || Text("format") != "rf-frame/1" || Text("estimator") != "m2m4-frame-interior/1"
            || Text("qualification") != "unqualified" || Integer("independent_samples") != 0
            || Text("domain") != "channel_baseband" || Integer("sample_rate_hz") != 44_100
            || Integer("window_samples") != 441 || Number("delay_samples") != 27.5 || Integer("edge_guard_samples") != 55)
            throw new FormatException("unsupported RF quality schema or input");

        var start = Number("frame_start_sample"); var end = Number("frame_end_sample");
        // The interval must equal the frame's own and stay within 2^53 - 1, the largest integer a
        // double holds exactly.
        if (start != frame.StartSample || end != frame.EndSample || start < 0 || end <= start || end > 9_007_199_254_740_991.0)
            throw new FormatException("RF quality frame interval mismatch");
        // Shifts the frame by the 27.5-sample delay and trims 55 guard samples from each end. For
        // example, frame 1000–3000 gives an interior of 1028 to 2917.
        var interiorFirst = (long)Math.Ceiling(start - 27.5 + 55);
        var interiorLast = (long)Math.Floor(end - 27.5 - 55);
        var hasInterior = interiorFirst >= 0 && interiorLast > interiorFirst;
        var sampleStart = Position("start_sample"); var sampleEnd = Position("end_sample");
        // Reported positions must equal the computed interior, or both be null when there is none.
        if (sampleStart != (hasInterior ? interiorFirst : null) || sampleEnd != (hasInterior ? interiorLast : null)) throw new FormatException("RF quality measurement interval mismatch");
        var windows = Integer("window_count"); var valid = Integer("valid_windows");
        // At most one window fits per full 441 samples of interior. The 1028–2917 interior spans
        // 1889 samples, which allows four.
        if (windows > 12_000 || valid > windows || windows > (hasInterior ? ((interiorLast - interiorFirst) / 441) : 0))
            throw new FormatException("RF quality window count mismatch");
        var snrValue = Field("snr_db"); var snr = snrValue.ValueKind == JsonValueKind.Null ? (double?)null : Number("snr_db");
        if (snr is { } decibels && Math.Abs(decibels) > 300) throw new FormatException("invalid RF quality SNR");
        var reason = Field("unavailable_reason").ValueKind == JsonValueKind.Null ? null : Text("unavailable_reason");
        // Capacity is one below that bound, so a null or invalid_window result over 1889 samples
        // must report at least three windows.
        var capacity = hasInterior ? Math.Max(0, ((interiorLast - interiorFirst) / 441) - 1) : 0;
        if ((reason is null || reason == "invalid_window") && windows < capacity) throw new FormatException("RF quality window count is underreported");
        // Each reason fixes what the counts and SNR may be. A null reason requires every window to
        // be valid and an SNR to be present, and an unknown reason fails.
        var consistent = reason switch
        {
            null => hasInterior && windows > 0 && valid == windows && snr is not null,
            "no_interior" => !hasInterior && windows == 0 && valid == 0 && snr is null,
            "history_unavailable" => hasInterior && windows == 0 && valid == 0 && snr is null,
            "no_complete_windows" => hasInterior && interiorLast - interiorFirst < 882 && windows == 0 && valid == 0 && snr is null,
            "invalid_window" => hasInterior && windows > 0 && valid < windows && snr is null,
            _ => false,
        };
        if (!consistent) throw new FormatException("inconsistent RF quality result");
        // Both int casts fit, since window_count is capped at 12,000 and valid_windows at
        // window_count.
        return new(start, end, sampleStart, sampleEnd, (int)windows, (int)valid, snr, reason);
    }
}
