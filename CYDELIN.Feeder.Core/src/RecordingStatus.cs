/*
 * Holds one snapshot of on-disk capture recording: its state, directory, byte and file counts,
 * clip and stop counters, reason and optional error.
 */
namespace CYDELIN.Feeder.Core;

using System.Text.Json;

public sealed record RecordingStatus(
    string State,
    string Dir,
    long CapBytes,
    long Bytes,
    long Files,
    long FolderBytes,
    long Clipped,
    long Stops,
    string Reason,
    string? Error = null)
{
    /// <summary>True only when the state is "recording" and no error is reported.</summary>
    public bool Recording => State == "recording" && Error == null;

    /// <summary>The <c>recording</c> block under <paramref name="root"/>, read leniently, or null
    /// when there is none.</summary>
    public static RecordingStatus? ReadOptional(JsonElement root)
    {
        // No block, or a null one, is no recording; a block that cannot be read is kept as its
        // reason rather than failing the line.
        if (!root.TryGetProperty("recording", out var r) || r.ValueKind == JsonValueKind.Null) return null;
        if (r.ValueKind != JsonValueKind.Object) return Malformed("not an object");
        try
        {
            string Text(string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()! : throw new FormatException(name + " is not a string");
            long Count(string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n >= 0
                ? n : throw new FormatException(name + " is not a count");
            var error = r.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            return new RecordingStatus(Text("state"), Text("dir"), Count("cap_bytes"), Count("bytes"), Count("files"),
                Count("folder_bytes"), Count("clipped"), Count("stops"), Text("reason"), error);
        }
        catch (FormatException exception)
        {
            return Malformed(exception.Message);
        }
    }

    /// <summary>
    /// Builds an empty, zero-count status whose error is prefixed "recording:", so Recording reads
    /// false.
    /// </summary>
    static RecordingStatus Malformed(string why) => new("", "", 0, 0, 0, 0, 0, 0, null!, $"recording: {why}");
}
