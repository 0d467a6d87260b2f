/*
 * Decodes one recorded raw sample file through an external decoder process and returns its
 * accepted packet frames. The decoder's SHA-256 is checked against the request, then a 45-second
 * deadline is linked to the caller's cancellation token. The decoder's stdout lines are parsed
 * strictly in order: one hello, then frames, then one bye, and nothing after the bye. Stderr is
 * drained in parallel and discarded. The process is killed on every exit path, and a run is
 * accepted only when the exit code, the bye counters and the line-reader counters all show a clean
 * run.
 */
using System.Security.Cryptography;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>
/// Shared decoder start and protocol parser for measurements and replay.
/// It does not know about capture, signal, UI or API transport details.
/// </summary>
public static class AudioTrialReplay {
    /// <summary>
    /// Hashes the whole file as a stream, so large executables or recordings are never loaded into
    /// memory at once, and returns the digest as lowercase hex.
    /// </summary>
    public static string Hash(string file) {
        using FileStream stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    public static async Task<IReadOnlyList<FrameMessage>> DecodeAsync(
        AudioTrialRequest request, string raw, string folder,
        CancellationToken cancellation, DecoderStarter? starter = null) {
        // The executable is hashed again here, so a decoder replaced after the request was written
        // is refused before it is launched.
        if (!string.Equals(Hash(request.DecoderPath), request.DecoderSha256,
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("The comparison decoder has changed.");
        // The file's byte length is used as the sample count: frame end samples and the bye sample
        // total must both agree with it.
        long finalSample = new FileInfo(raw).Length;
        // Each replay gets a new, uniquely named data folder, which lets the hello check below
        // require a "cold" starting state.
        string data = Path.Combine(folder,
            "cold-" + Guid.NewGuid().ToString("N"));
        var arguments = new List<string> {"--input", raw,
            "--sample-rate", "44100", "--fast", "--data", data};
        if (!request.Ares) arguments.Add("--no-ares");
        using IDecoderProcess process = (starter ??
            DecoderProcess.Start)(new DecoderLaunch(request.DecoderPath,
            arguments));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        using CancellationTokenRegistration stop = deadline.Token.Register(process.Kill);
        var result = new List<FrameMessage>();
        HelloMessage? hello = null;
        ByeMessage? bye = null;
        // Each reader is given a 1,048,576 limit; the later health check requires zero oversize
        // lines and zero incomplete bytes from stdout.
        var lines = new LineReader(process.Stdout, 1048576);
        var stderr = new LineReader(process.Stderr, 1048576);
        Task drainError = Task.Run(async () => {
            await foreach (string ignored in stderr.ReadLinesAsync(deadline.Token).ConfigureAwait(false))
                _ = ignored; // bounded and discarded
        }, CancellationToken.None);
        try {
            await foreach (string line in lines.ReadLinesAsync(deadline.Token).ConfigureAwait(false)) {
                DecoderMessage message = DecoderProtocol.Parse(line, out string? bad);
                if (bad != null) throw new InvalidDataException("Decoder output: " + bad);
                // Any message after the bye, even a valid one, invalidates the run.
                if (bye != null) throw new InvalidDataException("Decoder output continued after completion.");
                if (message is HelloMessage h) {
                    // The hello must come once and match 44100 Hz, the cold state and the same
                    // executable hash that was checked before launch.
                    if (hello != null || h.SampleRate != 44100 || h.StateLoaded != "cold" ||
                        !string.Equals(h.ExeSha256, request.DecoderSha256,
                        StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Decoder identity or starting state did not match the comparison.");
                    hello = h;
                } else if (message is FrameMessage f) {
                    // Frames before the hello, more than 10000 frames, or intervals that are
                    // empty, negative or past the end of the file are rejected.
                    if (hello == null || result.Count >= 10000 || f.StartSample < 0 ||
                        f.EndSample <= f.StartSample || f.EndSample > finalSample)
                        throw new InvalidDataException("Unexpected decoder frame population or interval.");
                    // Frames that start inside the settling period are dropped, and the rest are
                    // shifted to the scored period. For example, with 5 settling seconds the
                    // offset is 220500, so a frame at 230000–231000 becomes 9500–10500. A frame
                    // that starts before 220500 is dropped even if it ends later.
                    if (f.StartSample >= (long)request.SettlingSeconds * 44100)
                        result.Add(f with {
                            StartSample = f.StartSample - (long)request.SettlingSeconds * 44100,
                            EndSample = f.EndSample - (long)request.SettlingSeconds * 44100});
                } else if (message is ByeMessage b) {
                    if (bye != null) throw new InvalidDataException("Repeated decoder completion.");
                    bye = b;
                }
            }
            await drainError.ConfigureAwait(false);
            await process.Exited.ConfigureAwait(false);
            // The stream can end because the deadline killed the process, so this turns a timeout
            // into cancellation rather than a health failure.
            deadline.Token.ThrowIfCancellationRequested();
            if (process.Exited.Result != 0 || bye == null || hello == null ||
                bye.Reason != "end of input" || bye.Samples != finalSample ||
                bye.OutputDropped != 0 || bye.Capture.QueueDrops != 0 ||
                lines.IncompleteBytes != 0 || lines.OversizeLines != 0 ||
                bye.Capture.Gaps != 0 || bye.Capture.LostSamples != 0 ||
                bye.Capture.Starved != 0 ||
                bye.LogDropped != 0 || bye.SaveError != null || bye.ArchiveError != null ||
                bye.StageFailures is not { } stages || stages.Equalizer != 0 || stages.Union != 0 || stages.Ldx != 0 || stages.Ares != 0)
                throw new IOException("The offline decoder did not complete a healthy comparison run.");
            return result;
        } finally {
            // The kill runs even after a normal exit so that no decoder outlives the call, and the
            // stderr task is awaited so it never runs unobserved.
            process.Kill();
            try { await drainError.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }
}
