/*
 * Builds the Markdown comparison report from a request and its result. It writes the outcome and
 * restore state, an optional reason, the recommendation and the timing, then one table row per run
 * with its measurements and packet and interval counts, then fixed notes on how to read the table.
 * The finished text is returned.
 */
using System.Text;

namespace CYDELIN.Feeder.Core.Tuning;

public static class AudioTrialReport {
    public static string Render(AudioTrialRequest request, AudioTrialResult result) {
        var sb = new StringBuilder("# Recording-level comparison\n\n");
        sb.AppendLine($"Outcome: {result.Outcome}. Original recording level restored: {result.Restored}.");
        if (result.Error != null) sb.AppendLine("\nReason: " + result.Error);
        sb.AppendLine("\n" + result.Recommendation);
        sb.AppendLine("\nEach period includes " + request.ScoredSeconds +
            " measured seconds after " + request.SettlingSeconds +
            " settling seconds. Replay used the same executable and fresh decoder state.");
        sb.AppendLine("\n| Period | Setting | Actual dB | RMS dBFS | Peak dBFS | PCM rail samples | Conversion clipped samples | Accepted packets | Energy intervals |");
        sb.AppendLine("|---:|---|---:|---:|---:|---:|---:|---:|---:|");
        foreach (AudioTrialRun run in result.Runs) {
            AudioTrialMeasurement m = run.Measurement;
            // Periods are numbered from 1. Runs with no frames or no activity show 0 instead of
            // failing.
            sb.AppendLine($"| {run.Index + 1} | {run.Arm} | {Number(run.ActualDb)} | {Number(m.RmsDbfs)} | {Number(m.PeakDbfs)} | {m.RailSamples} | {m.ConversionClippedSamples} | {m.Frames?.Count ?? 0} | {m.Activity?.Events.Count ?? 0} |");
        }
        sb.AppendLine("\nEnergy intervals can be tones, noise or multiple transmissions. Weak packets can decode without triggering an interval. Their count is not a packet-loss denominator. Sequential periods contain different live traffic; packet totals alone do not select a better setting. Audio level is not calibrated RF strength, and these results cannot diagnose strong-signal interference or the control's position relative to the ADC.");
        sb.AppendLine("\nDecoder SHA-256: `" + request.DecoderSha256 + "`. Exact endpoint settings are in journal.json; request.json and result.json retain timing, sample counts, waveform hashes, detector parameters and accepted packet observations. The original PCM recordings are preserved. Trial replay has no forwarding destination.");
        return sb.ToString();
    }

    /// <summary>
    /// Formats with two decimals in the invariant culture, so the decimal separator does not change
    /// with the machine's locale. A null value, for example a level with no signal to measure,
    /// prints as "digital zero".
    /// </summary>
    internal static string Number(double? value) => value?.ToString("0.00",
        System.Globalization.CultureInfo.InvariantCulture) ?? "digital zero";
}
