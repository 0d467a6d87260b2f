/*
 * Parses one frame's decoding-quality object from a decoder's JSON report into an immutable
 * record, and rejects anything outside the single supported schema. Read uses local helpers that
 * fetch a required property and enforce its JSON kind and range. Any failure throws
 * FormatException. It then cross-checks the report against the frame it describes: protocol,
 * source path, block count from the frame's hex header, and the corrected-symbol count the frame
 * already carries. The fixed schema values are exposed as constant properties, so serializing the
 * record includes them.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

/// <summary>Quality metrics for one accepted CYDELIN byte frame.</summary>
public sealed record CydelinPacketQuality(
    string Path,
    int SyncErrors,
    int RsBlocks,
    int CodedSymbols,
    int CodedBits,
    int CorrectedSymbols,
    int CorrectedBits,
    double DecisionP10,
    double DecisionMedian)
{
    public int V => 1;
    public string Estimator => "cydelin-decisions-v1";
    public string Qualification => "unqualified";
    public string Population => "accepted_frames";
    /// <summary>
    /// The derived ratio is kept out of serialized output. For example, a p10 of 0.2 and a median
    /// of 0.8 give 0.25, and a zero median gives null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double? NormalizedDecisionFloor =>
        DecisionMedian > 0 ? DecisionP10 / DecisionMedian : null;

    internal static CydelinPacketQuality Read(JsonElement value, FrameMessage frame)
    {
        // If value is not a JSON object, the first property lookup throws.
        JsonElement Field(string name) =>
            value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var result)
                ? result : throw new FormatException("missing quality " + name);
        string Text(string name)
        {
            var result = Field(name);
            return result.ValueKind == JsonValueKind.String ? result.GetString()! :
                throw new FormatException("invalid quality " + name);
        }
        int Count(string name)
        {
            var result = Field(name);
            // Fractional numbers fail TryGetInt32, so counts must be non-negative whole numbers
            // that fit in Int32.
            return result.ValueKind == JsonValueKind.Number && result.TryGetInt32(out var count) && count >= 0 ? count :
                throw new FormatException("invalid quality " + name);
        }
        double Magnitude(string name)
        {
            var result = Field(name);
            return result.ValueKind == JsonValueKind.Number && result.TryGetDouble(out var number) && double.IsFinite(number) && number >= 0 && number <= float.MaxValue ?
                number : throw new FormatException("invalid quality " + name);
        }
        // The frame's protocol is tested first, so a non-cydelin frame is rejected before any
        // property is read.
        if (frame.Protocol != "cydelin" || Count("v") != 1 ||
            Text("estimator") != "cydelin-decisions-v1" || Text("qualification") != "unqualified" ||
            Text("population") != "accepted_frames")
            throw new FormatException("unsupported packet quality schema");
        var path = Text("path");
        // Raw frames accept raw_point or raw_window, and equalized frames accept only
        // equalized_unknown. Any other source rejects every path.
        if (!(frame.Source == "raw" && path is "raw_point" or "raw_window") &&
            !(frame.Source == "equalized" && path == "equalized_unknown"))
            throw new FormatException("packet quality path disagrees with frame source");
        var syncErrors = Count("sync_errors");
        var blocks = Count("rs_blocks");
        var codedSymbols = Count("coded_symbols");
        var codedBits = Count("coded_bits");
        var correctedSymbols = Count("corrected_symbols");
        var correctedBits = Count("corrected_bits");
        // Hex characters 4 and 5 are the third byte, the block count that CydelinFrame checks. For
        // example, hex starting 00b804 gives 4 blocks.
        if (frame.Hex.Length < 10 ||
            Convert.ToInt32(frame.Hex.Substring(4, 2), 16) != blocks)
            throw new FormatException("packet quality block count disagrees with frame header");
        // Each block holds 16 coded symbols of 5 bits and allows at most 2 corrections. With 4
        // blocks, that means 64 symbols, 320 bits and at most 8 corrected symbols, each costing 1
        // to 5 bits.
        if (blocks is < 1 or > 41 || syncErrors > 5 ||
            codedSymbols != blocks * 16 || codedBits != blocks * 80 ||
            correctedSymbols > blocks * 2 ||
            frame.CorrectedSymbols is not { } corrected || corrected != correctedSymbols ||
            correctedBits < correctedSymbols || correctedBits > correctedSymbols * 5)
            throw new FormatException("inconsistent packet quality counts");
        var p10 = Magnitude("decision_p10");
        var median = Magnitude("decision_median");
        // A tenth percentile above the median cannot come from one distribution.
        if (p10 > median) throw new FormatException("inconsistent packet decision quantiles");
        return new(path, syncErrors, blocks, codedSymbols, codedBits,
            correctedSymbols, correctedBits, p10, median);
    }
}
