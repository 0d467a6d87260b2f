/*
 * Reads the optional genisys_rfl status block into frame counts, an optional stage state and
 * decoder counts taken from a nested counts object. The shared reader catches any fault thrown in
 * the lambda, so the caller gets a zeroed record with Error set.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// genisys-rfl: the driver's RFL map relayed. FRAMES/FAILURES are the
/// close-of-poll packet: bytes off the port, decoded and checked. The counts
/// are decoder totals since the session opened. State is null when the block
/// carries none; report-off is a state, not a gap.
///
/// Masters is null when the producer names no master counts, because absence
/// is all the fu can honestly say. Error names the block's own fault;
/// it is not part of the accepted shape.
/// </summary>
public sealed record GenisysReport(
    long Frames,
    long Failures,
    long Samples,
    StageState? State,
    long Checked,
    long CrcFailures,
    long Messages,
    long Acks,
    string? Error = null)
{
    // Schema 5's non-ack masters, in block order.
    private static readonly string[] MasterCounts =
        ["common_controls", "acknowledge_polls", "polls", "controls", "recalls", "executes"];

    /// <summary>
    /// Set only by the initializer in ReadOptional. It stays null when counts names none of the
    /// master keys.
    /// </summary>
    public long? Masters { get; init; }

    public static GenisysReport? ReadOptional(JsonElement parent) =>
        GenisysBlock.Read<GenisysReport>(
            parent,
            e =>
            {
                // counts is required and must be an object without repeated names. The block-level
                // duplicate check never looks inside it.
                var counts = GenisysBlock.Field(e, "counts");
                if (counts.ValueKind != JsonValueKind.Object)
                    throw new FormatException("counts is not an object");
                GenisysBlock.Unique(counts, "counts");

                // State is optional; what a block that carries one must still
                // carry is one the fu can classify.
                StageState? state = null;
                if (e.TryGetProperty("state", out var s))
                {
                    // "active" gives a state that is not off, and "off" gives an off one. An
                    // object whose failed field is a string carries that reason. Anything else is
                    // malformed.
                    if (s.ValueKind == JsonValueKind.String && s.GetString() is "active" or "off")
                        state = new("genisys", null, s.GetString() == "off");
                    else if (s.ValueKind == JsonValueKind.Object
                             && s.TryGetProperty("failed", out var reason)
                             && reason.ValueKind == JsonValueKind.String)
                        state = new("genisys", reason.GetString(), false);
                    else
                        throw new FormatException("state is not a stage state");
                }

                // Masters is read only when at least one of the six master keys is present, and
                // then all six are required. Counts holding only polls: 3 throws for the missing
                // common_controls. LINQ's long Sum is checked, so an overflowing total becomes the
                // caught OverflowException.
                return new(
                    GenisysBlock.Count(e, "frames"),
                    GenisysBlock.Count(e, "failures"),
                    GenisysBlock.Count(e, "samples"),
                    state,
                    GenisysBlock.Count(counts, "checked"),
                    GenisysBlock.Count(counts, "crc_failures"),
                    GenisysBlock.Count(counts, "messages"),
                    GenisysBlock.Count(counts, "acks"))
                { Masters = MasterCounts.Any(k => counts.TryGetProperty(k, out _))
                    ? MasterCounts.Sum(k => GenisysBlock.Count(counts, k)) : null };
            },
            why => new(0, 0, 0, null, 0, 0, 0, 0, why));
}
