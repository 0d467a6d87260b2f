/*
 * The other half of SiteMemory: SeedLine, which Seed calls for each line of a packet log. A line
 * is one JSON object as PacketLog writes it. Only CYDELIN frames that were taught are learned: a
 * line of another protocol, one marked untaught=1 (a record an accident touched), one the site
 * rules dropped or still held at a stop, and one whose hex is no frame are passed over.
 */
using System.Globalization;
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

public sealed partial class SiteMemory
{
    /// <summary>Learns one packet-log line, stamped with its frame time, else its log time.</summary>
    private void SeedLine(string line)
    {
        JsonElement o;
        try
        {
            using var document = JsonDocument.Parse(line);
            o = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return;
        }

        if (o.ValueKind is not JsonValueKind.Object
            || Text(o, "protocol") is { } protocol && protocol != "cydelin"
            || Text(o, "hex") is not { } hex)
        {
            return;
        }

        // The meta fields are comma-separated; a rule's own "released_after" field is one of them.
        var meta = (Text(o, "meta") ?? "").Split(',');
        if (Array.Exists(meta, f => f == "untaught=1" || f == "rule=held_at_stop" || f.StartsWith("rule=dropped_", StringComparison.Ordinal)))
        {
            return;
        }

        if (!DateTimeOffset.TryParse(Text(o, "frame_utc") ?? Text(o, "utc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
        {
            return;
        }

        if (SiteRecord.Read(hex.ToUpperInvariant()) is { } record)
        {
            Learn(record, hex.ToUpperInvariant(), at);
        }
    }
}
