/*
 * Builds the "Extra Recovery" line: Off when the setting is off; otherwise On, with what the
 * decoder reports of the second level, or why its report is unreadable. For example, 1200
 * recovered frames give "On · 1,200 frames recovered" under en-US.
 */
using System.Globalization;

namespace CYDELIN.Feeder.Core;

/// <summary>The decoder's second audio recovery level, worded for the screen.</summary>
public static class AudioDiversityDisplay {
    public static string Format(bool audioTwoPass, AudioDiversityStatus? status) {
        if (!audioTwoPass) {
            return "Off";
        }
        // The setting is on but the decoder has said nothing of it yet.
        if (status is null) {
            return "On";
        }
        if (status.Error is { } error) {
            return "On · unreadable (" + error + ")";
        }
        return string.Format(CultureInfo.CurrentCulture,
            "On · {0:N0} frame{1} recovered", status.Recovered, status.Recovered == 1 ? "" : "s");
    }
}
