/*
 * Tests of the SDR tuning library: each public entry (gain plan, tuning session with its tap, native
 * bridge, replay projection, score bridge, evidence report, trial observations, live comparison and
 * its session) computes its result from input the test makes. Shared builders sit at the bottom.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using CYDELIN.Feeder.Core;
using CYDELIN.Feeder.Core.Tuning;
using Xunit;

namespace CYDELIN.Feeder.Tests;

public sealed partial class TuningTests
{
    [Fact]
    public void GainPlan_FromStartupTelemetry_BracketsNeighbours()
    {
        // The gain list arrives unordered, with 20.0 dB in use.
        var telemetry = new RtlGainTelemetry("rtl-gain/1", "startup", "accepted_setters", true, false, [300, 100, 200], 200, 200, 200, null, "matched");
        var snapshot = RtlGainTelemetry.FromInput(new SdrInput(0, "rtl-1", "RTL", "R820T", "bcp", 100_000_000, 1000, 0, 20.0, telemetry), out var error);
        Assert.Null(error);
        var result = RtlGainPlan.Create("exp-1", Profile(), snapshot!, Settling, Scored, 3, TimeSpan.FromHours(1));
        Assert.True(result.Ready);
        // The candidates are the two gains on either side of 200 in the sorted list.
        Assert.Equal([100, 300], result.Plan.CandidatesTenthDb);
        // Three blocks of reference, two candidates, reference.
        Assert.Equal(12, result.Plan.Steps.Length);
        // Run ids name the block and the position within it: before, candidates by index, after.
        Assert.Equal(["block-1-before", "block-1-candidate-0", "block-1-candidate-1", "block-1-after"], result.Plan.Steps.Take(4).Select(s => s.RunId));
    }

    [Fact]
    public void TuningSession_SweepsEveryStepFromTap_ThenRestoresOriginalGain()
    {
        var plan = Plan(Profile(), Snapshot("rtl-1", "R820T"));
        var context = new SdrTuningContext(Capture, 0, plan.Profile, IqSampleFormat.Eight);
        // A boundary at a given sample and revision, with the plan's original settings except the
        // gain.
        SdrTuningBoundary At(long sample, long revision, int gain) => new(context, sample, revision, plan.Original with { GainTenthDb = gain });
        var session = new RtlTuningSession(plan, At(0, 0, 200), TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        var tap = new SdrTuningTap(4);
        long sample = 0, revision = 0; var now = TimeSpan.Zero;
        // Each loop iteration acknowledges the pending gain command with a new revision. Measuring
        // steps are then fed one chunk each until the session finishes and restores the gain.
        while (session.Phase != RtlTuningPhase.Finished)
        {
            now += TimeSpan.FromMilliseconds(10);
            var command = session.PendingCommand!;
            var applied = At(sample, ++revision, command.GainTenthDb);
            session.Acknowledge(command.Id, applied, now);
            if (session.Phase != RtlTuningPhase.Measuring) continue;
            // One settling sample plus the 1000 scored ones, all mid-scale: no rail hits.
            Assert.True(tap.TryPublish(new SdrTuningChunk(applied, Enumerable.Repeat((byte)128, 1001 * 2).ToArray(), 0, 0, 0, 0)));
            session.Poll(tap, now);
            // Moves the next boundary past this chunk.
            sample += 1001;
        }
        Assert.Equal(RtlTuningOutcome.Completed, session.Outcome);
        Assert.True(session.Restored);
        // One measurement for each planned step, in plan order.
        Assert.Equal(plan.Steps, session.Measurements.Select(m => m.Step));
        Assert.All(session.Measurements, m => Assert.Equal(0, m.Iq.RailHitSamples));
    }

    [Fact]
    public void NativeBridge_OpensAndClaims_ThenRefusesUnlistedField()
    {
        var bridge = new NativeSdrTuningBridge(Plan(Profile(), Snapshot("rtl-1", "R820T")), "capture-1", "lease-1");
        // The hello alone makes the bridge answer with exactly one open command.
        var open = bridge.Accept(BridgeHello(bridge), TimeSpan.Zero);
        Assert.Contains("\"kind\":\"open\"", Assert.Single(open));
        // The claim makes the bridge send the first set command, id 1, and the session starts
        // applying.
        var set = bridge.Accept(Envelope(bridge, 2, "lease-1", new { kind = "claimed", sample = 0, timeout_ms = 1000 }), TimeSpan.FromSeconds(1));
        Assert.Contains("\"kind\":\"set\",\"lease\":\"lease-1\",\"id\":1", Assert.Single(set));
        Assert.Equal(RtlTuningPhase.Applying, bridge.Session!.Phase);
        // The body is a closed object: one key too many poisons the bridge.
        Assert.Throws<SdrTuningException>(() => bridge.Accept(Envelope(bridge, 3, "lease-1", new { kind = "fault", code = "usb", extra = 1 }), TimeSpan.FromSeconds(2)));
        // The refused body leaves the session needing recovery.
        Assert.Equal(RtlTuningOutcome.RecoveryRequired, bridge.Session.Outcome);
    }

    [Fact]
    public void ReplayProjection_CountsPacketInsideItsActivityWithinWindow()
    {
        var context = new RfAssociationContext("run-1", "decoder-lane:1", 100_000_000, 44_100);
        // The activity spans samples 100–200 and the packet 120–180 inside it; both lie within the
        // 0–1000 reference window and the 0–20000 scored window.
        var evidence = SdrReplayProjection.Project(ReplaySampleMap.Preset(), context, 1000,
            [new RfActivityObservation(context, 1, 1, 100, 200, false, false)],
            [new RfPacketObservation(context, ReceptionProtocol.Cydelin, "ABCD", 120, 180)],
            [new ReplayReferenceWindow(0, 1000, true)],
            [new ReplayScoredWindow("block-1-before", 0, 20_000, 0)]);
        // The packet is tied to its activity, and nothing is left unassociated or outside a
        // window.
        Assert.Equal((1, 1, 0, 0, 0), (evidence.PacketObservations, evidence.ActivityObservations, evidence.UnassociatedPackets, evidence.ActivitiesWithoutPackets, evidence.PacketsOutsideIntervals));
        var window = Assert.Single(evidence.Intervals);
        Assert.Equal((1, 0, 1, 0), (window.ContainedPackets, window.BoundaryPackets, window.ContainedActivities, window.BoundaryActivities));
        // Replayed, simulated evidence is marked with these qualifying reasons.
        Assert.Equal(["recorded_iq", "simulated_gain", "quality_unqualified", "transmitter_unknown"], window.Reasons);
    }

    [Fact]
    public void ScoreBridge_PreparesRequestFromPlannedRuns()
    {
        var plan = Plan(Profile(), Snapshot("rtl-1", "R820T"));
        // The reasons are joined into the failure message so a refusal shows why.
        var prepared = ReceptionScoreBridge.Prepare(plan, Runs(plan), Capabilities, new ReceptionScorePolicy(3, 5, 3.0));
        Assert.True(prepared.Ready, string.Join(",", prepared.Reasons));
        using var request = JsonDocument.Parse(prepared.Json);
        Assert.Equal(ReceptionScoreBridge.Format, request.RootElement.GetProperty("format").GetString());
        // One request run for each of the twelve planned steps.
        Assert.Equal(12, request.RootElement.GetProperty("runs").GetArrayLength());
        // The 10 is the third value of each station entry built in Runs.
        Assert.Equal(10u, request.RootElement.GetProperty("runs")[0].GetProperty("stations")[0].GetProperty("n").GetUInt32());
    }

    [Fact]
    public void EvidenceReport_ExportedAndReadBack_RecomputesBracket()
    {
        var plan = Plan(Profile(), Snapshot("rtl-1", "R820T"));
        var runs = Runs(plan);
        // The before run is step 0, the candidate step 1 and the after run step 3.
        var json = ReceptionEvidenceReport.Export(runs[0], runs[1], runs[3], plan.Profile, Capabilities, TimeSpan.FromHours(1));
        var import = ReceptionEvidenceReport.Import(json, plan.Profile, Capabilities, TimeSpan.FromHours(1));
        Assert.True(import.Accepted);
        var result = import.Report!.Result;
        Assert.True(result.Ready, string.Join(",", result.Reasons));
        // Midpoints 1.5 s, 3.5 s and 7.5 s: the candidate sits a third of the way along.
        Assert.Equal(1 / 3d, result.AfterWeight!.Value, 9);
        Assert.Equal(runs[1].RunId, import.Report.Candidate.RunId);
        // Only the version is changed, and that alone is refused.
        Assert.Equal(["report.version"], ReceptionEvidenceReport.Import(json.Replace("\"version\": 1", "\"version\": 2"), plan.Profile, Capabilities, TimeSpan.FromHours(1)).Reasons);
    }

    [Fact]
    public async Task TrialObservations_MatchPacketCopyToItsFrame_AndTallyTheMeasuredStep()
    {
        // A 240000 Hz replay profile, so 1 ms of settling is 240 samples and 1 s of scoring is
        // 240000.
        var profile = new ReceptionProfile("rtlsdr", "replay-simulation", Hash, "wav/custom:240000:0", 100_000_000, 240_000, 0, [new(ReceptionProtocol.Cydelin, 100_000_000)]);
        var plan = Plan(profile, Snapshot("replay-simulation", "simulated"));
        var context = new SdrTuningContext(Capture, 0, profile, IqSampleFormat.Sixteen);
        SdrTuningBoundary At(long sample, long revision) => new(context, sample, revision, plan.Original);
        var controller = new RtlTuningSession(plan, At(0, 0), TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        // Step 1: 240 settling samples, then 240000 scored ones reported as one complete window.
        controller.Acknowledge(1, At(0, 1), TimeSpan.FromMilliseconds(1));
        // The window ends at 240 + 240000 = 240240 and is marked complete, which yields the single
        // measurement.
        controller.PushProgress(new(At(240_240, 1), new(IqSampleFormat.Sixteen, 240, 240_240, 240_240, 240_000, 0, 0, 0, 0, null, null, true), 0, 0, 0, 0, 0), TimeSpan.FromMilliseconds(2));
        Assert.Single(controller.Measurements);

        var input = Path.Combine(Path.GetTempPath(), "capture.wav");
        var observations = new RfObservationSession(new RfObservationOptions());
        // Bound to step 1 of the controller, and covering twelve steps of 240240 samples each.
        var trial = new SdrTrialObservationSession(controller, observations, 1, input, 12 * 240_240);
        Assert.True(observations.Offer(Hello(input), HelloReport));
        Assert.True(observations.Offer(new RfObservationMessage(), Record(0, Begin)));
        // The normal frame is delivered first; its RF copy sits 27.5 samples earlier.
        Assert.True(observations.Offer(new FrameMessage("abcd", "raw", 1027.5, 1427.5, 0, "", null, "cydelin", 1), "{}"));
        Assert.True(observations.Offer(new RfObservationMessage(), Record(1, """{"type":"packet","protocol":"cydelin","hex":"abcd","start_sample":1000,"end_sample":1400}""")));
        // The activity spans 950–1500 and contains the packet's 1000–1400.
        Assert.True(observations.Offer(new RfObservationMessage(), Record(2, """{"type":"activity","reference_epoch":1,"id":1,"start_sample":950,"end_sample":1500,"left_censored":false,"right_censored":false}""")));
        // Progress through sample 50000 is past both records, which lets the pending result form.
        Assert.True(observations.Offer(new RfObservationMessage(), Record(3, """{"type":"progress","through_sample":50000,"packet_start_floor":50000,"activity_start_floor":50000}""")));
        Assert.True(await WaitFor(() => observations.PendingResults == 1), observations.Error);

        trial.Poll(TimeSpan.FromMilliseconds(3));
        var report = trial.Snapshot();
        Assert.Equal(RfObservationState.Running, report.State);
        var row = Assert.Single(report.Trials);
        Assert.Equal(("block-1-before", 200, 1L, 1L, 0L, true), (row.RunId, row.GainTenthDb, row.ContainedPackets, row.ContainedActivities, row.ActivitiesWithoutTargetPackets, row.RfSettled));
        Assert.Equal(1, observations.Packets);
        // Failing the session ends it, so nothing keeps running after this point.
        observations.Fail("Test ended.");
    }

    [Fact]
    public async Task RfObservations_MatchAFrameWithoutChannelToItsCopyOnLaneZero()
    {
        var observations = new RfObservationSession(new RfObservationOptions());
        var hello = Hello("capture.wav");
        // The lane is moved to channel 0, and the frame below carries no channel.
        Assert.True(observations.Offer(hello with { Lanes = [hello.Lanes[0] with { Channel = 0 }] }, HelloReport));
        Assert.True(observations.Offer(new RfObservationMessage(), Record(0, Begin, channel: 0)));
        Assert.True(observations.Offer(new FrameMessage("abcd", "raw", 1027.5, 1427.5, 0, "", null), "{}"));
        Assert.True(observations.Offer(new RfObservationMessage(), Record(1, """{"type":"packet","protocol":"cydelin","hex":"abcd","start_sample":1000,"end_sample":1400}""", channel: 0)));
        // Waits for either a match or an error, then requires that there was no error.
        Assert.True(await WaitFor(() => observations.Packets == 1 || observations.Error is not null));
        Assert.Null(observations.Error);
        observations.Fail("Test ended.");
    }

    [Fact]
    public void LiveComparison_RunsItsPlanFromDecoderLines_AndRestores()
    {
        var c = new LiveSdrComparison("S1", Hash, "lease-1");
        // t is the fake clock; revision and gain track what the receiver reports back.
        var t = TimeSpan.Zero; long samples = 0, sequence = 1; int revision = 0, gain = 200;
        void Line(string json) => c.Accept(json, t);
        string Event(string kind, string fields) => Control(++sequence, kind, fields);
        // The hello, the control hello and a first status are enough to reach Ready.
        Line(LiveHello); Line(Control(1, "hello", "")); Line(LiveStatus(++samples, gain, revision));
        Assert.Equal("Ready", c.Snapshot.State);
        c.Start(t);
        Assert.Contains("\"kind\":\"open\"", Assert.Single(c.DrainCommands()));
        // The claim reports revision 0 at the 20.0 dB baseline.
        Line(Event("claimed", ",\"revision\":0,\"reported\":200"));
        while (c.Snapshot.State != "Restoring")
        {
            t += TimeSpan.FromSeconds(1); c.Advance(t);
            // One frame per second while observing.
            if (c.Snapshot.State == "Observing") Line("""{"type":"frame","protocol":"cydelin"}""");
            // Status lines come every loop while checking, and every tenth second otherwise.
            if (c.Snapshot.State == "Checking" || (int)t.TotalSeconds % 10 == 0) Line(LiveStatus(++samples, gain, revision));
            foreach (var command in c.DrainCommands())
            {
                using var d = JsonDocument.Parse(command);
                // Only set commands are answered. Each one gets a gain event echoing the requested
                // gain under the next revision.
                if (d.RootElement.GetProperty("kind").GetString() != "set") continue;
                gain = d.RootElement.GetProperty("gain").GetInt32(); revision++;
                Line(Event("gain", $",\"id\":{d.RootElement.GetProperty("id")},\"revision\":{revision},\"requested\":{gain},\"reported\":{gain},\"setter_result\":0,\"prepare_result\":1"));
            }
        }
        // Reports the baseline as restored, first on the RF side and then in the final restore
        // event.
        Line(Event("rf_restored", ",\"requested\":200,\"reported\":200,\"setter_result\":0"));
        Line(Event("restored", ",\"reported\":200"));
        var snapshot = c.Snapshot;
        Assert.Equal("Completed", snapshot.State);
        Assert.True(snapshot.Restored);
        // Baseline 20.0 dB and its one neighbour 10.0 dB: B a B a B a B.
        Assert.Equal([200, 100, 200, 100, 200, 100, 200], snapshot.Periods.Select(p => p.GainTenthDb));
        // At one frame per second, each period holds about 30 frames.
        Assert.All(snapshot.Periods, p => Assert.InRange(p.Counts["cydelin"], 29, 31));
    }

    [Fact]
    public async Task LiveSession_FeedsDecoderLinesToComparison_AndWritesOpenToCommandInput()
    {
        var folder = Directory.CreateTempSubdirectory("tuning-live-").FullName;
        try
        {
            var commands = new MemoryStream();
            // Commands the session writes to the receiver land in this stream.
            var session = new LiveSdrSession(new LiveSdrOptions("S1", Hash, folder), commands);
            session.Offer(LiveHello); session.Offer(Control(1, "hello", "")); session.Offer(LiveStatus(1, 200, 0));
            Assert.True(await WaitFor(() => session.Snapshot.State == "Ready"), session.Snapshot.Detail);
            session.Start();
            // Polls until the session has created its log file.
            Assert.True(await WaitFor(() => File.Exists(session.LogPath)));
            await Task.Delay(300);
            await session.DisposeAsync();
            // No claim came back, so ending the receiver leaves restoration unconfirmed.
            Assert.Equal("Failed", session.Snapshot.State);
            var sent = Encoding.UTF8.GetString(commands.ToArray());
            // The first command written is the open for serial S1.
            Assert.StartsWith("{\"kind\":\"open\",\"serial\":\"S1\"", sent);
            // The log shows the trial as started.
            Assert.Contains("\"type\":\"trial\"", File.ReadAllText(session.LogPath));
        }
        finally { Directory.Delete(folder, true); }
    }

    // ---- builders ----

    static readonly string Hash = new('a', 64), Capture = new('c', 64);
    /// <summary>
    /// At the 1000 Hz profile rate these come to 1 settling sample and 1000 scored samples per
    /// step.
    /// </summary>
    static readonly TimeSpan Settling = TimeSpan.FromMilliseconds(1), Scored = TimeSpan.FromSeconds(1);
    static readonly ImmutableArray<ReceptionCapability> Capabilities = [new(ReceptionProtocol.Cydelin, true, "burst-snr")];

    static ReceptionProfile Profile() => new("rtlsdr", "rtl-1", Hash, "chan-1", 100_000_000, 1000, 0, [new(ReceptionProtocol.Cydelin, 100_000_000)]);
    /// <summary>
    /// Three gains with 20.0 dB in use, so its neighbours are 10.0 and 30.0 dB.
    /// </summary>
    static RtlGainSnapshot Snapshot(string serial, string tuner) => new(serial, tuner, [100, 200, 300], true, false, 200);
    /// <summary>
    /// Three blocks, with a one-hour limit passed to the plan.
    /// </summary>
    static RtlGainPlan Plan(ReceptionProfile profile, RtlGainSnapshot snapshot) =>
        RtlGainPlan.Create("exp-1", profile, snapshot, Settling, Scored, 3, TimeSpan.FromHours(1)).Plan;

    /// <summary>One run per planned step, 1 s windows 2 s apart, each hearing the same station.</summary>
    static ReceptionRun[] Runs(RtlGainPlan plan) => [.. plan.Steps.Select((s, i) => new ReceptionRun(plan.ExperimentId, s.RunId, s.ArmId, plan.Profile, ReceptionInputKind.Live,
        new(TimeSpan.FromSeconds(2 * i + 1), TimeSpan.FromSeconds(2 * i + 2)), s.GainKey, s.GainKey, new(1000, 0, 0, 0, 0, true, 0),
        [new(new(ReceptionProtocol.Cydelin, 100_000_000, "wiu-1", "indication"), 5, 10, new(12, "burst-snr", ReceptionMetricQualification.Qualified, 5, ReceptionMetricAggregation.Mean))]))];

    /// <summary>
    /// Fixed capture, revision 0 and gain 200 around any body; the profile hash is taken from the
    /// bridge, so it always matches.
    /// </summary>
    static string Envelope(NativeSdrTuningBridge bridge, long sequence, string? lease, object body) => JsonSerializer.Serialize(new
    { format = "sdr-tune/1", sequence, capture = "capture-1", profile_hash = bridge.ProfileHash, lease, revision = 0, gain = 200, body });

    /// <summary>
    /// Sequence 1 with no lease, advertising the same three gains as Snapshot with 200 as the
    /// original gain.
    /// </summary>
    static string BridgeHello(NativeSdrTuningBridge bridge) =>
        Envelope(bridge, 1, null, new { kind = "hello", mode = "simulation", boundary = "simulated", rate_hz = 1000, gains = new[] { 300, 100, 200 }, original_gain = 200 });

    /// <summary>
    /// The report the hello message is checked against, with the observations active.
    /// </summary>
    const string HelloReport = """{"rf_observations":{"format":"rf-live/1","state":"active","records":0,"reason":null}}""";
    static HelloMessage Hello(string input) => new("1", Hash, "run-1", "file " + input, 44_100, 0, "per channel", null, [], "", "", ["cydelin"],
        [new LaneHello(1, 100_000_000, new DecoderLaneState(null, null, new Dictionary<string, string>(), []), "")], null, new IqInput(input, false, "custom", 100_000_000, 240_000));

    /// <summary>
    /// The 27.5-sample packet delay is what moves RF copies earlier than their frames.
    /// </summary>
    const string Begin = """{"type":"begin","frequency_hz":100000000,"sample_rate_hz":44100,"packet_delay_samples":27.5,"qualification":"unqualified","independent_samples":0,"protocols":["cydelin"],"policy":{"noise":{"block_windows":1,"stable_blocks":1,"max_age_windows":1,"min_shape":1,"max_shape":1,"max_spread_db":0,"max_change_db":0},"activity":{"enter_db":2,"exit_db":1,"min_on":1,"quiet":1,"max_windows":1}}}""";
    /// <summary>
    /// Wraps one record with its sequence and channel; channel 1 is the default lane.
    /// </summary>
    static string Record(long sequence, string record, int channel = 1) => $$"""{"type":"rf_observation","v":1,"run":"run-1","sequence":{{sequence}},"channel":{{channel}},"record":{{record}}}""";

    const string If = """{"automatic":true,"index":3}""";
    /// <summary>
    /// Gains 0, 100 and 200 with a baseline of 200: 200 is the top gain, so 100 is its only
    /// neighbour.
    /// </summary>
    static readonly string LiveHello = $$$"""{"type":"hello","run":"run-1","exe_sha256":"{{{Hash.ToUpperInvariant()}}}","input":{"sdr":{"serial":"S1"}},"rtl_control":{"format":"rtl-live-control/2","mode":"live_field","serial":"S1","rf_gain_mode":"manual","digital_agc_enabled":false,"physical_boundary_qualified":false,"if_control_supported":true,"if_baseline":{{{If}}},"if_gain":{{{If}}},"if_read_result":0,"if_read_error":null,"error":null,"terminal_error":null,"retired":false,"finished":false,"revision":0,"baseline":200,"gain":200,"gains":[0,100,200]}}""";
    static string LiveStatus(long samples, int gain, int revision) => $$$"""{"type":"status","samples":{{{samples}}},"output_dropped":0,"capture":{"gaps":0,"lost_samples":0,"starved":0,"queue_drops":0,"blocks":1},"rtl_control":{"format":"rtl-live-control/2","serial":"S1","physical_boundary_qualified":false,"error":null,"terminal_error":null,"if_read_error":null,"if_read_result":0,"if_gain":{{{If}}},"gain":{{{gain}}},"revision":{{{revision}}},"retired":false}}""";
    /// <summary>
    /// The fields text is spliced in right after if_reported, so it must begin with a comma.
    /// </summary>
    static string Control(long sequence, string kind, string fields) => $$$"""{"type":"rtl_control","event":{"serial":"S1","sequence":{{{sequence}}},"observed_before":0,"observed_after":1,"kind":"{{{kind}}}","lease":"lease-1","code":null,"if_read_result":0,"if_reported":{{{If}}}{{{fields}}}}}""";

    /// <summary>
    /// Polls about every 50 ms for up to 100 tries, then returns one final check, so a condition
    /// met late still passes.
    /// </summary>
    static async Task<bool> WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        return condition();
    }
}
