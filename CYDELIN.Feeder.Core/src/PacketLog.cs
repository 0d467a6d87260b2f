/*
 * Turns each packet event into one compact JSON object and hands it to DailyFile, which supplies
 * the time and writes it as one line of the day's file. The fixed fields are written by hand in a
 * set order, and the optional reception details are nested as a serialized object.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

/// <summary>JSONL, keep for 14 days.</summary>
public sealed class PacketLog : IDisposable
{
    public const int KeepDays = 14;
    /// <summary>
    /// Only the nested reception object uses snake_case names; the top-level keys are written
    /// literally.
    /// </summary>
    private static readonly JsonSerializerOptions ReceptionJson = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly DailyFile _file;

    public PacketLog(string folder, TimeProvider? time = null) =>
        _file = new DailyFile(folder, "packets", "jsonl", KeepDays, time, null);

    internal PacketLog(string folder, TimeProvider time, Func<string, Stream> open) =>
        _file = new DailyFile(folder, "packets", "jsonl", KeepDays, time, null) { Open = open };

    public string? Error => _file.Error;

    public void Write(
        string source,
        string hex,
        bool sent,
        string? frameUtc = null,
        string? meta = null,
        string? protocol = null,
        FrameReception? reception = null,
        DateTimeOffset? utc = null) => _file.WriteLine(utc, now =>
    {
        var stream = new MemoryStream();
        // The writer is disposed, which flushes it, before the buffer is read at the return, so
        // ToArray sees the complete object; default options keep it on one line.
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WriteString("utc", now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
            json.WriteString("source", source);
            // A null protocol, frame_utc or meta is written as JSON null rather than left out, so
            // every line carries the same keys.
            json.WriteString("protocol", protocol);
            json.WriteString("hex", hex);
            json.WriteBoolean("sent", sent);
            json.WriteString("frame_utc", frameUtc);
            json.WriteString("meta", meta);
            json.WritePropertyName("reception");
            // A null reception serializes as null.
            JsonSerializer.Serialize(json, reception, ReceptionJson);
            json.WriteEndObject();
        }

        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    });

    public void Dispose() => _file.Dispose();
}
