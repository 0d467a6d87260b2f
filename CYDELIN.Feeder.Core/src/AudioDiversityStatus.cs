/*
 * Holds the audio_diversity block of a decoder hello, status or bye: what the second recovery
 * level added, or, when the block is malformed, the reason.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

/// <param name="Recovered">Frames only the second recovery level decoded.</param>
/// <param name="Error">Why the block could not be read; the counts are then zero.</param>
public sealed record AudioDiversityStatus(long Recovered, string? Error = null)
{
    /// <summary>The <c>audio_diversity</c> block under <paramref name="parent"/>, or null when there is none.</summary>
    public static AudioDiversityStatus? ReadOptional(JsonElement parent)
    {
        // No block, or a null one, is no second pass; a block that cannot be read keeps the reason.
        if (!parent.TryGetProperty("audio_diversity", out var block) || block.ValueKind == JsonValueKind.Null) return null;
        return block.ValueKind == JsonValueKind.Object && block.TryGetProperty("recovered", out var recovered)
            && recovered.ValueKind == JsonValueKind.Number && recovered.TryGetInt64(out var count) && count >= 0
            ? new AudioDiversityStatus(count)
            : new AudioDiversityStatus(0, "audio_diversity has no recovered count");
    }
}
