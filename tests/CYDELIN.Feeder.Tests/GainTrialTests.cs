/*
 * The SDR gain trial: a trial starts, takes its blocks, is decided and writes the chosen gain; and
 * the rules it rests on (blocks out of schedule, void blocks, a stop during the tail, a decision
 * with too little data). The rule tests drive GainTrialLifecycle through a test IGainTrialHost on a
 * test clock.
 */
using System.Collections.Concurrent;
using CYDELIN.Feeder.Core;
using CYDELIN.Feeder.Core.Tuning;
using Xunit;

namespace CYDELIN.Feeder.Tests;

public sealed class GainTrialTests : IDisposable
{
    private const string Serial = "00000001";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly string _folder = Directory.CreateTempSubdirectory("gain-trial-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    private static CydelinFeederConfig Config() => new()
    {
        Source = SourceKind.Sdr,
        SdrRadio = SdrRadio.RtlSdr,
        SdrIqDecoding = true,
        SdrSerial = Serial,
        SdrSide = SdrSide.Bcp,
        SdrChannels = [1],
        SdrGain = "32.8",
        SiteRules = true,
        SdrTuneTrial = true,
        SdrTuneDirection = "both",
        // The defaults (8 h, 0.10) fail the trial's own checks; a test sets its own.
        SdrTuneHours = 48,
        SdrTuneExposureLimit = 2.0,
    };

    /// <summary>Five senders the site memory knows before the trial: well-formed frames with no message.</summary>
    private static readonly string[] Known =
    [
        "41000274B9E0762AA1AA11A1A1813C", "41000274B9E0762AA1AA12A1A1E5D3", "41000274B9E0762AA1AA13A1A13989",
        "41000274B9E0762AA1AA14A1A13C05", "41000274B9E0762AA1AA15A1A1E05F",
    ];

    [Fact]
    public async Task ATrialOnTheStandInDecoderIsDecidedAndAStoppedOneRestoresTheGain()
    {
        var feeder = Path.Combine(_folder, "feeder");
        var heard = Path.Combine(_folder, "heard");
        Directory.CreateDirectory(Path.Combine(heard, "sdr"));
        Directory.CreateDirectory(feeder);
        // Seed 0: block b plays arm b mod 3 of [32.8, 29.7, 33.8] dB. Each known sender is heard
        // 4 times in a block's scored part, 8 times on the 33.8 dB arm.
        File.WriteAllText(Path.Combine(heard, "sdr", Serial + ".txt"), string.Join("",
            from b in Enumerable.Range(0, 72 * 3) from i in Enumerable.Range(0, b % 3 == 2 ? 8 : 4) from k in Enumerable.Range(0, 5)
            select $"{b * 600 + 70 + (i * 5 + k) * 12} {Known[k]} 1\n"));
        var clock = new TestClock();
        var rules = new SiteRules<string>(new SiteMemory(), null, false, false, false, false);
        foreach (var frame in Known) rules.Teach(frame, frame, clock.GetUtcNow(), null, false, null);
        Assert.Null(rules.Memory.Save(Path.Combine(feeder, SiteMemory.FileName), clock.GetUtcNow()));
        var launches = new ConcurrentQueue<DecoderLaunch>();
        var options = new FeederServiceOptions
        {
            Folder = feeder, Time = clock, TrialLength = TimeSpan.FromHours(36), DeviceListingTimeout = TimeSpan.FromSeconds(5),
            AdjustLaunch = launch =>
            {
                launches.Enqueue(launch);
                // The stand-in hears the input folder, its clock 50000 times the wall clock's pace.
                return launch with { Environment = new Dictionary<string, string>
                {
                    ["CYDELIN_DECODER_INPUT"] = heard, ["CYDELIN_DECODER_SPEED"] = "50000", ["CYDELIN_DECODER_SEED"] = "0",
                } };
            },
        };
        var cfg = Config();

        // The trial starts, the stand-in runs its 72 rounds and says its schedule ended with the
        // final block. The tail then passes on the test clock: 33.8 dB heard clearly more wins,
        // and it is saved with SdrTuneTrial off.
        var service = new FeederService(cfg, options);
        try
        {
            await StartTrialAsync(service);
            Assert.Contains(launches, l => l.Arguments.Contains("--gain-trial") && l.Arguments.Contains("29.7,33.8"));
            await Until(() => service.TrialView() is { Open.Phase: GainTrialPhase.Tail, CompleteRounds: 72 });
            // The tail passes in 30 s steps, each met by the decoder's status lines.
            for (var step = 0; step < 40 && service.GainTrial!.History.Count == 0; step++)
            {
                clock.Advance(TimeSpan.FromSeconds(30));
                await Task.Delay(100);
            }
            // Applied is marked once the settings are saved, so the stop below cannot cut the save.
            await Until(() => service.GainTrial!.Trial is { Phase: GainTrialPhase.Applied });
            var decision = service.GainTrial!.History[^1].Decision;
            Assert.Equal((GainTrialOutcome.Applied, (int?)338), (decision.Outcome, decision.Analysis!.WinnerTenthDb));
        }
        finally { await service.StopAsync(); }
        var saved = CydelinFeederConfig.Load(Path.Combine(feeder, "atcsfeeder.json"));
        Assert.Equal((false, "33.8"), (saved.SdrTuneTrial, saved.SdrGain));

        // A second trial is stopped: nothing is applied, and the decoder runs on without the
        // schedule at the base gain.
        cfg.SdrTuneTrial = true;
        cfg.SdrGain = "32.8";
        service = new FeederService(cfg, options);
        try
        {
            await StartTrialAsync(service);
            service.StopTrial();
            await Until(() => service.GainTrial!.Trial is { Phase: GainTrialPhase.Applied } && service.GainTrial.History.Count == 2 && !launches.Last().Arguments.Contains("--gain-trial"));
            Assert.Equal(GainTrialOutcome.Stopped, service.GainTrial!.History[^1].Decision.Outcome);
            Assert.Equal("32.8", launches.Last().Arguments[launches.Last().Arguments.ToList().IndexOf("--gain") + 1]);
        }
        finally { await service.StopAsync(); }
        saved = CydelinFeederConfig.Load(Path.Combine(feeder, "atcsfeeder.json"));
        Assert.Equal((false, "32.8"), (saved.SdrTuneTrial, saved.SdrGain));
    }

    /// <summary>Starts reception with the trial on and waits for a complete round.</summary>
    private static async Task StartTrialAsync(FeederService service)
    {
        await service.StartAsync(TestContext.Current.CancellationToken);
        Assert.Null(await service.TrialBegunAsync().WaitAsync(Wait));
        await Until(() => service.TrialView() is { CompleteRounds: > 0 });
    }

    [Fact]
    public async Task OutOfScheduleAndVoidBlocksCompleteNoRoundAndTooLittleDataKeepsTheGain()
    {
        var (host, trial, scored) = await BeginAsync();
        // Round 0 is whole; round 1 has a gain that is none of the arms; round 2 a void block;
        // round 3 a block that lost samples yet is not marked void.
        Round(trial, scored, 0, 3);
        Round(trial, scored, 1, 3, armGain: k => k == 2 ? 250 : null);
        Round(trial, scored, 2, 3, voidArm: 1);
        Round(trial, scored, 3, 3, droppedArm: 0);
        // A block of a run no hello bound is not kept.
        var unbound = trial.Lifecycle.NewRun(trial.Launch)!;
        trial.Lifecycle.BlockPassed(unbound, Block(99, 4, 328));
        await trial.Lifecycle.FlushAsync();

        var state = trial.Lifecycle.State!;
        Assert.Equal(1, trial.Lifecycle.View!.CompleteRounds);
        // One bound run, twelve blocks kept of which three are void, 12 × 5 × 3 frames counted.
        Assert.Equal((1, 12, 3, 180L), state.Summary());
        Assert.Contains(state.KeptBlocks(), k => k.VoidReason == "a gain that is none of the trial's arms");
        Assert.Contains(state.KeptBlocks(), k => k.VoidReason?.StartsWith("contradictory evidence", StringComparison.Ordinal) == true);
        Assert.False(state.HasBlock(unbound.Run, 99));

        // One complete round of 72: the decision is inconclusive, the gain stays and the trial
        // switch is turned off.
        await EndAsync(host, trial, 11);
        Assert.Equal(GainTrialOutcome.Inconclusive, state.History[^1].Decision.Outcome);
        Assert.Equal("32.8", host.Config.SdrGain);
        Assert.False(host.Config.SdrTuneTrial);
        Assert.Contains(host.Lines, l => l.Contains("the base 32.8 dB is kept", StringComparison.Ordinal));
        Assert.Contains("\"inconclusive\"", File.ReadAllText(Path.Combine(_folder, GainTrialState.FileName)));
    }

    [Fact]
    public async Task AStopDuringTheTailAppliesNothingAndSealsTheEvidence()
    {
        var (host, trial, scored) = await BeginAsync();
        Round(trial, scored, 0, 4);
        Round(trial, scored, 1, 4);
        trial.Lifecycle.TrialStateRead(trial.Launch, trial.Run, new GainTrialStatus("ended", null, 5), true);
        await trial.Lifecycle.FlushAsync();
        Assert.Equal(GainTrialPhase.Tail, trial.Lifecycle.State!.Trial!.Phase);

        trial.Lifecycle.StopTrial();
        // A block that comes after the stop is excluded, not counted.
        trial.Lifecycle.BlockPassed(trial.Run, Block(500, 80, 328));
        var state = trial.Lifecycle.State!;
        await Until(() => state.History.Count > 0);
        await trial.Lifecycle.FlushAsync();
        Assert.Null(await trial.Lifecycle.StopAsync(Wait));

        Assert.Equal(GainTrialOutcome.Stopped, state.History[^1].Decision.Outcome);
        Assert.False(state.HasBlock(trial.Run.Run, 500));
        Assert.Equal("32.8", host.Config.SdrGain);
        Assert.False(host.Config.SdrTuneTrial);
        Assert.Contains(host.Lines, l => l.Contains("block 500 of run 1 came after the decision", StringComparison.Ordinal));
        Assert.Null(trial.Lifecycle.View!.Open);
    }

    [Fact]
    public async Task AWinningGainIsAppliedToTheSettings()
    {
        var (host, trial, scored) = await BeginAsync();
        for (var round = 0; round < 72; round++) Round(trial, scored, round, 4, candidate: 8);
        await trial.Lifecycle.FlushAsync();
        Assert.Equal(72, trial.Lifecycle.View!.CompleteRounds);
        Assert.NotNull(trial.Lifecycle.View.Scores);

        await EndAsync(host, trial, 72 * 3 - 1);
        var last = trial.Lifecycle.State!.History[^1].Decision;
        Assert.Equal(GainTrialOutcome.Applied, last.Outcome);
        Assert.Equal("33.8", host.Config.SdrGain);
        Assert.False(host.Config.SdrTuneTrial);
        // The journal reads back as the tune window shows it once reception stops.
        var read = GainTrialState.Peek(Path.Combine(_folder, GainTrialState.FileName))!.View().Last!.Decision;
        Assert.Equal((GainTrialOutcome.Applied, (int?)338), (read.Outcome, read.Analysis!.WinnerTenthDb));
    }

    /// <summary>Starts a trial on the test host, launches its schedule and binds run 1.</summary>
    private async Task<(Host Host, Running Trial, string[] Senders)> BeginAsync()
    {
        string[] senders = ["7100001", "7100002", "7100003", "7100004", "7100005"];
        var host = new Host(Config(), _folder, senders);
        var lifecycle = new GainTrialLifecycle(host);
        lifecycle.Start(true, true);
        Assert.Null(await lifecycle.StartDecided.WaitAsync(Wait));
        await host.Begun.WaitAsync(Wait);

        var planned = lifecycle.Plan.Trial!;
        Assert.Equal(new[] { 328, 297, 338 }, planned.ArmsTenthDb);
        var seconds = (long)(planned.Ends - planned.Started).TotalSeconds;
        var launch = new LaunchRecord(1, planned.Id, new GainTrialSchedule(planned.ArmsTenthDb, 600, 65, seconds),
            Serial, SdrSettings.DecoderSide(SdrSide.Bcp), "1", null, 328);
        lifecycle.Launched(launch);
        var run = lifecycle.NewRun(launch)!;
        var hello = new HelloMessage("1.0", "sha", "run", "sdr", 2_400_000, 0, "none", null, [], "", "", ["cydelin"],
            [new LaneHello(1, 160_000_000, new DecoderLaneState(null, null, new Dictionary<string, string>(), []), "")],
            new SdrInput(0, Serial, "dongle", "R820T", SdrSettings.DecoderSide(SdrSide.Bcp), 160_000_000, 2_400_000, 0, 32.8,
                GainTrial: new GainTrialInfo(328, [328, 297, 338], 600, 65, 1, seconds), GainTrialWritten: true));
        host.Hello = hello;
        lifecycle.Hello(launch, hello, run);
        return (host, new Running(lifecycle, launch, run), senders);
    }

    /// <summary>
    /// One round of three blocks, each sender heard <paramref name="frames"/> times per block and
    /// <paramref name="candidate"/> times on the 33.8 dB arm when given.
    /// </summary>
    private static void Round(Running trial, string[] senders, int round, int frames, int? candidate = null,
        Func<int, int?>? armGain = null, int? voidArm = null, int? droppedArm = null)
    {
        int[] arms = [328, 297, 338];
        for (var k = 0; k < 3; k++)
        {
            long block = round * 3 + k;
            var tag = new TrialTag(trial.Run, block, true);
            foreach (var sender in senders)
                for (var i = 0; i < (k == 2 ? candidate ?? frames : frames); i++)
                    trial.Lifecycle.Counted(tag, sender, false, 1);
            trial.Lifecycle.BlockPassed(trial.Run, Block(block, round, armGain?.Invoke(k) ?? arms[k],
                isVoid: voidArm == k, dropped: droppedArm == k ? 10 : 0));
        }
    }

    private static GainBlockMessage Block(long block, long round, int gain, bool isVoid = false, long dropped = 0) =>
        new(block, round, gain, 0, 0, 0, 44_100 * 500, 0, 0, 0, false, isVoid, isVoid ? "capture gap" : null,
            [new GainBlockLane(1, 44_100 * 500, new Dictionary<string, long>(), dropped, 0, 0, -30)]);

    /// <summary>The decoder ends its schedule at its final block; the tail runs out on the test clock.</summary>
    private static async Task EndAsync(Host host, Running trial, long finalBlock)
    {
        trial.Lifecycle.TrialStateRead(trial.Launch, trial.Run, new GainTrialStatus("ended", null, finalBlock), true);
        trial.Lifecycle.ByeRead(trial.Launch, trial.Run);
        await trial.Lifecycle.FlushAsync();
        for (var minute = 0; minute < 13; minute++)
        {
            host.Clock.Advance(TimeSpan.FromMinutes(1));
            await trial.Lifecycle.FlushAsync();
        }
        // The verdict is recorded once the settings are saved; stopping waits for its write.
        await Until(() => trial.Lifecycle.State!.History.Count > 0);
        Assert.Null(await trial.Lifecycle.StopAsync(Wait));
    }

    private static async Task Until(Func<bool> done)
    {
        for (var waited = TimeSpan.Zero; !done(); waited += TimeSpan.FromMilliseconds(20))
        {
            Assert.True(waited < Wait, "timed out");
            await Task.Delay(20);
        }
    }

    private sealed record Running(GainTrialLifecycle Lifecycle, LaunchRecord Launch, TrialRun Run);

    /// <summary>The service's side as a gain trial sees it, kept in memory.</summary>
    private sealed class Host(CydelinFeederConfig config, string folder, IReadOnlyList<string> senders) : IGainTrialHost
    {
        private readonly TaskCompletionSource _begun = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public ConcurrentQueue<string> Lines { get; } = new();
        public TestClock Clock { get; } = new();
        public HelloMessage? Hello { get; set; }
        public Task Begun => _begun.Task;

        public CydelinFeederConfig Config => config;
        public TimeProvider Time => Clock;
        public string Folder => folder;
        public bool FieldRuntime => false;
        public Func<int, (TimeSpan Cpu, long PrivateBytes)?>? Sampler => null;
        public (int Pid, long Launch)? DecoderProcess => null;
        public int EvidenceQueue => 100_000;
        public TimeSpan? TrialLength => TimeSpan.FromHours(2);
        public bool WritesClosed => false;
        public (HelloMessage? Hello, string? Why) Receiver => Hello is null ? (null, "no hello") : (Hello, null);
        public void Report(string line) => Lines.Enqueue(line);

        public void Restart(string why, Func<LaunchRecord, bool> needed, Action? done, bool revive)
        {
            Lines.Enqueue("restart " + why);
            if (why == "to start the gain trial") _begun.TrySetResult();
            done?.Invoke();
        }

        public bool Admit(Action barrier)
        {
            barrier();
            return true;
        }

        public Task<(IReadOnlyList<string> Senders, string? Problem)> KnownSendersNow() =>
            Task.FromResult((senders, (string?)null));

        public Task<SiteMemory>? SiteMemory { get; } = Task.FromResult(new SiteMemory());

        public string? ChangeSettings(Action<CydelinFeederConfig> change, Func<string?>? verify)
        {
            if (verify?.Invoke() is { } refused) return refused;
            change(config);
            return null;
        }
    }
}

/// <summary>A clock that moves only when a test advances it, firing its timers on the way.</summary>
internal sealed class TestClock : TimeProvider
{
    private readonly object _gate = new();
    private readonly List<Timer> _timers = [];
    private DateTimeOffset _now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    private long _ticks;

