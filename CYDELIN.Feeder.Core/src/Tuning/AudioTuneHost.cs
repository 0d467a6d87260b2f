/*
 * Hosts the trial in separate processes: a worker that runs the comparison and a guard that
 * watches for recovery, both started from the same executable. The worker locks its folder,
 * refuses a folder that already has a journal, and runs the trial through a Session. Session owns
 * the guard process and the last journal. Before and after recording, and again after decoding, it
 * checks that the guard is alive and that the device still matches the journal's expected
 * settings. Result, summary and report files are written only after the trial returns.
 */
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Channels;

namespace CYDELIN.Feeder.Core.Tuning;

[SupportedOSPlatform("windows")]
public static class AudioTuneHost {
    // Test and CI wrapper for the one replay, attribution, report and statistic calculation.
    public static async Task AnalyzeFile(string wave, string output, string? decoder) {
        // The raw decoder input is written beside the output only when a decoder is given.
        // Analysis runs with zero settling seconds.
        string? offline = decoder == null ? null : output + ".u8";
        AudioTrialMeasurement result = AudioWave.Analyze(wave, 0, offline);
        if (decoder != null) {
            var request = new AudioTrialRequest("offline", "offline", Path.GetFullPath(decoder),
                AudioTrialReplay.Hash(decoder), true, 30, 0);
            IReadOnlyList<FrameMessage> frames = await AudioTrialReplay.DecodeAsync(
                request, offline!, Path.GetDirectoryName(Path.GetFullPath(output))!,
                CancellationToken.None).ConfigureAwait(false);
            result = result with { Frames = frames, DecoderSha256 = request.DecoderSha256 };
        }
        AudioTrialFiles.Save(output, result);
    }

