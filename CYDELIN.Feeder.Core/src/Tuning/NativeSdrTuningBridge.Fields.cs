/*
 * The closed-envelope check of NativeSdrTuningBridge: an object must carry exactly the named keys,
 * each once, and nothing else.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CYDELIN.Feeder.Core.Tuning;

public sealed partial class NativeSdrTuningBridge
{
    /// <summary>
    /// A missing, repeated or unlisted key, or a value that is not an object, throws FormatException.
    /// </summary>
    private static void Fields(JsonElement e, params string[] names)
    {
        if (e.ValueKind != JsonValueKind.Object) throw new FormatException();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in e.EnumerateObject())
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name)) throw new FormatException();
        if (seen.Count != names.Length) throw new FormatException();
    }
}
