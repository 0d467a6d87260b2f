/*
 * Reads the optional genisys_rfl tone block through the shared reader, checking mark, space and
 * any baud that is present as finite positive frequencies.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// genisys-rfl: the tone pair the slave has settled on - physical, so the
/// fu/ferry can verify the round-trip. SpaceHz is the absent tone; Baud is
/// null when the slave did not say. Error names the block's own fault;
/// it is not part of the accepted shape.
/// </summary>
public sealed record GenisysTones(
    double MarkHz,
    double SpaceHz,
    double? Baud = null,
    string? Error = null)
{
    /// <summary>
    /// An absent or null block gives null; a malformed one gives zero tones with Error holding the
    /// fault text.
    /// </summary>
    public static GenisysTones? ReadOptional(JsonElement parent) =>
        GenisysBlock.Read<GenisysTones>(
            parent,
            e => new(
                GenisysBlock.Hz(e, "mark_hz"),
                GenisysBlock.Hz(e, "space_hz"),
                e.TryGetProperty("baud", out _) ? GenisysBlock.Hz(e, "baud") : null),
            why => new(0, 0, Error: why));
}
