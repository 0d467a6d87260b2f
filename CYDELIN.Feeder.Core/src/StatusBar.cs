/*
 * Turns a FeederStatus snapshot into short status-bar sentences, each paired with a tone. It
 * covers the message source's state, whether the feeder is pitching and where, and the running
 * totals. Destination names pass through Where and Display, which clean and shorten them before
 * they are shown. Every method is static and keeps no state, so it can be called on every refresh.
 */
using System.Globalization;
using System.Text;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// Status-bar sentences and their tones, built from status that already exists: nothing here probes a
/// port, reads a file or asks a server.
/// <para>
/// Plain sentences, never a numeric code.
/// </para>
/// </summary>
public static class StatusBar
{
    /// <summary>Longest name shown; a longer one is cut and ends with an ellipsis.</summary>
    private const int MaxName = 40;

    /// <summary>
    /// The line naming where the messages come from, and its tone: the aggregator's state when the
    /// source is an aggregator, otherwise the decoder's.
    /// </summary>
    public static (string Text, StatusTone Tone) Source(SourceKind source, FeederStatus? s)
    {
        // An aggregator source is judged only by the aggregator's own state. A missing snapshot
        // reads as Idle, which gets the Warn tone.
        if (source == SourceKind.Aggregator)
        {
            var state = s?.Aggregator ?? SourceState.Idle;
            var text = $"Source: {state}";
            return state switch
            {
                SourceState.Receiving => (text, StatusTone.Good),
                SourceState.Failed or SourceState.OutOfRange => (text, StatusTone.Fault),
                _ => (text, StatusTone.Warn),
            };
        }

        // With no snapshot or no decoder, the state falls back to the enum's default value and is
        // toned like any other state. Only Running is Good and only Failed is Fault.
        var decoder = s?.Decoder?.State ?? default;
        var name = $"Decoder: {decoder}";
        return decoder switch
        {
            DecoderState.Running => (name, StatusTone.Good),
            DecoderState.Failed => (name, StatusTone.Fault),
            _ => (name, StatusTone.Warn),
        };
    }

    /// <summary>
    /// The line that answers “is it feeding?”, naming every destination and any that are down.
    /// </summary>
    public static (string Text, StatusTone Tone) Pitching(FeederStatus s, bool replay)
    {
        // Not sending and sending to nobody give the same muted line; replay changes only the
        // wording.
        if (!s.Sending || s.Destinations.Count == 0)
        {
            return (replay ? "Not pitching (replay)" : "Not pitching", StatusTone.Muted);
        }

        // Destinations sharing an id share a group.
        var pitching = "Pitching " + string.Join("; ", s.Destinations
            .GroupBy(d => d.Id)
            .Select(g => "as " + g.Key + " to " + string.Join(", ", g.Select(Where))));
        // For example, A and B with id X and C with id Y give "Pitching as X to A, B; as Y to C".
        // If C is down, " — C DOWN" is added and the tone is Fault. With none down, the tone is
        // Good only when every destination is Acked.
        var down = s.Destinations.Where(d => d.State == UplinkState.Down).Select(Where).ToList();

        return down.Count > 0
            ? (pitching + " — " + string.Join(", ", down) + " DOWN", StatusTone.Fault)
            : (pitching, s.Destinations.All(d => d.State == UplinkState.Acked)
                ? StatusTone.Good
                : StatusTone.Warn);
    }

    /// <summary>The running totals: <c>In 205 · Out 202 · 2 WIUs</c>.</summary>
    public static string Counts(long @in, long @out, int? wius)
    {
        // Invariant N0 groups thousands with commas whatever the machine's culture, so 1234 shows
        // as 1,234.
        var counts = string.Create(CultureInfo.InvariantCulture, $"In {@in:N0} · Out {@out:N0}");
        // Exactly one takes the singular. Any other count, zero included, is plural, and a null
        // count leaves the part out.
        return wius switch
        {
            1 => counts + " · 1 WIU",
            int n => $"{counts} · {n} WIUs",
            null => counts,
        };
    }

    /// <summary>
    /// Which destination: the aggregator's display name when it has one, otherwise the configured label.
    /// </summary>
    public static string Where(UplinkStatus d) => Display(d.Aggregator) ?? d.Label;

    /// <summary>
    /// Runs of whitespace and control characters become a single space, leading ones are dropped and the
    /// end is trimmed; a name longer than <see cref="MaxName"/> is cut. An empty result is nothing to show.
    /// </summary>
    public static string? Display(string? name)
    {
        if (name is null)
        {
            return null;
        }

        StringBuilder clean = new(name.Length);
        foreach (var character in name)
        {
            var breaks = char.IsWhiteSpace(character) || char.IsControl(character);

            // a break collapses to a single space, and none opens the display
            if (!breaks || (clean.Length > 0 && clean[^1] != ' '))
            {
                clean.Append(breaks ? ' ' : character);
            }
        }

        // For example "  Rail\t\nYard  " builds "Rail Yard " and trims to "Rail Yard". Input made
        // only of blanks ends empty.
        var trimmed = clean.ToString().TrimEnd();
        // A cut name keeps 39 characters plus the ellipsis, so it is exactly MaxName long.
        return trimmed.Length == 0 ? null : trimmed.Length <= MaxName ? trimmed : trimmed[..39] + "…";
    }
}
