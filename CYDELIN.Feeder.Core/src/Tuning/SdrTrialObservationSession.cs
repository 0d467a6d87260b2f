/*
 * Checks that a simulated, recorded-IQ tuning session matches one decoder lane, then tallies
 * decoder events into per-step rows and freezes them into a report. The constructor checks the
 * capture hash shape, the profile, the channel offsets and the sample extent. Bind later checks
 * the decoder descriptor against the same profile and input path. Add applies an event to the rows
 * it overlaps once those rows can no longer change, or else queues it up to capacity, and Flush
 * drains the queue as rows appear. Fail keeps the first reason, wipes rows and queued events and
 * aborts the controller, and Snapshot reports Failed whenever any source has an error.
 */
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>Bind recorded RF results into SDR-loop trial evidence.</summary>
public sealed partial class SdrTrialObservationSession
{
    /// <summary>
    /// One decoder result: Packet picks whether it counts as a packet or as activity, and Empty and
    /// Censored are only counted for activity.
    /// </summary>
    private sealed record Event(
        ReplaySupport Support,
        bool Packet,
        bool Empty,
        bool Censored);

    /// <summary>
    /// Running tallies for one tuning step's scored window; Snapshot copies them out, and Fail
    /// discards every row.
    /// </summary>
    private sealed class Row(SdrTuningMeasurement measurement)
    {
        public readonly SdrTuningMeasurement Measurement = measurement;
        /// <summary>
        /// Interior counts hold events wholly inside the scored window; the Boundary counts hold
        /// events that only overlap its edges.
        /// </summary>
        public long Packets;
        public long BoundaryPackets;
        public long Activities;
        public long BoundaryActivities;
        public long Empty;
        public long Censored;
        public bool Settled;
    }

    private readonly RtlTuningSession controller;
    private readonly RfObservationSession observations;
    private readonly int channel;
    /// <summary>
    /// Upper bound on queued events; the constructor limits it to 1..4096.
    /// </summary>
    private readonly int capacity;
    private readonly string path;
    private readonly long inputSamples;
    /// <summary>
    /// Decoder-side sample count derived in the constructor from inputSamples and the sample
    /// format.
    /// </summary>
    private readonly long expectedThrough;
    private readonly ReplaySampleMap map;
    private readonly List<Row> rows = [];
    /// <summary>
    /// Events that arrived before a row that could hold them existed, kept in arrival order.
    /// </summary>
    private readonly List<Event> pending = [];
    private readonly HashSet<ReceptionProtocol> protocols;
    private RfLaneProgress progress;
    private bool bound;
    private bool inputComplete;
    private bool complete;
    /// <summary>
    /// Holds only the first failure reason; later failures never overwrite it.
    /// </summary>
    private string? failure;

