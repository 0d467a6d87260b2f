/*
 * Reads the ares_rules object of a parsed status reply into a record, or returns null when the
 * block is absent or any counter in it is bad. Grammar counters are required. The hold object may
 * be missing as a whole, and within it loaded and save_errors may each be missing. Count rejects
 * anything that is not a non-negative Int64 by throwing FormatException, and ReadOptional turns
 * that throw into null, so a caller gets all the counters or none.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

/// <summary>One <c>ares_rules</c> block from an Ares status reply: its grammar counters and,
/// when present, its hold counters.</summary>
/// <remarks>Total for the caller: a reply that predates either counter set yields
/// <c>null</c> rather than a throw.</remarks>
public sealed record AresRulesStatus(
    long Accepted,
    long Refused,
    long? HeldNow,
    long? Released,
    long? Lost,
    long? Loaded,
    long? SaveErrors) {

    /// <summary>The block under <paramref name="parent"/>'s <c>ares_rules</c>, if it is an
    /// object; otherwise <c>null</c>.</summary>
    public static AresRulesStatus? ReadOptional(JsonElement parent) {
        // A missing block, or one that is not an object, is treated as an older reply and is not
        // an error.
        if (!parent.TryGetProperty("ares_rules", out JsonElement rules)
            || rules.ValueKind != JsonValueKind.Object) {
            return null;
        }
        try {
            // A missing grammar property makes GetProperty throw KeyNotFoundException, which the
            // filter below turns into null.
            JsonElement grammar = rules.GetProperty("grammar");
            if (!rules.TryGetProperty("hold", out JsonElement hold)
                || hold.ValueKind != JsonValueKind.Object) {
                // Grammar only: the reply carries no hold counters.
                return new AresRulesStatus(
                    Count(grammar, "accepted"), Count(grammar, "refused"),
                    null, null, null, null, null);
            }
            return new AresRulesStatus(
                Accepted: Count(grammar, "accepted"),
                Refused: Count(grammar, "refused"),
                HeldNow: Count(hold, "held_now"),
                Released: Count(hold, "released"),
                Lost: Count(hold, "expired")
                    + Count(hold, "dropped_cap")
                    + Count(hold, "lost_at_end"),
                Loaded: CountOrNull(hold, "loaded"),
                SaveErrors: CountOrNull(hold, "save_errors"));
        } catch (Exception e) when (e is FormatException or InvalidOperationException or
                                        KeyNotFoundException) {
            // One bad counter discards the whole block; no partly filled record is returned.
            return null;
        }
    }

    private static long Count(JsonElement o, string name) {
        // A missing name, a string such as "5", a fraction, a value beyond Int64 or a negative
        // number all fail here.
        if (o.ValueKind != JsonValueKind.Object
            || !o.TryGetProperty(name, out JsonElement v)
            || v.ValueKind != JsonValueKind.Number
            || !v.TryGetInt64(out long n)
            || n < 0) {
            throw new FormatException("ares_rules: " + name + " is not a count");
        }
        return n;
    }

    /// <summary>A counter the reply does not carry is absent rather than wrong.</summary>
    private static long? CountOrNull(JsonElement o, string name) =>
        o.TryGetProperty(name, out _) ? Count(o, name) : null;
}
