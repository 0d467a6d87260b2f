/*
 * Holds the iq_only block of a decoder hello, status or bye: one status per IQ-decoded lane, or,
 * when the block is malformed, no lanes and the reason.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

public sealed record IqOnlyBlock(IReadOnlyList<IqOnlyLane> Lanes, string? Error = null)
{
    /// <summary>The <c>iq_only</c> block under <paramref name="parent"/>, or null when there is none.</summary>
    public static IqOnlyBlock? ReadOptional(JsonElement parent) => throw new NotImplementedException();
}
