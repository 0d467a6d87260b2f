/*
 * Builds one status line that always starts with the refused count. The hold part is added only
 * when HeldNow is present, and failed saves only when there is at least one. For example, Refused
 * 1200, no hold counters and SaveErrors 1 give "1,200 refused · 1 failed save" under en-US.
 */
using System.Globalization;

namespace CYDELIN.Feeder.Core;

/// <summary>Ares's grammar and hold counters, worded for the screen.</summary>
public static class AresRulesDisplay {
    public static string Format(AresRulesStatus r) {
        string text = $"{r.Refused:N0} refused";
        if (r.HeldNow is { } held) {
            text += string.Format(CultureInfo.CurrentCulture,
                " · {0:N0} held · {1:N0} released · {2:N0} lost",
                held, r.Released.GetValueOrDefault(), r.Lost.GetValueOrDefault());
        }
        // Null or zero save errors add nothing, so a clean run shows no failure text.
        if (r.SaveErrors is { } failed && failed > 0) {
            text += string.Format(CultureInfo.CurrentCulture,
                " · {0:N0} failed save{1}",
                failed, failed == 1 ? "" : "s");
        }
        return text;
    }
}
