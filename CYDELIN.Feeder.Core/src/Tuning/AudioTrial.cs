/*
 * Runs a level trial in three cooperating parts. Plan builds an alternating list of arms. RunAsync
 * walks that list, saving a journal through the session before and after each device change.
 * Watch, running as a separate guard, follows the same journal and calls Restore once the worker
 * ends or passes its deadline. Restore uses the journal's Original, Expected and PendingDb values
 * to decide whether the current reading came from the trial before it writes the original scalar
 * back. AudioTrialFiles replaces the journal file atomically, so the worker, the guard and the
 * progress poller always read a whole JSON document.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace CYDELIN.Feeder.Core.Tuning;
/// <summary>
/// The Qualification and Recommendation values are the same whatever the runs contain.
/// </summary>
public sealed record AudioTrialResult(string Outcome, bool Restored, string? Error, IReadOnlyList<AudioTrialRun> Runs)
{
    public string Qualification => "unqualified";
    public string Recommendation => "Keep the original setting. Audio activity is not a packet-loss measure; reception scoring is not qualified.";
}
public static class AudioTrial
{
    /// <summary>
    /// Allowed difference between a requested and a read-back dB level; Same and the arm readback
    /// check both use it.
    /// </summary>
    const double DbTolerance = 0.02;
    public static IReadOnlyList<AudioTrialArm> Plan(AudioEndpointSetting original)
    {
        Validate(original);
        // Snaps a target onto the device grid counted from MinimumDb in IncrementDb steps, then
        // clamps it to the range. For example, with Min -10, Increment 1.5 and Db 0, a target of
        // -3 gives (7/1.5)=4.67, which rounds to 5, so the level is -10+7.5=-2.5.
        double Step(double desired) => Math.Clamp(original.MinimumDb + Math.Round((desired - original.MinimumDb) / original.IncrementDb) * original.IncrementDb, original.MinimumDb, original.MaximumDb);
        var lower = Step(original.Db - 3);
        var higher = Step(original.Db + 3);
        var plan = new List<AudioTrialArm> { new("reference", null) };
        // Every arm is followed by a reference arm, so the plan has at most 13 entries: reference,
        // lower, reference, higher, reference, and so on.
        foreach (var level in new[] { lower, higher, higher, lower, lower, higher })
        {
            // Skips a neighbour that lies within 0.5 dB of the original, as happens when clamping
            // at a range edge pulls it back onto the original level.
            if (Math.Abs(level - original.Db) >= 0.5)
            {
                plan.Add(new(level < original.Db ? "lower" : "higher", level));
                plan.Add(new("reference", null));
            }
        }
        // A count of 1 means only the opening reference is left, because both neighbours were
        // skipped.
        if (plan.Count == 1) throw new InvalidOperationException("No usable neighboring recording levels.");
        return plan;
    }
    static void Validate(AudioEndpointSetting s)
    {
        if (string.IsNullOrWhiteSpace(s.EndpointId) || string.IsNullOrWhiteSpace(s.DeviceName) ||
            !double.IsFinite(s.Db) || !double.IsFinite(s.Scalar) ||
            s.Scalar is < 0 or > 1 || !double.IsFinite(s.MinimumDb) || !double.IsFinite(s.MaximumDb) ||
            !double.IsFinite(s.IncrementDb) || s.IncrementDb <= 0 ||
            s.MinimumDb >= s.MaximumDb || s.Db < s.MinimumDb || s.Db > s.MaximumDb || s.Channels != 1 || s.Muted)
            throw new InvalidOperationException("An active, unmuted mono recording endpoint with a valid level range is required.");
    }
    /// <summary>
    /// Compares the full setting, with Db checked to DbTolerance and Scalar to 1e-5. HardwareVolume
    /// is not compared here, although SameEndpoint compares it.
    /// </summary>
    public static bool Same(AudioEndpointSetting a, AudioEndpointSetting b) =>
        a.EndpointId == b.EndpointId && a.DeviceName == b.DeviceName && a.Channels == b.Channels &&
        a.Muted == b.Muted && Math.Abs(a.Db - b.Db) <= DbTolerance && Math.Abs(a.Scalar - b.Scalar) <= .00001 &&
        a.MinimumDb == b.MinimumDb && a.MaximumDb == b.MaximumDb && a.IncrementDb == b.IncrementDb;
    public static async Task<AudioTrialResult> RunAsync(
        AudioTrialRequest request, IAudioTrialDevice device, IAudioTrialSession session,
        CancellationToken cancellation = default)
    {
        AudioTrialJournal? journal = null;
        var runs = new List<AudioTrialRun>();
        // This value stays the outcome even when every run completes; only cancellation, an
        // exception or a failed restore replaces it.
        var outcome = "insufficient_evidence";
        string? error = null;
        var restored = false;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            var original = device.Read();
            Validate(original);
            // The request must name the live endpoint, score 30–60 s, settle 2–10 s and carry a
            // 64-character hex decoder hash.
            if (request.EndpointId != original.EndpointId || request.DeviceName != original.DeviceName
                || request.ScoredSeconds is < 30 or > 60 || request.SettlingSeconds is < 2 or > 10
                || request.DecoderSha256.Length != 64 || !request.DecoderSha256.All(Uri.IsHexDigit))
                throw new InvalidOperationException("The comparison request does not match the input or its fixed measurement budget.");
            var plan = Plan(original);
            using var currentProcess = Process.GetCurrentProcess();
            // Expected starts equal to Original. The deadline is the arm count times
            // (scored+settling), plus 120 s: for example, 13×(60+10)+120=1030 s, which stays under
            // the guard's 20-minute limit. The process id together with its start ticks lets the
            // guard tell this worker apart from a later process that reuses the id.
            journal = new(original, original, null, false, "prepared", currentProcess.Id,
                currentProcess.StartTime.ToUniversalTime().Ticks, DateTimeOffset.UtcNow.AddSeconds(plan.Count * (request.ScoredSeconds + request.SettlingSeconds) + 120), null);
            // The journal is saved before the guard is armed, because Watch reads it at startup
            // and, in the prepared phase, requires the device to equal Original.
            session.Save(journal);
            await session.ArmGuardAsync(cancellation).ConfigureAwait(false);
            for (var i = 0; i < plan.Count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                // Before each arm, the device must still hold what the previous arm left, as
                // recorded in Expected.
                if (!Same(device.Read(), journal.Expected)) throw new InvalidOperationException("Recording settings changed outside the comparison.");
                var arm = plan[i];
                // Records the intended change before touching the device. If the worker dies
                // mid-change, Restore can still recognise the pending level through PendingDb.
                journal = journal with { PendingDb = arm.Db, PendingRestore = arm.Db is null, Phase = "changing" };
                session.Save(journal);
                if (arm.Db is { } decibels) device.SetDb(decibels);
                else if (!Same(device.Read(), original)) device.RestoreScalar(original.Scalar);
                var observed = device.Read();
                // A changed arm needs only its dB readback within tolerance; a reference arm must
                // match Original completely.
                if (arm.Db is { } expected ? Math.Abs(observed.Db - expected) > DbTolerance : !Same(observed, original))
                    throw new InvalidOperationException("Recording level readback did not match the requested setting.");
                Validate(observed);
                if (!SameEndpoint(observed, original)) throw new InvalidOperationException("The recording endpoint changed outside the comparison.");
                // Expected becomes the actual readback, not the requested value, and the pending
                // fields are cleared.
                journal = journal with { Expected = observed, PendingDb = null, PendingRestore = false, Phase = $"measuring_{i + 1}_of_{plan.Count}" };
                session.Save(journal);
                var measurement = await session.MeasureAsync(i, request, cancellation).ConfigureAwait(false);
                if (!Same(device.Read(), observed)) throw new InvalidOperationException("Recording settings changed outside the comparison.");
                // The capture must be gapless and exactly ScoredSeconds×44100 samples long; for
                // example, 30 s requires 1,323,000 samples.
                if (measurement.Gaps != 0 || measurement.Samples != request.ScoredSeconds * 44100L)
                    throw new InvalidOperationException("Audio capture was incomplete; the comparison cannot be scored.");
                runs.Add(new(i, arm.Name, observed.Db, measurement));
            }
        }
        catch (OperationCanceledException) { outcome = "stopped"; }
        catch (Exception exception) { outcome = "failed"; error = exception.Message; }
        finally
        {
            // A null journal means the failure happened before any device change, so no restore is
            // attempted.
            if (journal is not null)
            {
                try
                {
                    restored = Restore(device, journal);
                    if (!restored) error = (error is null ? "" : error + " ") + "An outside adjustment prevents automatic restoration; inspect the recording setting.";
                    journal = journal with { Phase = restored ? "restored" : "recovery_required", Error = error };
                    session.Save(journal);
                }
                catch (Exception exception) { error = (error is null ? "" : error + " ") + "Could not restore/record recovery: " + exception.Message; }
            }
        }
        // A failed restore overrides every other outcome, including when Restore threw.
        if (!restored && journal is not null) outcome = "recovery_required";
        return new(outcome, restored, error, [.. runs]);
    }
    /// <summary>
    /// Returns false without writing when the endpoint identity changed, or when the current
    /// reading is neither Expected nor the pending level. Returns true without writing when the
    /// device is already at Original. Throws when the write's readback does not match.
    /// </summary>
    public static bool Restore(IAudioTrialDevice device, AudioTrialJournal journal)
    {
        Validate(journal.Original);
        var current = device.Read();
        if (!SameEndpoint(current, journal.Original)) return false;
        if (Same(current, journal.Original)) return true;
        // Covers a worker that died after SetDb but before Expected was updated: the device shows
        // PendingDb rather than Expected.
        var showsPendingDb = journal.PendingDb is { } decibels && current.EndpointId == journal.Original.EndpointId
            && current.DeviceName == journal.Original.DeviceName && current.Muted == journal.Original.Muted
            && current.Channels == journal.Original.Channels && Math.Abs(current.Db - decibels) <= DbTolerance;
        if (!Same(current, journal.Expected) && !showsPendingDb) return false;
        device.RestoreScalar(journal.Original.Scalar);
        if (!Same(device.Read(), journal.Original)) throw new IOException("Original recording level readback did not match after restore.");
        return true;
    }
    /// <summary>
    /// Checks identity, range and HardwareVolume while ignoring Db and Scalar, so an arm's level
    /// change does not count as an endpoint change.
    /// </summary>
    static bool SameEndpoint(AudioEndpointSetting a, AudioEndpointSetting b) =>
        a.EndpointId == b.EndpointId && a.DeviceName == b.DeviceName && a.Channels == b.Channels &&
        a.Muted == b.Muted && a.MinimumDb == b.MinimumDb && a.MaximumDb == b.MaximumDb &&
        a.IncrementDb == b.IncrementDb && a.HardwareVolume == b.HardwareVolume;
}
public static class AudioTrialFiles
{
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public static void Save<T>(string path, T value)
    {
        // The temporary file sits beside the target under a unique name; CreateNew fails rather
        // than overwrite an existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, Json);
                // Flushes to disk before the rename, so readers never see a partly written
                // journal.
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public static T Read<T>(string path)
    {
        // Sharing ReadWrite and Delete lets a writer replace the file while it is being read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length > 65536) throw new InvalidDataException("Trial control file is too large.");
        // A JSON null literal is treated as an error rather than returned.
        return JsonSerializer.Deserialize<T>(stream, Json) ?? throw new InvalidDataException("Empty trial control file.");
    }
}
public static class AudioTrialGuard
{
    public static bool IsWorkerAlive(AudioTrialJournal journal)
    {
        // The process id alone could belong to a reused id, so the start time must also match; a
        // missing or exited process reads as not alive.
        try { using var worker = Process.GetProcessById(journal.WorkerPid); return !worker.HasExited && worker.StartTime.ToUniversalTime().Ticks == journal.WorkerStartTicks; }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
    /// <summary>
    /// Returns 0 when the level was restored, or was already marked restored, and 3 otherwise;
    /// exceptions are written to guard-error.json.
    /// </summary>
    public static int Watch(string folder, Func<IAudioTrialDevice> open)
    {
        var journalPath = Path.Combine(folder, "journal.json");
        IAudioTrialDevice? device = null;
        Mutex? device_guard = null;
        var device_guard_owned = false;
        try
        {
            var journal = AudioTrialFiles.Read<AudioTrialJournal>(journalPath);
            // Caps the deadline at 20 minutes from now, which is the limit the worker's own
            // deadline formula stays within.
            if (journal.WorkerPid <= 0 || journal.WorkerStartTicks <= 0 || journal.DeadlineUtc > DateTimeOffset.UtcNow.AddMinutes(20))
                throw new InvalidDataException("Invalid worker identity or recovery deadline.");
            if (IsWorkerAlive(journal))
            {
                using var worker = Process.GetProcessById(journal.WorkerPid);
                if (!string.Equals(worker.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Recovery is restricted to a worker from this executable.");
            }
            // The mutex name comes from the hex SHA-256 of the endpoint id, so any two guards or
            // trials for one input contend on the same name.
            var input_guard_name = "Global\\CYDELIN.Feeder.AudioTune." +
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(journal.Original.EndpointId)));
            device_guard = new(false, input_guard_name);
            // A zero timeout makes this a non-blocking try; an abandoned mutex still gives
            // ownership.
            try { device_guard_owned = device_guard.WaitOne(0); }
            catch (AbandonedMutexException) { device_guard_owned = true; }
            if (!device_guard_owned) throw new IOException("Another comparison or recovery owns this recording input.");
            device = open();
            // In the prepared phase nothing has been changed yet, so any difference from Original
            // is an outside change.
            if (journal.Phase == "prepared" && !AudioTrial.Same(device.Read(), journal.Original))
                throw new IOException("The recording input changed before the recovery guard was ready.");
            // Written only after the mutex, identity and device checks have all passed.
            AudioTrialFiles.Save(Path.Combine(folder, "guard-ready.json"), new { Pid = Environment.ProcessId });
            var current = journal;
            var watch = Stopwatch.StartNew();
            // Computed once; the loop compares the elapsed time against this fixed budget.
            var delay = journal.DeadlineUtc - DateTimeOffset.UtcNow;
            while (IsWorkerAlive(journal))
            {
                try
                {
                    var updated = AudioTrialFiles.Read<AudioTrialJournal>(journalPath);
                    if (updated.WorkerPid != journal.WorkerPid || updated.WorkerStartTicks != journal.WorkerStartTicks || updated.Original != journal.Original)
                        throw new InvalidDataException("Trial identity changed.");
                    current = updated;
                }
                catch (IOException) { }
                if (current.Phase == "restored") return 0;
                if (watch.Elapsed >= delay)
                {
                    using var worker = Process.GetProcessById(journal.WorkerPid);
                    // Kills the worker only if the id still belongs to the same start time, then
                    // allows 5 s for it to exit.
                    if (worker.StartTime.ToUniversalTime().Ticks == journal.WorkerStartTicks)
                    {
                        worker.Kill();
                        if (!worker.WaitForExit(5000)) throw new IOException("Worker did not exit; restoration requires attention.");
                    }
                    break;
                }
                Thread.Sleep(100);
            }
            // Re-read after exit so the worker's final phase is used.
            current = AudioTrialFiles.Read<AudioTrialJournal>(journalPath);
            if (current.Original != journal.Original || current.WorkerPid != journal.WorkerPid || current.WorkerStartTicks != journal.WorkerStartTicks)
                throw new InvalidDataException("Trial identity changed.");
            if (current.Phase == "restored") return 0;
            var restored = AudioTrial.Restore(device, current);
            AudioTrialFiles.Save(journalPath, current with
            {
                Phase = restored ? "restored" : "recovery_required",
                Error = restored ? "Worker ended; the recovery guard restored the original recording level."
                    : "An outside adjustment prevents automatic restoration. Inspect the recording level."
            });
            return restored ? 0 : 3;
        }
        catch (Exception exception)
        {
            AudioTrialFiles.Save(Path.Combine(folder, "guard-error.json"), new { Error = exception.Message });
            return 3;
        }
        finally
        {
            (device as IDisposable)?.Dispose();
            // Released only when owned, and on the same thread that acquired it, since Watch never
            // awaits.
            if (device_guard_owned) device_guard!.ReleaseMutex();
            device_guard?.Dispose();
        }
    }
}
public static class AudioTrialObservation
{
    /// Keeps progress independent from completion, including its final journal update.
    public static async Task WaitAsync(
        Task workerExited, Func<AudioTrialJournal> read, Action<AudioTrialJournal> report,
        Action<string> readError, TimeSpan? interval = null)
    {
        while (!workerExited.IsCompleted)
        {
            // Wakes on either exit or the interval (250 ms by default). After exit, the read below
            // still runs once, which delivers the final journal.
            await Task.WhenAny(workerExited, Task.Delay(interval ?? TimeSpan.FromMilliseconds(250)));
            // A null journal is skipped; read errors are reported and polling continues.
            try { if (read() is { } journal) report(journal); }
            catch (Exception exception) { readError(exception.Message); }
        }
        // Propagates the worker task's exception or cancellation.
        await workerExited;
    }
}
public static class AudioCaptureIdentity
{
    /// Starts only after the same endpoint and display name have been opened.
    public static void StartVerified(string endpointId, string name, Func<WaveInput> opened, Action start)
    {
        var input = opened();
        // Throws before start runs when the opened input differs in either endpoint id or name.
        if (input.EndpointId != endpointId || input.Name != name) throw new IOException("The opened audio input does not match the selected recording endpoint.");
        start();
    }
}