    public override DateTimeOffset GetUtcNow() { lock (_gate) return _now; }
    public override long GetTimestamp() { lock (_gate) return _ticks; }
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        var timer = new Timer(this, callback, state);
        timer.Change(dueTime, period);
        return timer;
    }

    public void Advance(TimeSpan by)
    {
        long end;
        lock (_gate) end = _ticks + by.Ticks;
        while (true)
        {
            Timer? next;
            lock (_gate)
            {
                next = _timers.Where(t => t.Due <= end).MinBy(t => t.Due);
                var to = next?.Due ?? end;
                _now += TimeSpan.FromTicks(to - _ticks);
                _ticks = to;
                if (next is null) return;
                if (next.Period is { } period) next.Due += period.Ticks;
                else _timers.Remove(next);
            }
            next.Fire();
        }
    }

    private sealed class Timer(TestClock clock, TimerCallback callback, object? state) : ITimer
    {
        public long Due;
        public TimeSpan? Period;

        public void Fire() => callback(state);

        public bool Change(TimeSpan dueTime, TimeSpan period)
        {
            lock (clock._gate)
            {
                clock._timers.Remove(this);
                if (dueTime == Timeout.InfiniteTimeSpan) return true;
                Due = clock._ticks + dueTime.Ticks;
                Period = period == Timeout.InfiniteTimeSpan || period == TimeSpan.Zero ? null : period;
                clock._timers.Add(this);
                return true;
            }
        }

        public void Dispose() { lock (clock._gate) clock._timers.Remove(this); }
        public ValueTask DisposeAsync() { Dispose(); return ValueTask.CompletedTask; }
    }
}
