/*
 * Tests of the sound-card level comparison as far as it runs off Windows: the --audio-analyze
 * analysis of a wave file a test makes, the trial's plan and journal against an in-memory
 * recording endpoint, the recovery guard taking over a journal after the worker stopped, and the
 * replay of the analysis's raw output through the stand-in decoder (stubs/cydelin-decoder, beside
 * the program as GatedDecoder.DefaultPath), which hears what input/<raw file name>.txt lists.
 */
using System.Text.Json;
using CYDELIN.Feeder.Core;
using CYDELIN.Feeder.Core.Tuning;
using Xunit;

namespace CYDELIN.Feeder.Tests;

public sealed class AudioTests : IDisposable
{
    // Two well-formed CYDELIN frames (header and body CRCs hold).
    const string Good1 = "01180253E410203040502966";
    const string Good2 = "0718028A321122334455B28B";

    readonly string _folder = Directory.CreateTempSubdirectory("audio-tests-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    string Wave(string name, params (int Count, short Sample)[] runs)
    {
        var path = Path.Combine(_folder, name);
        using var writer = new PcmWaveWriter(path);
        foreach (var (count, sample) in runs) writer.Write(Enumerable.Repeat(sample, count).ToArray());
        return path;
    }

    [Fact]
    public async Task AnalyzeFile_GivesLevelsAndCounts_AndReplaysThroughDecoder()
    {
        // One second at a quarter of full scale with ten samples at the positive rail.
        var wave = Wave("level.wav", (44_090, 8_192), (10, short.MaxValue));
        var output = Path.Combine(_folder, "level.json");
        await AudioTuneHost.AnalyzeFile(wave, output, GatedDecoder.DefaultPath);
        var result = JsonDocument.Parse(File.ReadAllText(output)).RootElement;
        Assert.Equal(44_100, result.GetProperty("Samples").GetInt64());
        Assert.Equal(-12.03, result.GetProperty("RmsDbfs").GetDouble(), 2);
        Assert.Equal(0, result.GetProperty("PeakDbfs").GetDouble(), 3);
        Assert.Equal(10, result.GetProperty("RailSamples").GetInt64());
        Assert.Equal(10, result.GetProperty("ConversionClippedSamples").GetInt64());
        Assert.Equal(AudioTrialReplay.Hash(wave), result.GetProperty("WaveSha256").GetString());
        Assert.Equal(AudioTrialReplay.Hash(GatedDecoder.DefaultPath), result.GetProperty("DecoderSha256").GetString());
        Assert.Equal(0, result.GetProperty("Frames").GetArrayLength());
        // The decoder input doubles each sample with saturation and keeps the unsigned high byte.
        var raw = File.ReadAllBytes(output + ".u8");
        Assert.Equal(44_100, raw.Length);
        Assert.Equal([(byte)192, (byte)255], new[] { raw[0], raw[^1] });
    }

    [Fact]
    public void Analyze_SkipsSettling_SilenceHasNoLevel_ShortWaveRefused()
    {
        // A clipped second at the negative rail, then a silent one.
        var wave = Wave("clip-then-silence.wav", (44_100, short.MinValue), (44_100, 0));
        var whole = AudioWave.Analyze(wave);
        Assert.Equal((88_200L, 44_100L, 44_100L, 0.0), (whole.Samples, whole.RailSamples, whole.ConversionClippedSamples, whole.PeakDbfs));
        var settled = AudioWave.Analyze(wave, 1);
        Assert.Equal((44_100L, 0L, 0L, 1), (settled.Samples, settled.RailSamples, settled.ConversionClippedSamples, settled.SettlingSeconds));
        Assert.Null(settled.RmsDbfs);
        Assert.Null(settled.PeakDbfs);
        Assert.Empty(settled.Activity!.Events);
        Assert.Throws<InvalidDataException>(() => AudioWave.Analyze(wave, 3));
    }

    [Fact]
    public async Task Trial_RunsEveryPlannedArm_JournalsEachChange_ThenRestores()
    {
        var device = new Endpoint(Setting(0));
        var session = new Session();
        var result = await AudioTrial.RunAsync(Request(), device, session, TestContext.Current.CancellationToken);
        Assert.Equal(("insufficient_evidence", true, null), (result.Outcome, result.Restored, result.Error));
        string[] arms = ["reference", "lower", "reference", "higher", "reference", "higher", "reference", "lower", "reference", "lower", "reference", "higher", "reference"];
        Assert.Equal(arms, result.Runs.Select(r => r.Arm));
        Assert.Equal([0, -3, 0, 3], result.Runs.Take(4).Select(r => r.ActualDb));
        // Each arm is journalled as changing before the device moves, then as measuring.
        Assert.Equal(["prepared", "changing", "measuring_1_of_13", "changing", "measuring_2_of_13"], session.Phases.Take(5));
        Assert.Equal(-3, session.Journals[3].PendingDb);
        Assert.Equal("restored", session.Phases[^1]);
        Assert.Equal(Setting(0), device.Read());
    }

    [Fact]
    public void Plan_SkipsNeighbourClampedToOriginal_RefusesStereoOrMuted()
    {
        // At the top of the range the higher neighbour clamps back onto the original and is skipped.
        var plan = AudioTrial.Plan(Setting(10));
        Assert.Equal([null, 7.0, null, 7.0, null, 7.0, null], plan.Select(a => a.Db));
        Assert.Throws<InvalidOperationException>(() => AudioTrial.Plan(Setting(0) with { Channels = 2 }));
        Assert.Throws<InvalidOperationException>(() => AudioTrial.Plan(Setting(0) with { Muted = true }));
    }

    [Fact]
    public async Task Trial_StoppedDuringLowerArm_RestoresOriginal()
    {
        var device = new Endpoint(Setting(0));
        using var stop = new CancellationTokenSource();
        var session = new Session() { StopAtRun = 1, Stop = stop };
        var result = await AudioTrial.RunAsync(Request(), device, session, stop.Token);
        Assert.Equal(("stopped", true), (result.Outcome, result.Restored));
        Assert.Single(result.Runs);
        Assert.Equal(Setting(0), device.Read());
        Assert.Equal("restored", session.Phases[^1]);
    }

    [Fact]
    public void Guard_AfterWorkerStopped_RestoresTrialLevel_LeavesOutsideChange()
    {
        // The worker journalled the lower arm as pending, set it, and ended before journalling it.
        var original = Setting(0);
        var journal = new AudioTrialJournal(original, original, -3, false, "changing", int.MaxValue,
            DateTime.UtcNow.Ticks, DateTimeOffset.UtcNow.AddMinutes(5));
        var device = new Endpoint(Setting(-3));
        Assert.Equal(0, Guard(journal, device));
        Assert.Equal(original, device.Read());
        Assert.True(device.Disposed);
        var restored = AudioTrialFiles.Read<AudioTrialJournal>(Path.Combine(_folder, "journal.json"));
        Assert.Equal("restored", restored.Phase);
        // A level the trial never set is someone else's: the guard leaves it and asks for attention.
        var moved = new Endpoint(Setting(6));
        Assert.Equal(3, Guard(journal, moved));
        Assert.Equal(Setting(6), moved.Read());
        Assert.Equal("recovery_required", AudioTrialFiles.Read<AudioTrialJournal>(Path.Combine(_folder, "journal.json")).Phase);
    }

    int Guard(AudioTrialJournal journal, Endpoint device)
    {
        AudioTrialFiles.Save(Path.Combine(_folder, "journal.json"), journal);
        return AudioTrialGuard.Watch(_folder, () => device);
    }

    [Fact]
    public async Task Replay_DecodesStandInFrames_DropsSettling_RefusesChangedDecoder()
    {
        // Three seconds of analysis output with one settling second; the stand-in hears a frame in
        // the settling second and one after it.
        var wave = Wave("replay.wav", (3 * 44_100, 1_000));
        var raw = Path.Combine(_folder, "replay.u8");
        AudioWave.Analyze(wave, 1, raw);
        var heard = Path.Combine(_folder, "heard");
        Directory.CreateDirectory(Path.Combine(heard, "input"));
        File.WriteAllText(Path.Combine(heard, "input", "replay.u8.txt"), $"0.5 {Good1}\n1.5 {Good2}\n");
        var request = Request() with { SettlingSeconds = 1, DecoderSha256 = AudioTrialReplay.Hash(GatedDecoder.DefaultPath) };
        DecoderStarter starter = launch => DecoderProcess.Start(launch with
            { Environment = new Dictionary<string, string> { ["CYDELIN_DECODER_INPUT"] = heard } });
        var frames = await AudioTrialReplay.DecodeAsync(request, raw, _folder, TestContext.Current.CancellationToken, starter);
        var frame = Assert.Single(frames);
        Assert.Equal((Good2, 22_050L), (frame.Hex, frame.StartSample));
        await Assert.ThrowsAsync<IOException>(() => AudioTrialReplay.DecodeAsync(
            request with { DecoderSha256 = new string('0', 64) }, raw, _folder, TestContext.Current.CancellationToken, starter));
    }

    static AudioEndpointSetting Setting(double db) =>
        new("{0.0.1.00000000}.{test}", "Line In (Test)", db, (db + 10) / 20, false, -10, 10, 0.5, 1, true);

    static AudioTrialRequest Request() =>
        new("{0.0.1.00000000}.{test}", "Line In (Test)", GatedDecoder.DefaultPath, new string('a', 64), true, 30, 5);

    /// <summary>A recording endpoint in memory: the scalar runs linearly over the dB range.</summary>
    sealed class Endpoint(AudioEndpointSetting setting) : IAudioTrialDevice, IDisposable
    {
        public bool Disposed;
        public AudioEndpointSetting Read() => setting;
        public void SetDb(double decibels) => setting = setting with { Db = decibels, Scalar = (decibels + 10) / 20 };
        public void RestoreScalar(double scalar) => setting = setting with { Db = scalar * 20 - 10, Scalar = scalar };
        public void Dispose() => Disposed = true;
    }

    /// <summary>Keeps each journal, and measures a full scored interval at once.</summary>
    sealed class Session : IAudioTrialSession
    {
        public readonly List<AudioTrialJournal> Journals = [];
        public List<string> Phases => [.. Journals.Select(j => j.Phase)];
        public int StopAtRun = -1;
        public CancellationTokenSource? Stop;
        public void Save(AudioTrialJournal journal) => Journals.Add(journal);
        public Task ArmGuardAsync(CancellationToken cancellation) => Task.CompletedTask;
        public Task<AudioTrialMeasurement> MeasureAsync(int run, AudioTrialRequest request, CancellationToken cancellation)
        {
            if (run == StopAtRun) { Stop!.Cancel(); cancellation.ThrowIfCancellationRequested(); }
            return Task.FromResult(new AudioTrialMeasurement($"run-{run + 1:D2}.wav", request.ScoredSeconds * 44_100L, 0));
        }
        public void Dispose() { }
    }
}
