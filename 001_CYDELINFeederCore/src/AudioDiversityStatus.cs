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
    public static AudioDiversityStatus? ReadOptional(JsonElement parent) => throw new NotImplementedException();
}
