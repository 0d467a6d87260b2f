/*
 * Turns the feeder configuration into the status grid's rows, one MonitoredItem per subject. The
 * switch on the source kind gives one row for an aggregator or a sound card, a replay row or one
 * row per site for SD9, and otherwise a replay row, a single-frequency row or one row per
 * configured channel. Lane statuses are read only in the radio branch. Nothing is kept between
 * calls, so each call builds a new list.
 */
using System.Globalization;

namespace CYDELIN.Feeder.Core;

// The subjects that the status grid lists in the `Monitoring` column, one per row, built from
// the configured source and, where there are radio channels, the current lane statuses.
public static class MonitoredItems
{
    // A parked lane marks its row as parked.
    public static IReadOnlyList<MonitoredItem> For(
        CydelinFeederConfig cfg, IReadOnlyList<LaneStatus> lanes)
    {
        switch (cfg.Source)
        {
            case SourceKind.Aggregator:
                // Host:port as the subject, `Aggregator` as the type, and no channel tag.
                return [new MonitoredItem($"{cfg.SourceHost}:{cfg.SourceControlPort}", "Aggregator", false, "", default)];
            case SourceKind.Decoder:
                // The device name is the subject and `audio` is the cross-link tag.
                return [new MonitoredItem(cfg.DeviceName, "Sound card", false, "audio", default)];
            case SourceKind.Sd9Genisys:
                // A replay run wins over the configured sites, so the page is identifiable
                // as a replay.
                if (!string.IsNullOrWhiteSpace(cfg.Sd9ReplayFile))
                    return [new MonitoredItem("Replay",
                        Path.GetFileName(cfg.Sd9ReplayFile), false, "", default)];
                // Rows follow the configured site order, and an empty site list gives an empty
                // grid.
                return cfg.Sd9Sites.Select(s => new MonitoredItem(
                    // Where the site is, not just its ports.
                    s.DisplayName, $"SD9 · {s.PeerAddress}:{s.PeerPort} to port {s.LocalPort} · relay {s.RelayAddress}", false,
                    $"sd9:{s.SiteId}", default)).ToList();
            default:
                // Any source not named above lands here, and a replay file is checked before the
                // frequency and the channels.
                if (!string.IsNullOrWhiteSpace(cfg.SdrIqWavFile))
                    return [new MonitoredItem("Replay",
                        Path.GetFileName(cfg.SdrIqWavFile), false, "", default)];
                // A single frequency that is set takes precedence over the channel list.
                if (cfg.SdrFrequencyHz is { } singleHz)
                {
                    // Shown in MHz.
                    var hzText = ((decimal)singleHz / 1_000_000m).ToString("0.######", CultureInfo.InvariantCulture);
                    // Only exactly one lane sets the tag, while zero lanes, several lanes or a
                    // null list leave it empty.
                    LaneStatus? laneSingle = lanes is [var only] ? only : null;
                    return [new MonitoredItem(hzText, "Single frequency", false,
                        laneSingle is null ? "" : $"sdr:{laneSingle.Channel}", default)]; // cross-links the lane when alone
                }
                // One row per monitored channel, number ascending.
                // Every row reads the channel and side, then whether the channel is parked
                // and its SNR where known.
                var count = SdrSettings.ChannelCount(cfg.SdrSide);
                return cfg.SdrChannels
                    .Where(c => c >= 1 && c <= count).Order()
                    .Select(channel =>
                    {
                        // With no matching lane or null lanes, the row is not parked and its
                        // detail holds only the channel and side.
                        var lane = lanes?.FirstOrDefault(l => l.Channel == channel);
                        // Only the exact state "parked" counts, and any other known state shows as
                        // Live.
                        var parked = lane?.Parking?.State == "parked";
                        var detail = $"Channel {channel} · {SideName(cfg.SdrSide)}";
                        if (lane?.Parking is not null)
                            detail += parked ? " · Parked" : " · Live";
                        // The SNR is rounded to whole dB, so 12.6 reads "13".
                        if (lane?.SnrDb is { } snr)
                            detail += $" · SNR {snr.ToString("0", CultureInfo.InvariantCulture)} dB";
                        // The subject is the frequency in MHz to four places, so 160215000 Hz
                        // reads "160.2150".
                        return new MonitoredItem(
                            (SdrSettings.FrequencyHz(cfg.SdrSide, channel) / 1e6)
                                .ToString("0.0000", CultureInfo.InvariantCulture),
                            detail, parked, $"sdr:{channel}", default);
                    }).ToList();
        }
    }

    // Longhand side names.
    private static string SideName(SdrSide side) => side switch
    {
        SdrSide.Bcp => "BCP",
        SdrSide.Mcp => "MCP",
        SdrSide.ABlockBcp => "A Block BCP",
        _ => "A Block MCP"
    };
}
