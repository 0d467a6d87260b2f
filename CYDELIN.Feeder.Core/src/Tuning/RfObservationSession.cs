/*
 * Receives decoder messages from a transport through Offer and CompleteAsync, queues them on a
 * bounded channel, and checks them one at a time on a background worker against the hello that
 * opened the run. Each normal frame must be followed at once by its packet copy on the same lane.
 * Packet, activity and progress records feed one RfStreamingAssociation per lane, and progress or
 * completion batches become results. Results and lane checkpoints share one lock and are read
 * through either TryRead or Drain, never both. Any violation moves the session to Failed, keeps
 * the first reason and discards all results.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;

namespace CYDELIN.Feeder.Core.Tuning;
/// <summary>One consumer-owned, non-blocking RF projection over an independent decoder transport.</summary>
public sealed class RfObservationSession {
    private readonly RfObservationOptions options;
    /// <summary>
    /// Each parsed message travels with its raw JSON text, which the worker parses again to check
    /// fields directly and reject duplicate keys.
    /// </summary>
    private readonly Channel<(DecoderMessage Message, string Raw)> input;
    /// <summary>
    /// Published results wait here until TryRead or Drain takes them; the queue is bounded by
    /// ResultCapacity and cleared on failure.
    /// </summary>
    private readonly Queue<RfObservationResult> results = new();
    private readonly object resultGate = new();
    /// <summary>
    /// Holds the latest checkpoint per channel, replaced on every progress or complete record.
    /// Drain returns these checkpoints but never clears them.
    /// </summary>
    private readonly Dictionary<int, RfLaneProgress> checkpoints = [];
    /// <summary>
    /// A lane is added only by its begin record and is never removed.
    /// </summary>
    private readonly Dictionary<int, Lane> lanes = [];
    /// <summary>
    /// readerMode is 1 once TryRead is used and 2 once Drain is used; drainOwner is the first
    /// drainer. All three are guarded by resultGate.
    /// </summary>
    private RfObservationDescriptor? descriptor; int readerMode; object? drainOwner;
    /// <summary>
    /// exitCode and killed are written by CompleteAsync before input completes, and the worker
    /// reads them only after its read loop ends. sequence is the next expected envelope number,
    /// starting at 0. pendingFrame holds a normal frame until its packet copy arrives.
    /// </summary>
    private readonly Task worker; private HelloMessage? hello; private FrameMessage? pendingFrame; private bool bye; private long sequence, packets, activities, normalFrames; private int state, finished; private string? error, run; private int? exitCode; private bool killed;
    public Guid Id { get; } = Guid.NewGuid();
    public RfObservationState State => (RfObservationState)Volatile.Read(in state);
    public string? Error => Volatile.Read(in error);
    public string? Run => Volatile.Read(in run);
    public long Packets => Interlocked.Read(in packets);
    public long Activities => Interlocked.Read(in activities);
    public Task Completion => worker;
    /// <summary>Number of immutable results retained and not yet drained.</summary>
    public int PendingResults { get { lock (resultGate) return State is RfObservationState.Failed ? 0 : results.Count; } }
    internal RfObservationSession(RfObservationOptions options, Task? workerReady = null) {
        // All bounds are validated before the worker or transport callbacks can use them.
        options.Validate(); this.options = options;
        // The input edge is bounded: production never blocks, and an overflow fails the session instead of queueing without limit.
        input = Channel.CreateBounded<(DecoderMessage, string)>(new BoundedChannelOptions(options.InputCapacity) { SingleReader = true, SingleWriter = true, AllowSynchronousContinuations = false, FullMode = BoundedChannelFullMode.Wait });
        // Waits for workerReady before reading. Records that arrive after a failure are read but
        // skipped. Eos needs an accepted bye and an exit code of 0 without a kill, and is reached
        // only from Active. Any exception becomes Fail. The finally block closes and empties the
        // channel, and on failure also fails every lane's join.
        worker = Task.Run(async () => { try { if (workerReady != null) await workerReady.ConfigureAwait(false); await foreach (var item in input.Reader.ReadAllAsync().ConfigureAwait(false)) if (State != RfObservationState.Failed) Process(item.Message, item.Raw); if (State == RfObservationState.Failed) return; Require(bye && exitCode is 0 && !killed, "Missing healthy completion or successful process exit."); Interlocked.CompareExchange(ref state, (int)RfObservationState.Eos, (int)RfObservationState.Active); } catch (Exception exception) { Fail("RF observations invalid: " + exception.Message); } finally { input.Writer.TryComplete(); while (input.Reader.TryRead(out _)) { } if (State == RfObservationState.Failed) foreach (Lane lane in lanes.Values) lane.Join.Fail(); } });
    }
    /// <summary>
    /// Returns false once the session has failed. Writing never waits: a full channel or a raw
    /// record longer than 65,536 characters fails the whole session.
    /// </summary>
    internal bool Offer(DecoderMessage message, string raw) {
        if (State == RfObservationState.Failed) return false;
        // Output that arrives after CompleteAsync has begun is itself a failure.
        if (Volatile.Read(in finished) != 0) { Fail("Output after transport completion."); return false; }
        if (raw.Length > 65536 || !input.Writer.TryWrite((message, raw))) { Fail("RF observation input overflow or oversized record."); return false; }
        return true;
    }
    /// <summary>
    /// Only the first call records the exit status and closes input. Every call waits for the
    /// worker to finish what was already queued.
    /// </summary>
    internal async Task CompleteAsync(int? code, bool wasKilled) {
        if (Interlocked.Exchange(ref finished, 1) == 0) { exitCode = code; killed = wasKilled; input.Writer.TryComplete(); }
        await worker.ConfigureAwait(false);
    }
    /// <summary>
    /// Keeps the first reason, because error is set only while null. It always forces Failed and
    /// closes input. It can run while resultGate is held because the lock is reentrant.
    /// </summary>
    internal void Fail(string reason) { Interlocked.CompareExchange(ref error, reason, null); Interlocked.Exchange(ref state, (int)RfObservationState.Failed); input.Writer.TryComplete(); lock (resultGate) results.Clear(); }
    /// <summary>Dequeues one immutable projection result.</summary>
    public bool TryRead(out RfObservationResult? result) { lock (resultGate) { Reader(1); result = null; return State != RfObservationState.Failed && results.TryDequeue(out result); } }
    /// <summary>Returns every immutable result together with the descriptor and lane checkpoints.</summary>
    internal RfObservationDrain Drain(object? owner = null) {
        lock (resultGate) {
            // The same owner may drain repeatedly. A null owner stands for the session itself, so
            // mixing null with an explicit owner counts as a change of consumer.
            Reader(2); owner ??= this; if (drainOwner != null && drainOwner != owner) { Fail("RF observation consumer changed."); throw new InvalidOperationException("RF observations already belong to another trial consumer."); } drainOwner = owner;
            // State is read once so the reported state, results and checkpoints agree. Checkpoints
            // are ordered by channel and survive the drain; only results are removed.
            var terminal = State; var terminalResults = terminal is RfObservationState.Failed ? [] : results.ToImmutableArray(); var terminalCheckpoints = terminal is RfObservationState.Failed ? [] : checkpoints.Values.OrderBy(l => l.Channel).ToImmutableArray(); var drain = new RfObservationDrain(Id, terminal, Error, descriptor, terminalCheckpoints, terminalResults); results.Clear(); return drain;
        }
    }
    /// <summary>
    /// Fixes the consumer API on first use. For example, TryRead sets mode 1, so a later Drain
    /// asking for mode 2 fails the session and throws.
    /// </summary>
    private void Reader(int mode) { if (readerMode != 0 && readerMode != mode) { Fail("RF observation consumer changed."); throw new InvalidOperationException("Use one RF observation consumer API for the entire session."); } readerMode = mode; }
    private void Publish(int channel, Lane lane, RfAssociationBatch batch) {
        lock (resultGate) {
            if (State == RfObservationState.Failed) return;
            // The checkpoint is updated before the empty-batch check, so a progress record that
            // brings no data still advances it.
            checkpoints[channel] = new(channel, lane.Through, lane.Join.ReleaseFloor, lane.Join.State == RfStreamState.Completed);
            if (batch.Activities.IsEmpty && batch.UnassociatedPackets.IsEmpty && batch.SettledPackets.IsEmpty) return;
            // An unconsumed backlog throws inside the worker and fails the session instead of
            // dropping results. Each result carries the join's watermark at publish time.
            Require(results.Count < options.ResultCapacity, "RF observation results were not consumed."); results.Enqueue(new(Id, channel, lane.Join.Watermark, batch));
        }
    }
    /// <summary>
    /// Either updates run state or throws, and the worker turns a throw into Fail. Every message
    /// except hello needs a prior hello.
    /// </summary>
    private void Process(DecoderMessage message, string raw) {
        // Bye is terminal: no later output reenters this session.
        Require(!bye, "Output after bye.");
        // Parsing rejects nesting deeper than 16 and duplicate keys; the document is disposed when
        // the method returns.
        using var document = Parse(raw);
        var root = document.RootElement;
        if (message is HelloMessage hello) {
            // Hello is accepted once and needs 44100 Hz, an SDR or IQ source, one to six lanes,
            // and protocols of exactly cydelin then ares, or cydelin alone. Its report must count zero
            // records. The descriptor is set under resultGate because Drain reads it.
            Require(this.hello == null && hello.SampleRate == 44100 && (hello.Sdr != null || hello.Iq != null) && hello.Lanes is [_] or [_, _] or [_, _, _] or [_, _, _, _] or [_, _, _, _, _] or [_, _, _, _, _, _] && (hello.Protocols.SequenceEqual(["cydelin", "ares"]) || hello.Protocols.SequenceEqual(["cydelin"])), "Unsupported RF hello."); Report(root, "active"); this.hello = hello; Volatile.Write(ref run, hello.Run); lock (resultGate) descriptor = new(hello.Run, hello.ExeSha256, hello.Iq, hello.Sdr, [.. hello.Lanes], [.. hello.Protocols]);
            Interlocked.CompareExchange(ref state, (int)RfObservationState.Active, (int)RfObservationState.Configured); return;
        }
        if (message is RfObservationMessage) { Require(this.hello != null, "Observation before hello."); Observation(root); return; }
        // A tuning envelope changes nothing. It is only checked to belong to this run and not to
        // fall between a frame and its copy.
        if (message is SdrTuningMessage tuning) { Require(this.hello != null && pendingFrame == null && tuning.Run == this.hello.Run, "Tuning envelope is outside its decoder run or packet pair."); return; }
        // A missing channel is read as 0. Every other message requires pendingFrame to be null, so
        // only the packet copy may come next.
        if (message is FrameMessage frame) { Require(this.hello != null && pendingFrame == null && lanes.TryGetValue(frame.Channel.GetValueOrDefault(), out var lane) && lane.Join.State == RfStreamState.Running, "Unmatched normal frame or unknown lane."); pendingFrame = frame; normalFrames++; return; }
        if (message is StatusMessage status) {
            // Status requires zero stage failures globally and per lane, active lane stages,
            // lossless capture, and a producer report that is still active and counts every
            // envelope consumed.
            Require(this.hello != null && pendingFrame == null, "Status before hello or packet copy."); RawHealth(root, status: true); Report(root, "active"); Health(status.Capture, status.StageFailures, status.SaveError, status.ArchiveError, status.OutputDropped, status.Lanes); Require(status.Stages.All(st => st.Active), "Decoder stage failed."); return;
        }
        if (message is ByeMessage tail) {
            // Every declared lane must be completed at exactly the bye's sample count. For
            // example, after 3 accepted copies the bye's four source counts must sum to 3, and
            // exactly 3 normal frames must have been seen. Health has already matched the lane
            // channels, so the per-lane lookup succeeds.
            Require(this.hello != null && pendingFrame == null && lanes.Count == this.hello.Lanes.Count && lanes.Values.All(l => l.Join.State == RfStreamState.Completed && l.Through == tail.Samples), "Incomplete lane coverage."); RawHealth(root, status: false); Report(root, "completed"); Health(tail.Capture, tail.StageFailures, tail.SaveError, tail.ArchiveError, tail.OutputDropped, tail.Lanes); Require(tail.Reason is "end of input" or "stdin closed", "Decoder ended unhealthily."); Require(Count(tail.Frames) == packets && normalFrames == packets, "Packet count mismatch."); foreach (var report in tail.Lanes) Require(Count(report.Frames) == lanes[report.Channel].Packets, "Lane packet count mismatch."); bye = true; return;
        }
        throw new FormatException("Unexpected decoder message in RF session.");
    }
    private void Observation(JsonElement root) {
        // Envelopes must be numbered contiguously from 0, and the checked increment throws instead
        // of wrapping.
        Require(Text(root, "type") == "rf_observation" && Integer(root, "v") == 1 && Text(root, "run") == hello!.Run && Integer(root, "sequence") == sequence, "RF envelope sequence or run mismatch."); sequence = checked(sequence + 1);
        // If hello declares the same channel twice, SingleOrDefault throws, which also fails the
        // session.
        var channel = checked((int)Integer(root, "channel")); var declaration = hello!.Lanes.SingleOrDefault(l => l.Channel == channel) ?? throw new FormatException("Undeclared RF lane."); var record = root.GetProperty("record");
        // Begin opens a lane once. It must restate the declared frequency, 44100 Hz, a 27.5-sample
        // packet delay, the unqualified state, zero independent samples and the hello protocols in
        // order.
        if (Text(record, "type") == "begin") { Require(pendingFrame == null && !lanes.ContainsKey(channel) && Integer(record, "frequency_hz") == declaration.FrequencyHz && Integer(record, "sample_rate_hz") == 44100 && Number(record, "packet_delay_samples") == 27.5 && Text(record, "qualification") == "unqualified" && Integer(record, "independent_samples") == 0 && record.GetProperty("protocols").EnumerateArray().Select(p => p.GetString()).SequenceEqual(hello.Protocols), "Invalid RF lane begin."); Policy(record.GetProperty("policy")); lanes.Add(channel, new Lane(new RfAssociationContext(hello.Run, $"decoder-lane:{channel}", declaration.FrequencyHz, 44100), options.AssociationCapacity)); return; }
        // Begin takes no lane sequence number, so the first later record on a lane is number 1.
        Require(lanes.TryGetValue(channel, out var lane), "RF lane has not begun."); long laneSequence = ++lane.Sequence; var context = lane.Context;
        switch (Text(record, "type")) {
            case "packet":
                var protocol = Text(record, "protocol"); var hex = Text(record, "hex"); var start = Number(record, "start_sample"); var end = Number(record, "end_sample");
                // The frame's hex must already be lowercase. Sample positions move back by 27.5,
                // with the start clamped at 0, and are compared exactly. For example, a frame
                // spanning 100 to 500 needs a copy spanning 72.5 to 472.5, and a frame starting at
                // 10 needs a start of 0.
                Require(hello.Protocols.Contains(protocol) && pendingFrame is { } copy && copy.Channel.GetValueOrDefault() == channel && copy.Protocol == protocol && copy.Hex == hex.ToLowerInvariant() && Math.Max(0, copy.StartSample - 27.5) == start && copy.EndSample - 27.5 == end, "Packet does not match normal delivery.");
                // Any protocol other than cydelin maps to Ares. The hex is passed on as received, not
                // lowercased.
                lane.Join.PushPacket(laneSequence, new RfPacketObservation(context, protocol == "cydelin" ? ReceptionProtocol.Cydelin : ReceptionProtocol.Ares, hex, start, end)); pendingFrame = null; lane.Packets++; Interlocked.Increment(ref packets); break;
            case "activity":
                Require(pendingFrame == null, "Missing packet copy.");
                // The record's id becomes the activity's Id.
                lane.Join.PushActivity(laneSequence, new RfActivityObservation(context, Integer(record, "reference_epoch"), Integer(record, "id"), Number(record, "start_sample"), Number(record, "end_sample"), record.GetProperty("left_censored").GetBoolean(), record.GetProperty("right_censored").GetBoolean())); Interlocked.Increment(ref activities); break;
            case "progress": case "complete": Require(pendingFrame == null, "Missing packet copy.");
                var through = Integer(record, "through_sample");
                // Progress passes separate packet and activity start floors to Advance, while
                // complete closes the join. Both kinds of batch are published.
                var batch = Text(record, "type") == "progress" ? lane.Join.Advance(laneSequence, context, Number(record, "packet_start_floor"), Number(record, "activity_start_floor"), through) : lane.Join.Complete(laneSequence, context, through); lane.Through = through; Publish(channel, lane, batch); break;
            default: throw new FormatException("Unsupported RF record.");
        }
    }
    /// <summary>
    /// Sequence numbers a lane's records after begin, Packets feeds the bye count check, and
    /// Through is the last through sample reached.
    /// </summary>
    private sealed class Lane { public readonly RfAssociationContext Context; public readonly RfStreamingAssociation Join; public long Sequence, Packets; public double Through; public Lane(RfAssociationContext context, int capacity) { Context = context; Join = new(context, capacity); } }
    /// <summary>
    /// The producer's self-report must name the expected state, count exactly the envelopes
    /// consumed, and give a null reason.
    /// </summary>
    private void Report(JsonElement root, string expected) { var report = root.GetProperty("rf_observations"); Require(Text(report, "format") == "rf-live/1" && Text(report, "state") == expected && Integer(report, "records") == sequence && report.GetProperty("reason").ValueKind == JsonValueKind.Null, "RF producer failed or report count mismatch."); }
    /// <summary>
    /// Checks the top level and each lane. Each declared stage must show zero failures, and in
    /// status lane reports it must also be active. Each frame source counter must be a valid count,
    /// though its value is unused. The ares stage and source are required only with ares.
    /// </summary>
    private void RawHealth(JsonElement root, bool status) { string[] stages = hello!.Protocols.Contains("ares") ? ["equalizer", "union", "ldx", "ares"] : ["equalizer", "union", "ldx"]; string[] sources = hello.Protocols.Contains("ares") ? ["raw", "equalized", "ldx", "ares"] : ["raw", "equalized", "ldx"]; void Check(JsonElement report, bool lane) { foreach (var stage in stages) { Require(Counter(report, "stage_failures", stage) == 0, $"{stage.ToUpperInvariant()} failed."); if (status && lane) Require(report.GetProperty("stages").TryGetProperty(stage, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() == "active", $"Missing or failed {stage.ToUpperInvariant()} stage health."); } foreach (var source in sources) Counter(report, "frames", source); } Check(root, false); foreach (var report in root.GetProperty("lanes").EnumerateArray()) Check(report, true); }
    /// <summary>
    /// The count is returned only when present, numeric, within long range and not negative.
    /// </summary>
    private static long Counter(JsonElement report, string group, string name) { Require(report.GetProperty(group).TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var count) && count >= 0, $"Missing or invalid {name.ToUpperInvariant()} {group} count."); return value.GetInt64(); }
    /// <summary>
    /// Lane reports are compared to the declared channels as sorted lists, so their order does not
    /// matter but a missing or extra channel does.
    /// </summary>
    private void Health(CaptureHealth capture, StageCounts stages, string? save, string? archive, long dropped, IReadOnlyList<LaneStatus>? reports) { Require(capture.Gaps == 0 && capture.LostSamples == 0 && capture.QueueDrops == 0 && dropped == 0 && save == null && archive == null && Healthy(stages), "Decoder or capture failed."); Require(reports != null && reports.Count == hello!.Lanes.Count && reports.Select(l => l.Channel).Order().SequenceEqual(hello.Lanes.Select(l => l.Channel).Order()), "Lane health is missing."); foreach (var lane in reports!) Require(Healthy(lane.StageFailures) && lane.SaveError == null && lane.ArchiveError == null && lane.Stages.All(d => d.Active), "Lane failed."); }
    private static bool Healthy(StageCounts stages) => stages.Equalizer == 0 && stages.Union == 0 && stages.Ldx == 0 && stages.Ares == 0;
    /// <summary>
    /// Negative counts are rejected before summing, and the checked sum throws instead of wrapping.
    /// </summary>
    private static long Count(SourceCounts source) { Require(source.Raw >= 0 && source.Equalized >= 0 && source.Ldx >= 0 && source.Ares >= 0, "Invalid frame count."); return checked(source.Raw + source.Equalized + source.Ldx + source.Ares); }
    /// <summary>
    /// The activity enter threshold must be strictly above the exit threshold, and max_shape must
    /// be at least min_shape.
    /// </summary>
    private static void Policy(JsonElement policy) { var noise = policy.GetProperty("noise"); var activity = policy.GetProperty("activity"); Require(Integer(noise, "block_windows") > 0 && Integer(noise, "stable_blocks") > 0 && Integer(noise, "max_age_windows") > 0 && Number(noise, "min_shape") > 0 && Number(noise, "max_shape") >= Number(noise, "min_shape") && Number(noise, "max_spread_db") >= 0 && Number(noise, "max_change_db") >= 0 && Number(activity, "enter_db") > Number(activity, "exit_db") && Integer(activity, "min_on") > 0 && Integer(activity, "quiet") > 0 && Integer(activity, "max_windows") > 0, "Invalid RF policy."); }
    /// <summary>
    /// If the key check fails, the document is disposed before the exception is rethrown.
    /// </summary>
    private static JsonDocument Parse(string text) { var document = JsonDocument.Parse(text, new() { MaxDepth = 16 }); try { Keys(document.RootElement); return document; } catch { document.Dispose(); throw; } }
    /// <summary>
    /// Names are compared ordinally within each object; the same name may appear in different
    /// objects.
    /// </summary>
    private static void Keys(JsonElement value) { if (value.ValueKind == JsonValueKind.Object) { HashSet<string> names = new(StringComparer.Ordinal); foreach (var property in value.EnumerateObject()) { Require(names.Add(property.Name), "Duplicate JSON field."); Keys(property.Value); } } else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) Keys(item); }
    private static string Text(JsonElement e, string key) => e.GetProperty(key).GetString() ?? throw new FormatException("Null " + key);
    /// <summary>
    /// GetInt64 throws for a non-number or a non-integer, so such a field fails the session.
    /// </summary>
    private static long Integer(JsonElement e, string key) => e.GetProperty(key).GetInt64();
    private static double Number(JsonElement e, string key) { double value = e.GetProperty(key).GetDouble(); Require(double.IsFinite(value), "Nonfinite number."); return value; }
    /// <summary>
    /// Every check throws FormatException, which the worker turns into a failed session prefixed
    /// with its message.
    /// </summary>
    private static void Require(bool ok, string error) { if (!ok) throw new FormatException(error); }
}
