/*
 * Builds the "Audio Input" line from a capture health window's audio measurement: its peak and
 * RMS level, and the samples at the rail or clipped in conversion when there are any. For example,
 * a peak of -6.02 and an RMS of -20.5 dBFS with no clipping give "Peak -6.0 dBFS · RMS -20.5 dBFS".
 */
using System.Globalization;

namespace CYDELIN.Feeder.Core;

/// <summary>The sound card's input level, worded for the screen.</summary>
public static class AudioLevelDisplay {
    public static string Format(CaptureHealth capture) {
        if (capture.AudioError is { } error) {
            return "Unreadable (" + error + ")";
        }
        if (capture.Audio is not { } audio) {
            return "—";
        }
        if (audio.Samples == 0) {
            return "No samples";
        }
        // Only a fully silent window comes without levels.
        if (audio.InputPeakDbfs is not { } peak || audio.InputRmsDbfs is not { } rms) {
            return "Silent";
        }
        string text = string.Format(CultureInfo.CurrentCulture,
            "Peak {0:0.0} dBFS · RMS {1:0.0} dBFS", peak, rms);
        if (audio.InputRailSamples > 0) {
            text += string.Format(CultureInfo.CurrentCulture,
                " · {0:N0} at the rail", audio.InputRailSamples);
        }
        if (audio.ConversionClippedSamples > 0) {
            text += string.Format(CultureInfo.CurrentCulture,
                " · {0:N0} clipped", audio.ConversionClippedSamples);
        }
        return text;
    }
}
