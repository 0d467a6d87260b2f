/*
 * The envelope check of the tuning bridge: an object must hold exactly the named keys.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core.Tuning;

public sealed partial class NativeSdrTuningBridge
{
    /// <summary>Throws FormatException unless <paramref name="e"/> is an object with exactly these keys, each once.</summary>
    private static void Fields(JsonElement e, params string[] names) => throw new NotImplementedException();
}
