/*
 * Holds the iq_only block of a decoder hello, status or bye: one status per IQ-decoded lane, or,
 * when the block is malformed, no lanes and the reason.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

public sealed record IqOnlyBlock(IReadOnlyList<IqOnlyLane> Lanes, string? Error = null)
{
    /// <summary>The <c>iq_only</c> block under <paramref name="parent"/>, or null when there is none.</summary>
    public static IqOnlyBlock? ReadOptional(JsonElement parent)
    {
        // No block, or a null one, is no IQ decoding; a block that cannot be read keeps no lanes
        // and carries the reason.
        if (!parent.TryGetProperty("iq_only", out var block) || block.ValueKind == JsonValueKind.Null) return null;
        try
        {
            if (block.ValueKind != JsonValueKind.Object || !block.TryGetProperty("lanes", out var lanes) || lanes.ValueKind != JsonValueKind.Array)
                throw new FormatException("iq_only has no lanes");
            var read = lanes.EnumerateArray().Select(Lane).ToList();
            if (read.Select(l => l.Channel).Distinct().Count() != read.Count)
                throw new FormatException("iq_only lanes repeat a channel");
            return new IqOnlyBlock(read);
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException)
        {
            return new IqOnlyBlock([], exception.Message);
        }
    }

    /// <summary>One lane's status; the counters after input_drops may be absent and then read as their defaults.</summary>
    private static IqOnlyLane Lane(JsonElement e)
    {
        JsonElement Field(string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v : throw new FormatException("iq_only lane has no " + name);
        string Text(string name) => Field(name) is { ValueKind: JsonValueKind.String } v ? v.GetString()! : throw new FormatException("iq_only lane's " + name + " is not a string");
        long Count(string name) => Field(name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var n) && n >= 0
            ? n : throw new FormatException("iq_only lane's " + name + " is not a count");
        bool Has(string name) => e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null;
        long? CountOrNull(string name) => Has(name) ? Count(name) : null;
        var channel = Count("channel");
        if (channel is < 1 or > 10) throw new FormatException("iq_only lane's channel must be from 1 to 10");
        var lag = Field("lag_seconds") is { ValueKind: JsonValueKind.Number } l && l.TryGetDouble(out var seconds) && double.IsFinite(seconds)
            ? seconds : throw new FormatException("iq_only lane's lag_seconds is not a number");
        return new IqOnlyLane((int)channel, Text("state"), Text("reason"), Count("frames"), Count("idles"), lag,
            Count("segments_run"), Count("segments_skipped"), Count("segment_errors"), Count("input_drops"),
            Has("refused") ? Count("refused") : 0, Has("vetoes") ? Count("vetoes") : 0,
            Has("fallbacks") ? Count("fallbacks") : 0, Has("fallbacks_refused") ? Count("fallbacks_refused") : 0,
            Has("protocol") ? Text("protocol") : "cydelin", Has("fcs_failed") ? Count("fcs_failed") : 0,
            CountOrNull("input_samples"), CountOrNull("processed_samples"));
    }
}
