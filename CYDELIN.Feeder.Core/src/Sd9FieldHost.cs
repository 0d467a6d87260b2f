/*
 * Validates a JSON field request, runs a receive-only feeder service against a hash-pinned decoder
 * for a fixed window, and writes a hashed report into a fresh output directory. RunCoreAsync first
 * checks the request: size, depth, duplicate keys through Unique, fixed schema values, the site,
 * absolute paths, the decoder hash and a fresh directory. Any failure there returns 2 with nothing
 * written. It then claims the directory, saves a config, starts FeederService and polls until the
 * window ends, an abort is seen or the decoder fails. After stopping, it reads the decoder's own
 * receipt, rejects any forwarding, hashes every output and writes result.json, returning 0 for
 * complete or aborted runs and 3 for failures.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

/// <summary>Receive-only field collection for one configured SD9 site.</summary>
public static class Sd9FieldHost
{
    /// <summary>
    /// Shared by request parsing and report writing; Disallow makes deserialization throw a
    /// JsonException when the request carries a property the request type does not declare.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    /// <summary>
    /// The 300 seconds here must match the DurationSeconds value that the request check accepts.
    /// </summary>
    public static Task<int> RunAsync(string requestPath, CancellationToken stop) =>
        RunCoreAsync(requestPath, stop, TimeSpan.FromSeconds(300));

    /// <summary>Test-only short observation; never exposed to the field operator.</summary>
    internal static Task<int> RunForTestAsync(string requestPath, CancellationToken stop, TimeSpan duration) =>
        RunCoreAsync(requestPath, stop, duration);

    private static async Task<int> RunCoreAsync(string requestPath, CancellationToken stop, TimeSpan duration)
    {
        Sd9FieldRequest request;
        try
        {
            await using FileStream stream = File.OpenRead(requestPath);
            // The size cap is checked on the stream length before any parsing, so an oversized
            // file never reaches the JSON reader.
            if (stream.Length > 64 * 1024) throw new FormatException("Field request exceeds 64 KiB.");
            using JsonDocument document = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 16 });
            // Duplicate keys are rejected at every depth before binding, so a request cannot carry
            // two values for one setting and have only one of them used.
            Unique(document.RootElement);
            request = document.RootElement.Deserialize<Sd9FieldRequest>(Json)
                ?? throw new FormatException("Missing field request.");
            // Only one combination is accepted: schema 1, 300 seconds, no sending, no auto-start
            // and a site present.
            if (request.SchemaVersion != 1 || request.DurationSeconds != 300 || request.Sending
                || request.AutoStart || request.Site is null)
                throw new FormatException("A field test requires one site, 300 seconds, Sending=false and AutoStart=false.");
            var errors = Sd9Settings.Validate([request.Site]);
            if (errors.Count > 0) throw new FormatException(string.Join(" ", errors));
            if (!Path.IsPathFullyQualified(request.DecoderPath) || !Path.IsPathFullyQualified(request.OutputDirectory)
                || !Path.IsPathFullyQualified(request.AbortFile))
                throw new FormatException("Field paths must be absolute.");
            // A pin that is not 64 characters long fails at once; otherwise it is compared
            // case-insensitively with the hash of the file at DecoderPath.
            if (request.DecoderSha256.Length != 64
                || !request.DecoderSha256.Equals(GatedDecoder.FileSha256(request.DecoderPath), StringComparison.OrdinalIgnoreCase))
                throw new FormatException("Field decoder does not match its qualified binary pin.");
            // Both a directory and a plain file at this path count as not fresh.
            if (Directory.Exists(request.OutputDirectory) || File.Exists(request.OutputDirectory))
                throw new FormatException("Field output directory must be fresh.");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            await Console.Error.WriteLineAsync(ex.Message);
            // Exit code 2 means the request was refused before any output directory was created.
            return 2;
        }
        // Failures from here on are not caught by the request handler and propagate to the caller
        // instead of returning 2.
        Directory.CreateDirectory(request.OutputDirectory);
        // Claim the fresh directory before startup. A second receiver must never create,
        // write or supersede independent field output once its fresh-directory check has passed.
        await using FileStream ownership = new(
            Path.Combine(request.OutputDirectory, "field-owner"),
            FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // The config forces Sending and AutoStart off and holds a clone of the site, so it does
        // not share the request's instance.
        CydelinFeederConfig config = new()
        {
            Source = SourceKind.Sd9Genisys,
            Sd9Sites = [request.Site.Clone()],
            Sending = false,
            AutoStart = false
        };
        // Saved inside the output directory, so the config is later listed and hashed with the
        // other outputs.
        config.Save(Path.Combine(request.OutputDirectory, "atcsfeeder.json"));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        bool aborted = false;
        string? error = null;
        int code = 0;
        ulong accepted = 0;
        var logs = new List<string>();
        await using var service = new FeederService(config, new FeederServiceOptions
        {
            Folder = request.OutputDirectory,
            DecoderPath = request.DecoderPath,
            NativeDecoderSha256 = request.DecoderSha256
        });
        // Adds are made under a lock on the list itself; the list is only read after the service
        // has stopped.
        service.Log += line => { lock (logs) logs.Add(line); };
        void WriteStatus(bool running) => StatusFile.Write(
            Path.Combine(request.OutputDirectory, "status.json"), service.Snapshot(), running, DateTimeOffset.UtcNow, null);
        try
        {
            await service.StartAsync(stop).ConfigureAwait(false);
            WriteStatus(true);
            var lastStatus = watch.Elapsed;
            // Polls every 50 ms; status.json is rewritten at most about once per second by
            // comparing elapsed time with the last write.
            while (watch.Elapsed < duration)
            {
                // Either the token or the mere existence of the abort file ends the window early
                // as an abort, not a failure.
                if (stop.IsCancellationRequested || File.Exists(request.AbortFile)) { aborted = true; break; }
                if (service.Snapshot().Decoder?.State == DecoderState.Failed)
                {
                    code = 3;
                    break;
                }
                if (watch.Elapsed - lastStatus >= TimeSpan.FromSeconds(1)) { WriteStatus(true); lastStatus = watch.Elapsed; }
                // When stop is cancelled, this delay throws OperationCanceledException, which the
                // handler below records as an abort.
                await Task.Delay(50, stop).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { aborted = true; }
        catch (Exception ex) { code = 3; error = ex.Message; }
        finally
        {
            // Stopping and the final not-running status always run; a stop failure overwrites any
            // earlier error, while a status failure keeps the first one.
            try { await service.StopAsync().ConfigureAwait(false); } catch (Exception ex) { code = 3; error = ex.Message; }
            try { WriteStatus(false); } catch (Exception ex) { code = 3; error ??= ex.Message; }
        }
        var final = service.Snapshot();
        // Checked again after stopping, so a decoder that failed during shutdown still makes the
        // run SOURCE_FAILED.
        if (final.Decoder is { State: DecoderState.Failed })
        {
            code = 3;
            error ??= final.Decoder.NativeFault ?? "Native receiver failed.";
        }
        // Any sent count or destination fails the run and replaces any earlier error message,
        // because this host must only receive.
        if (final.Sent != 0 || final.Destinations.Count != 0)
        {
            code = 3;
            error = "Receive-only field host created forwarding activity.";
        }
        JsonElement? native = null;
        var nativeHello = final.Decoder?.NativeHello;
        if (nativeHello is not null)
        {
            // The decoder's own receipt is expected at decoder-data/<run>/result.json inside the
            // output directory.
            string receipt = Path.Combine(request.OutputDirectory, "decoder-data", nativeHello.Run.ToString(), "result.json");
            try
            {
                using var reported = JsonDocument.Parse(File.ReadAllBytes(receipt));
                native = reported.RootElement.Clone();
                // A missing counters, sites, site id or accepted_peer property throws and is
                // caught below as an unavailable receipt.
                accepted = reported.RootElement.GetProperty("counters").GetProperty("sites")
                    .GetProperty(request.Site.SiteId).GetProperty("accepted_peer").GetUInt64();
                if (!reported.RootElement.GetProperty("output_complete").GetBoolean())
                {
                    code = 3;
                    error ??= "Native output was incomplete.";
                }
            }
            catch (Exception ex) { code = 3; error ??= "Native final receipt unavailable: " + ex.Message; }
        }
        // host.log is written before the listing, so it is included in the hashed file list.
        await File.WriteAllLinesAsync(Path.Combine(request.OutputDirectory, "host.log"), logs);
        // Lists every file except the ownership marker; the report itself does not exist yet and
        // so is never listed.
        var outputs = Directory.EnumerateFiles(request.OutputDirectory, "*", SearchOption.AllDirectories)
            .Where(p => Path.GetFileName(p) != "field-owner")
            .Select(p => new
            {
                name = Path.GetRelativePath(request.OutputDirectory, p),
                bytes = new FileInfo(p).Length,
                sha256 = GatedDecoder.FileSha256(p)
            }).ToArray();
        // A non-zero code outranks an abort: a run aborted by the abort file whose decoder then
        // failed reports SOURCE_FAILED. The qualification flags are always false here.
        var result = new
        {
            schemaVersion = 1,
            status = code != 0 ? "SOURCE_FAILED" : aborted ? "ABORTED" : "COLLECTION_COMPLETE",
            collectionOnly = true,
            sending = false,
            autoStart = false,
            fieldParityQualified = false,
            liveInputQualified = false,
            physicalIdentityQualified = false,
            transportComplete = false,
            requestedSeconds = 300,
            elapsedSeconds = watch.Elapsed.TotalSeconds,
            site = request.Site,
            decoderSha256 = request.DecoderSha256,
            acceptedDatagrams = accepted,
            nativeFrames = final.Out,
            sent = final.Sent,
            error,
            sourceReceipt = native,
            files = outputs,
            limitations = new[]
            {
                "Collection is not qualification; assess physical tuples, clock precision and packet loss offline.",
                "No-input and ACK-only reception do not qualify data delivery. Restore the selected PM instance after this trial.",
                "A new producer run needs a fresh downstream comparison Worker session; no reset packet or unknown state is synthesized."
            }
        };
        using FileStream result_file = new(Path.Combine(request.OutputDirectory, "result.json"), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // The report file was opened with CreateNew, so an existing report is never overwritten;
        // Flush(true) pushes it to disk before the code is returned.
        result_file.Write(JsonSerializer.SerializeToUtf8Bytes(result, Json));
        result_file.Flush(true);
        return code;
    }

    /// <summary>
    /// Recurses through objects and arrays, whose depth is bounded by the parser's MaxDepth of 16;
    /// names compare ordinally, so keys differing only in case are not treated as duplicates.
    /// </summary>
    private static void Unique(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new FormatException("Duplicate field request key.");
                Unique(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var value in element.EnumerateArray()) Unique(value);
    }
}