    /// <summary>Create an unbound observation session.</summary>
    public SdrTrialObservationSession(
        RtlTuningSession controller,
        RfObservationSession observations,
        int channel,
        string inputPath,
        long inputSamples,
        int capacity = 4096)
    {
        ArgumentNullException.ThrowIfNull(controller);
        ArgumentNullException.ThrowIfNull(observations);
        var profile = controller.Plan.Profile;
        ImmutableArray<ReceptionTarget> targets;
        if (channel is < 1 or > 6 || capacity is < 1 or > 4096
            || inputSamples is < 1 or > 9007199254740991
            || controller.SampleOrigin != 0
            || controller.Context.CaptureId.Length != 64
            || !controller.Context.CaptureId.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'))
            || controller.Plan.Original.Tuner != "simulated" || profile.RadioSerial != "replay-simulation"
            || profile.Ppm != 0
            || !Path.IsPathFullyQualified(inputPath)
            || profile.Targets is not { IsEmpty: false } embeddedTargets
            || embeddedTargets.Any(static t => t.Protocol is not (ReceptionProtocol.Cydelin or ReceptionProtocol.Ares)))
            throw new ArgumentException("Expected a bounded recorded-IQ simulation with CYDELIN/ARES targets.");
        targets = embeddedTargets;
        this.controller = controller;
        this.observations = observations;
        this.channel = channel;
        this.capacity = capacity;
        this.inputSamples = inputSamples;
        path = Path.GetFullPath(inputPath);
        protocols = targets.Select(static t => t.Protocol).ToHashSet();
        if (controller.Context.Format == IqSampleFormat.Eight)
        {
            // Preset captures need the fixed rate, one of two centers, a channelizer id naming
            // this channel, and every target offset by the channel's entry; channel 3 at center
            // 897437500 requires 896987500.
            if (profile is not
                {
                    IqRateHz: 2116800,
                    CenterHz: 897437500 or 936437500
                } || profile.ChannelizerId != $"cu8/preset:{channel}"
                || targets.Any(t => t.FrequencyHz != profile.CenterHz + ((int[])[-550000, -500000, -450000, 450000, 500000, 550000])[channel - 1]))
                throw new ArgumentException("Preset channelizer mismatch.");
            map = ReplaySampleMap.Preset();
            // Integer division: 4800 input samples give 100, while fewer than 48 give 0 and fail
            // the extent check below.
            expectedThrough = inputSamples / 48;
        }
        else
        {
            var frequency = targets[0].FrequencyHz;
            // Custom captures allow only channel 1 and one shared target frequency, and the
            // absolute offset plus 15000 must stay below half the rate, so at 240000 the offset
            // must be under 105000.
            if (channel != 1
                || targets.Any(t => t.FrequencyHz != frequency)
                || profile.ChannelizerId != $"wav/custom:{profile.IqRateHz}:{frequency - profile.CenterHz}"
                || Math.Abs(frequency - profile.CenterHz) + 15000 >= profile.IqRateHz / 2d)
                throw new ArgumentException("Custom channelizer mismatch.");
            map = ReplaySampleMap.Custom(checked((int)profile.IqRateHz));
            // At rate 240000, floor(240000/8/60000) is 0, so Math.Max lifts it to 1 and block is
            // 8.
            var block = 8 * Math.Max(1, (int)Math.Floor(profile.IqRateHz / 8d / 60000));
            // inputSamples / block is integer division, so only whole blocks count; 1000 samples
            // at 240000 give 1000 * 44100 / 240000 = 183.75, rounded up to 184.
            expectedThrough = (long)Math.Ceiling(inputSamples / block * (decimal)block * 44100 / profile.IqRateHz);
        }
        if (expectedThrough is < 1 or > 4000000000)
            throw new ArgumentException("Unsupported sample extent.");
    }

    /// <summary>Complete full-input hashing for the bound source.</summary>
    public void CompleteInput(long samples, string sha256, TimeSpan now)
    {
        // A mismatch does not return: the failure is recorded, yet the input is still marked
        // complete and Poll still runs.
        if (samples != inputSamples || sha256 != controller.Context.CaptureId) Fail("trial.input_identity_changed", now);
        inputComplete = true;
        Poll(now);
    }

    /// <summary>Preserve a decoder transport termination reason.</summary>
    public void TransportLost(string reason, TimeSpan now) => Fail("trial.transport: " + reason, now);

    /// <summary>
    /// Half-open overlap: an event spanning 100..200 does not touch a row scored from 200, because
    /// End must exceed ScoredStart.
    /// </summary>
    private static bool Overlaps(ReplaySupport support, Row r) =>
        support.Start < r.Measurement.ScoredEnd && support.End > r.Measurement.ScoredStart;
    private void Bind(RfObservationDescriptor d)
    {
        var profile = controller.Plan.Profile;
        // SingleOrDefault throws if more than one lane shares the channel; if none does it gives
        // null, which the check below rejects.
        var lane = d.Lanes.SingleOrDefault(l => l.Channel == channel);
        // The descriptor must be IQ-only, carry the profile's decoder hash and name the same file
        // as the constructor path, compared without regard to case. Its side label must match the
        // format and center, its rate and center must match, and every target must sit on the lane
        // frequency with its protocol listed in lowercase.
        if (d.Iq is not { } input || d.Sdr is not null || d.DecoderSha256 != profile.DecoderSha256
            || !Path.IsPathFullyQualified(input.File) || !string.Equals(Path.GetFullPath(input.File), path, StringComparison.OrdinalIgnoreCase)
            || input.Side != (controller.Context.Format == IqSampleFormat.Eight ? profile.CenterHz == 936437500 ? "bcp" : "mcp" : "custom")
            || input.Rate != profile.IqRateHz || input.CenterHz != profile.CenterHz
            || lane is null || profile.Targets.Value.Any(t => t.FrequencyHz != lane.FrequencyHz || !d.Protocols.Contains(t.Protocol.ToString().ToLowerInvariant())))
            throw new ArgumentException("Decoder/input/lane identity mismatch.");
        bound = true;
    }