    public static Process StartSelf(params string[] args) {
        string host = Environment.ProcessPath ?? throw new IOException("Cannot find the Tune worker executable.");
        var start = new ProcessStartInfo(host) {UseShellExecute = false,
            CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden};
        // When running under the dotnet host, the entry assembly path must come first, or the host
        // would treat the first trial argument as the application.
        if (Path.GetFileNameWithoutExtension(host).Equals("dotnet",
                StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(Assembly.GetEntryAssembly()!.Location);
        foreach (string argument in args) start.ArgumentList.Add(argument);
        return Process.Start(start) ?? throw new IOException("The Tune worker did not start.");
    }

    public static int Worker(string requestFile) {
        string folder = Path.GetDirectoryName(Path.GetFullPath(requestFile))!;
        // Opening worker.lock with FileShare.None keeps a second worker from using the same folder
        // while this one runs.
        using var owner = new FileStream(Path.Combine(folder, "worker.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try {
            if (File.Exists(Path.Combine(folder, "journal.json")))
                throw new IOException("This trial folder has already been used; recover it before starting a new comparison.");
            AudioTrialRequest request = AudioTrialFiles.Read<AudioTrialRequest>(requestFile);
            using var device = new WindowsAudioEndpoint(request.EndpointId, request.DeviceName);
            using var stop = new CancellationTokenSource();
            // An external stop request is a file named "stop" in the folder, polled every 100 ms,
            // which cancels the trial.
            using var poll = new Timer(_ => { if (File.Exists(Path.Combine(folder, "stop"))) stop.Cancel(); }, null, 0, 100);
            using var session = new Session(folder, device);
            AudioTrialResult result = AudioTrial.RunAsync(request, device, session, stop.Token).GetAwaiter().GetResult();
            AudioTrialFiles.Save(Path.Combine(folder, "result.json"), result);
            AudioTrialFiles.Save(Path.Combine(folder, "summary.json"), new {
                result.Outcome, result.Restored, result.Error, Runs = result.Runs.Count,
                Frames = result.Runs.Sum(r => r.Measurement.Frames?.Count ?? 0),
                Activities = result.Runs.Sum(r => r.Measurement.Activity?.Events.Count ?? 0),
                result.Recommendation });
            File.WriteAllText(Path.Combine(folder, "report.md"), AudioTrialReport.Render(request, result));
            // Exit code 0 only when the original setting was restored; a finished but unrestored
            // trial and any exception both return 3. The exception's message is written to
            // worker-error.json.
            return result.Restored ? 0 : 3;
        } catch (Exception error) {
            AudioTrialFiles.Save(Path.Combine(folder, "worker-error.json"), new { Error = error.Message });
            return 3;
        }
    }

    /// <summary>
    /// Rebuilds the endpoint from the journal's original entry, not from the request, so the guard
    /// restores the setting recorded before any change.
    /// </summary>
    public static int Guard(string folder) {
        var journal = AudioTrialFiles.Read<AudioTrialJournal>(Path.Combine(folder, "journal.json"));
        return AudioTrialGuard.Watch(folder,
            () => new WindowsAudioEndpoint(journal.Original.EndpointId, journal.Original.DeviceName));
    }

    sealed class Session : IAudioTrialSession {
        readonly string folder;
        readonly IAudioTrialDevice device;
        Process? _guard;
        AudioTrialJournal? _journal;

        public Session(string folder, IAudioTrialDevice device) {
            this.folder = folder; this.device = device;
        }

        public void Save(AudioTrialJournal journal) {
            // A journal in the "changing" phase is refused unless the guard process is running, so
            // the device is never changed without something ready to restore it.
            if (journal.Phase == "changing" && (_guard == null || _guard.HasExited))
                throw new IOException("No live recovery guard; the recording setting was not changed.");
            AudioTrialFiles.Save(Path.Combine(folder, "journal.json"), journal);
            _journal = journal;
        }

        /// <summary>
        /// Requires that no guard-ready.json file exists yet, so a file left by an earlier guard
        /// cannot be taken as a ready signal. It then starts the guard and polls every 50 ms for up
        /// to 10 seconds until the guard writes the file.
        /// </summary>
        public async Task ArmGuardAsync(CancellationToken cancellation) {
            if (File.Exists(Path.Combine(folder, "guard-ready.json")))
                throw new IOException("Trial folder contains stale guard state.");
            _guard = StartSelf("--audio-tune-guard", folder);
            var wait = Stopwatch.StartNew();
            while (!File.Exists(Path.Combine(folder, "guard-ready.json"))) {
                if (_guard.HasExited || wait.Elapsed > TimeSpan.FromSeconds(10))
                    throw new IOException("The recording-level recovery guard could not start.");
                await Task.Delay(50, cancellation).ConfigureAwait(false);
            }
            if (_guard.HasExited) throw new IOException("The recovery guard ended before the comparison.");
        }

        void Verify() {
            if (_guard == null || _guard.HasExited) throw new IOException("The recording-level recovery guard stopped.");
            // Compares the live device reading with the last saved journal's expected settings, so
            // a change made by anything else during a run aborts the run.
            if (_journal == null || !AudioTrial.Same(device.Read(), _journal.Expected))
                throw new IOException("Recording settings changed outside the comparison.");
        }

        public async Task<AudioTrialMeasurement> MeasureAsync(int run, AudioTrialRequest request,
            CancellationToken cancellation) {
            Verify();
            string stem = Path.Combine(folder, $"run-{run + 1:D2}");
            // Records settling plus scored seconds and passes Verify as a callback to the
            // recorder. The returned value is the count of starved buffers.
            long gaps = await WindowsAudioCapture.RecordAsync(request.EndpointId, request.DeviceName,
                stem + ".wav", request.ScoredSeconds + request.SettlingSeconds, Verify, cancellation)
                .ConfigureAwait(false);
            Verify();
            // Analysis skips the settling seconds and writes the raw .u8 file that the decoder
            // replay then reads.
            AudioTrialMeasurement measured = AudioWave.Analyze(stem + ".wav", request.SettlingSeconds, stem + ".u8") with { Gaps = gaps };
            if (gaps != 0) throw new IOException("Audio buffers were starved; this comparison is invalid.");
            IReadOnlyList<FrameMessage> frames = await AudioTrialReplay.DecodeAsync(
                request, stem + ".u8", folder, cancellation).ConfigureAwait(false);
            Verify();
            measured = measured with { Frames = frames, DecoderSha256 = request.DecoderSha256 };
            AudioTrialFiles.Save(stem + ".json", measured);
            return measured;
        }

        public void Dispose() => _guard?.Dispose();
    }
}
