/*
 * Serialises one FeederStatus snapshot into an indented JSON document that a console --status
 * query reads back. The document also records whether the feeder is running and why its account
 * log failed. It is written through a Utf8JsonWriter into a .tmp sibling, and only then moved over
 * the real file. Decoder fields prefer the native binary's hello and fall back to the bridge's
 * hello. Raw message bodies are copied in verbatim, both by WriteNative and for last_status.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// The live picture the running feeder leaves beside the exe: what it is built to do and whether
/// it is doing it, so <c>--status</c> can read one JSON document.
/// </summary>
public static class StatusFile
{
    public const string FileName = "status.json";

    /// <summary>
    /// Writes the picture to <paramref name="path"/>, replacing it whole. The write lands in a
    /// <c>.tmp</c> sibling and is moved over, so a half-written file never replaces a good one.
    /// </summary>
    /// <param name="path">The status file.</param>
    /// <param name="status">The snapshot.</param>
    /// <param name="running">Tells "not running" apart from "running, nothing pending".</param>
    /// <param name="utc">When the picture was taken, in UTC.</param>
    /// <param name="logError">Why the account log is down, or none when it is sound.</param>
    public static void Write(string path, FeederStatus status, bool running, DateTimeOffset utc,
        string? logError = null) => Write(path, status, running, utc, logError, null);

    /// <summary>
    /// Works like the public Write, except that a non-null open supplies the temporary file's
    /// stream in place of File.Create.
    /// </summary>
    internal static void Write(string path, FeederStatus status, bool running, DateTimeOffset utc,
        string? logError, Func<string, Stream>? open)
    {
        var temporary = path + ".tmp";
        // Both usings close before the move. By then the writer has flushed its last bytes and the
        // file is no longer held open. If anything throws inside, the move never runs and the
        // previous status file stays as it was.
        using (Stream file = open?.Invoke(temporary) ?? File.Create(temporary))
        using (Utf8JsonWriter writer = new(file, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            // A fixed millisecond format under the invariant culture keeps the text identical
            // whatever culture the machine uses.
            writer.WriteString("utc", utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteBoolean("running", running);
            // Any kind not listed, Aggregator included, is written as "aggregator".
            writer.WriteString("source", status.Source switch
            {
                SourceKind.Decoder => "decoder", SourceKind.Sdr => "sdr",
                SourceKind.Sd9Genisys => "sd9-genisys", _ => "aggregator",
            });
            writer.WriteBoolean("sending", status.Sending);
            // The aggregator key appears only for an aggregator source, so readers must treat it
            // as optional.
            if (status.Source == SourceKind.Aggregator)
            {
                writer.WriteString("aggregator", status.Aggregator.ToString());
            }

            writer.WritePropertyName("decoder");
            // Without a decoder, the whole decoder value is JSON null rather than an empty object.
            if (status.Decoder is { } decoder)
            {
                writer.WriteStartObject();
                writer.WriteString("state", decoder.State.ToString());
                writer.WriteNumber("restarts", decoder.Restarts);
                // last_exit_code is always written, as a number or as null, so the key is never
                // absent.
                if (decoder.LastExitCode is { } exit)
                {
                    writer.WriteNumber("last_exit_code", exit);
                }
                else
                {
                    writer.WriteNull("last_exit_code");
                }

                // The native binary's own hello when it announced itself; otherwise the decoder's run
                // as the bridge judged it.
                writer.WriteString("run", decoder.NativeHello?.Run.ToString() ?? decoder.Hello?.Run);
                // The hash follows the same preference as run. When neither hello has a value,
                // WriteString writes JSON null for the key.
                writer.WriteString("exe_sha256", decoder.NativeHello?.DecoderSha256 ?? decoder.Hello?.ExeSha256);
                // gated compares that same hash with the expected one, ignoring case, so upper-
                // and lower-case hex digits match.
                writer.WriteBoolean("gated", string.Equals(
                    decoder.NativeHello?.DecoderSha256 ?? decoder.Hello?.ExeSha256, GatedDecoder.ExpectedSha256,
                    StringComparison.OrdinalIgnoreCase));

                WriteNative(writer, "native_hello", decoder.NativeHello);
                WriteNative(writer, "native_status", decoder.NativeStatus);
                writer.WriteString("native_fault", decoder.NativeFault);
                if (decoder.PeakMemoryBytes is { } memory)
                {
                    writer.WriteNumber("peak_memory_bytes", memory);
                }
                else
                {
                    writer.WriteNull("peak_memory_bytes");
                }

                writer.WritePropertyName("last_status"); // verbatim STATUS body; raw, not strings
                if (decoder.Status is { } stat)
                {
                    // By default WriteRawValue checks that the body is valid JSON and throws if it
                    // is not, which stops the write before the move.
                    writer.WriteRawValue(stat.Raw);
                }
                else
                {
                    writer.WriteNullValue();
                }

                writer.WriteEndObject();
            }
            else
            {
                writer.WriteNullValue();
            }

            writer.WriteStartObject("counts");
            writer.WriteNumber("in", status.In);
            writer.WriteNumber("out", status.Out);
            writer.WriteNumber("sent", status.Sent);
            // filtered is the dropped tally's total, not a counter of its own.
            writer.WriteNumber("filtered", status.Dropped.Total);
            writer.WriteNumber("packet_backlog", status.PacketBacklog);
            writer.WriteNumber("packets_dropped", status.PacketsDropped);
            writer.WriteNumber("packet_log_backlog", status.PacketLogBacklog);
            writer.WriteNumber("packet_log_dropped", status.PacketLogDropped);
            writer.WriteNumber("resent", status.Resent);
            writer.WriteNumber("resend_dropped", status.ResendDropped);
            // When the snapshot has no site rules, site_rules is left out entirely rather than
            // written as null.
            if (status.SiteRules is { } rules)
            {
                writer.WriteStartObject("site_rules");
                writer.WriteNumber("held", rules.Held);
                writer.WriteNumber("released", rules.Released);
                writer.WriteNumber("dropped", rules.Dropped);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
            writer.WriteStartArray("destinations");
            foreach (var destination in status.Destinations)
            {
                writer.WriteStartObject();
                writer.WriteString("destination", destination.Label);
                writer.WriteString("id", destination.Id);
                writer.WriteString("state", destination.State.ToString());
                writer.WriteNumber("queued", destination.Queued);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteString("packet_log_error", status.PacketLogError);
            writer.WriteString("log_error", logError);
            writer.WriteEndObject();
        }

        // With overwrite set, one move replaces an existing status file without deleting it first.
        File.Move(temporary, path, overwrite: true);
    }

    // The message's raw body when it has one, otherwise the message serialized as its own type.
    private static void WriteNative(Utf8JsonWriter writer, string name, GenisysDecoderMessage? message)
    {
        writer.WritePropertyName(name);
        if (message is null)
        {
            writer.WriteNullValue();
        }
        else if (message.Raw is { } body)
        {
            writer.WriteRawValue(body);
        }
        else
        {
            // Serialising by the runtime type includes the concrete message's own members, named
            // in snake_case like the rest of the document.
            JsonSerializer.Serialize(writer, message, message.GetType(), new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            });
        }
    }
}