    /// <summary>
    /// An event is applied once every plan step has a row, or when it ends within the newest row's
    /// scored window, so no later row can still claim it.
    /// </summary>
    private bool Ready(Event e) => (rows.Count == controller.Plan.Steps.Length)
        || (rows.Count > 0 && e.Support.End <= rows[^1].Measurement.ScoredEnd);

    private void Add(Event e)
    {
        // A full queue throws without changing rows or queued events.
        if (Ready(e)) Apply(e);
        else if (pending.Count == capacity) throw new InvalidOperationException("RF observations outpaced the trial consumer.");
        else pending.Add(e);
    }

    /// <summary>
    /// RemoveAll calls Apply on each ready event in queue order and keeps the rest queued.
    /// </summary>
    private void Flush() => pending.RemoveAll(e =>
    {
        if (!Ready(e)) return false;
        Apply(e);
        return true;
    });

    private void Apply(Event e)
    {
        // An event that straddles two steps is counted in each row it overlaps, as a boundary
        // event in both.
        foreach (var r in rows.Where(r => Overlaps(e.Support, r)))
        {
            var interior = e.Support.Start >= r.Measurement.ScoredStart
                && e.Support.End <= r.Measurement.ScoredEnd;
            if (e.Packet)
            {
                if (interior) r.Packets++;
                else r.BoundaryPackets++;
            }
            else
            {
                if (interior) r.Activities++;
                else r.BoundaryActivities++;
                // For activity events, Empty and Censored are counted whether or not the event is
                // interior.
                if (e.Empty) r.Empty++;
                if (e.Censored) r.Censored++;
            }
        }
    }

    private void Fail(string reason, TimeSpan now, bool stopController = true)
    {
        failure ??= reason;
        complete = false;
        pending.Clear();
        // Dropping the rows means a failed session never reports partial evidence.
        rows.Clear();
        // The controller is aborted with the stored first reason, which can differ from this
        // call's reason.
        if (stopController) controller.AbortObservation(failure, now);
    }

    /// <summary>Freeze verified evidence, failing closed on transport gaps.</summary>
    public SdrTrialObservationReport Snapshot()
    {
        // Precedence: this session's own failure, then a failed observation session's error or
        // default text, then any controller reason.
        var error = failure ?? (observations.State == RfObservationState.Failed
            ? observations.Error ?? "RF observations failed."
            : null) ?? controller.Reason;
        // Any error wins; otherwise Complete, then Running once Bind has succeeded, else
        // WaitingForDecoder.
        var state = error is not null ? RfObservationState.Failed : complete ? RfObservationState.Complete
            : bound ? RfObservationState.Running : RfObservationState.WaitingForDecoder;
        // Failed reports zero pending and no trials, even when the error came from observations or
        // the controller and rows still exist.
        return new(state, error, state == RfObservationState.Failed ? 0 : pending.Count,
            state == RfObservationState.Failed ? [] : [.. rows.Select(r => new SdrTrialEvidence(
                r.Measurement.Step.RunId, r.Measurement.Step.GainTenthDb,
                r.Measurement.ScoredStart, r.Measurement.ScoredEnd,
                r.Measurement.Iq.RailHitSamples, r.Packets, r.BoundaryPackets, r.Activities,
                r.BoundaryActivities,
                r.Empty, r.Censored, r.Settled))]);
    }
}

/// <summary>Immutable result of binding recorded RF to an active SDR trial.</summary>
public sealed record SdrTrialObservationReport(
    RfObservationState State,
    string? Error,
    int PendingObservations,
    ImmutableArray<SdrTrialEvidence> Trials)
{
    /// <summary>Always do not accept gain recommendations from this artifact.</summary>
    public string Mode => "recorded_iq_with_simulated_gain";
    /// <summary>Always recorded replay is non-comparison evidence.</summary>
    public bool ComparisonReady => false;
    /// <summary>Always do not infer independent samples from all recorded attempts.</summary>
    public int IndependentSamples => 0;
    /// <summary>Always unqualified by a recorded-IQ/simulated-gain loop.</summary>
    public string Qualification => "unqualified";
    /// <summary>Always no recorded-input measurement may substitute for hardware.</summary>
    public int? GainRecommendation => null;
    /// <summary>Always simulation records no firmware writes.</summary>
    public bool HardwareAccessed => false;
    /// <summary>Always the harness has no firmware gain readback truth.</summary>
    public bool RecordedGainKnown => false;
    /// <summary>Always simulated state cannot qualify live slop-bin attribution.</summary>
    public bool AdaptiveStateAttributionQualified => false;
}
