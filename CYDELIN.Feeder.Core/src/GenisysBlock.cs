/*
 * Reads a genisys_rfl block as a whole. The field helpers throw FormatException inside the
 * caller's lambda, and Read turns that into a malformed record.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

// The genisys-rfl block's vocabulary, shared by both records: how a block is
// read as a whole, and the field rules every counter and tone is held to. A
// boolean is not a count, and `true` is not a Hz.
internal static class GenisysBlock
{
    // The block's fault is the serving stage's, not the stream's: only a
    // malformed block is reported. Absent is nothing to report, and
    // null says exactly that - absence is never a record.
    public static T? Read<T>(JsonElement parent, Func<JsonElement, T> read, Func<string, T> malformed)
        where T : class
    {
        // A repeated genisys_rfl name is checked first, because TryGetProperty would return only
        // one of the copies.
        if (parent.ValueKind == JsonValueKind.Object
            && parent.EnumerateObject().Count(p => p.Name == "genisys_rfl") > 1)
            return malformed("genisys_rfl: duplicate block");
        // A genisys_rfl value of null counts as absent, so it yields null rather than a fault.
        if (!parent.TryGetProperty("genisys_rfl", out var g) || g.ValueKind == JsonValueKind.Null) return null;
        try
        {
            if (g.ValueKind != JsonValueKind.Object) throw new FormatException("not an object");
            // Only top-level names are checked here; nested objects need their own Unique call.
            return read(Unique(g, "the block"));
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or OverflowException)
        {
            // Only these three exception types become a malformed record;
            // InvalidOperationException covers reading a value of the wrong kind.
            return malformed("genisys_rfl: " + e.Message);
        }
    }

    // Duplicate JSON names are malformed, and any reader distinguishes
    // an absent field from a present value - a reader that accepts the repeat
    // gets two different truths out of one document.
    public static JsonElement Unique(JsonElement e, string name) =>
        e.EnumerateObject().GroupBy(p => p.Name).Any(g => g.Count() > 1)
            ? throw new FormatException(name + " has a duplicate field")
            : e;

    public static JsonElement Field(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v : throw new FormatException("missing " + name);

    public static long Count(JsonElement e, string name)
    {
        var v = Field(e, name);
        // 3.5 fails TryGetInt64, -1 fails the sign test and true fails the kind test, so each of
        // them throws.
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n >= 0
            ? n
            : throw new FormatException(name + " is not a count");
    }

    // NaN and Infinity make every comparison answer false, so they would
    // skate straight through the fu's clock arithmetic; only finite, positive
    // frequencies pass.
    public static double Hz(JsonElement e, string name)
    {
        var v = Field(e, name);
        // Zero fails too, so a baud of 0 is malformed rather than read as unknown.
        return v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out var f)
            && double.IsFinite(f)
            && f > 0
            ? f
            : throw new FormatException(name + " is not a frequency");
    }
}
