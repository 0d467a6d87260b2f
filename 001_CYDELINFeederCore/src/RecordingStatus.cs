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
    public static RecordingStatus? ReadOptional(JsonElement root) => throw new NotImplementedException();

    /// <summary>
    /// Builds an empty, zero-count status whose error is prefixed "recording:", so Recording reads
    /// false.
    /// </summary>
    static RecordingStatus Malformed(string why) => new("", "", 0, 0, 0, 0, 0, 0, null!, $"recording: {why}");
}
