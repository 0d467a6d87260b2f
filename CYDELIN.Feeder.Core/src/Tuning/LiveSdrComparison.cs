/*
 * Drives a timed state machine for one live gain comparison. Start claims the receiver. Each
 * acknowledged gain then settles for Guard and is observed for Observation. A health report moves
 * it to the next planned gain, and a close request restores the baseline at the end. Receiver
 * identity, health reports and control receipts arrive as JSON elements, are validated strictly,
 * and move the shared state string forward. Outgoing requests are serialized into a queue that
 * callers empty with DrainCommands. Any rejected input throws FormatException, while timeouts and
 * faults go through Fail.
 */
using System.Text.Json;
using System.Linq;

namespace CYDELIN.Feeder.Core.Tuning;

public sealed class LiveSdrComparison
{
    /// <summary>
    /// Each period lasts at least 32 seconds after its gain is acknowledged: 2 seconds of settling,
    /// then 30 of observing.
    /// </summary>
    public static readonly TimeSpan Guard = TimeSpan.FromSeconds(2), Observation = TimeSpan.FromSeconds(30);
    readonly string serial, decoderHash, lease; readonly List<string> commands = []; readonly List<LiveSdrPeriod> periods = [];
    readonly List<int> plan = [];
    Dictionary<string, int> counts = [];
    string state = "Waiting", detail = "Waiting for receiver identity and healthy capture.", run = "", failure;
    /// <summary>
    /// Gains are printed divided by ten as dB, so 496 displays as 49.6 dB. revision counts
    /// acknowledged gain changes, and id numbers each set request.
    /// </summary>
    int baseline, gain, ifIndex, revision, id, requestedGain, step;
    /// <summary>
    /// samples starts at -1 so that a first report of zero samples still passes the
    /// strictly-increasing check.
    /// </summary>
    long sequence, heartbeat, samples = -1;
    bool helloEvent, started, restored, rfRestored, cancelled;
    TimeSpan last = TimeSpan.Zero, health = TimeSpan.MinValue, began, due, nextBeat;
    public LiveSdrComparison(string serial, string expectedHash, string lease) { this.serial = serial; decoderHash = expectedHash; this.lease = lease; }
    public LiveSdrSnapshot Snapshot => new(state, detail, restored, [.. periods]);
    /// <summary>
    /// Returns queued commands in send order and empties the queue, so each command is handed out
    /// once.
    /// </summary>
    public IReadOnlyList<string> DrainCommands() { var r = commands.ToArray(); commands.Clear(); return r; }
    void Send(object command) => commands.Add(JsonSerializer.Serialize(command));
    static JsonElement Get(JsonElement e, string name) => e.GetProperty(name);
    static string Text(JsonElement e, string name) => Get(e, name).GetString() ?? throw new FormatException(name);
    static int Int(JsonElement e, string name) => Get(e, name).GetInt32();
    static long Long(JsonElement e, string name) => Get(e, name).GetInt64();
    static bool Bool(JsonElement e, string name) => Get(e, name).GetBoolean();
    static bool Null(JsonElement e, string name) => Get(e, name).ValueKind == JsonValueKind.Null;
    static void Require(bool ok, string reason) { if (!ok) throw new FormatException(reason); }
    bool SameIf(JsonElement e) => Bool(e, "automatic") && Int(e, "index") == ifIndex;
    /// <summary>
    /// Start does nothing until a health report has made the state Ready, and that report must be
    /// at most 15 seconds old. The open request carries the baseline gain, and the receiver has 5
    /// seconds to answer with a claim receipt.
    /// </summary>
    public void Start(TimeSpan now) { Advance(now); if (state != "Ready") return; if (now - health > TimeSpan.FromSeconds(15)) { detail = "Waiting for fresh healthy capture."; return; } started = true; began = now; nextBeat = now + TimeSpan.FromMilliseconds(500); state = "Opening"; detail = "Claiming the running receiver for one comparison."; due = now + TimeSpan.FromSeconds(5); Send(new { kind = "open", serial, lease, expected_gain = baseline, timeout_ms = 3000 }); }
    public void Cancel(TimeSpan now) { if (!Snapshot.Active) return; cancelled = true; Restore(now); }
    /// <summary>
    /// failure keeps the first reason only. After a comparison has been started, failing triggers
    /// restoration instead of ending at once, and the state becomes Failed when the restored
    /// receipt arrives.
    /// </summary>
    public void Fail(string reason, TimeSpan now) { failure ??= reason; if (state is "Completed" or "Failed") { state = "Failed"; detail = reason + (restored ? " Original gain was restored." : ""); return; } if (started) { Restore(now); return; } state = "Failed"; detail = reason; }
    /// <summary>
    /// Called when the receiver stops. If it stops before the comparison finishes, the restoration
    /// cannot be confirmed.
    /// </summary>
    public void End(TimeSpan now) { if (Snapshot.Active || state is "Waiting" or "Ready") { failure ??= "Receiver ended during the comparison."; state = "Failed"; detail = failure + " Restoration unconfirmed."; } }
    /// <summary>
    /// Repeated calls while restoring send no second close request. The restored receipt must
    /// arrive within 8 seconds.
    /// </summary>
    void Restore(TimeSpan now) { if (state == "Restoring") return; state = "Restoring"; detail = "Restoring the original gain; reception continues."; due = now + TimeSpan.FromSeconds(8); Send(new { kind = "close", lease }); }
    public void Advance(TimeSpan now)
    {
        // Time must never go backwards. The failure is stamped with the last accepted time.
        if (now < last) { Fail("Comparison clock moved backwards.", last); return; } last = now; if (!Snapshot.Active) return;
        // While restoring, only the 8-second deadline is checked. No heartbeats are sent.
        if (state == "Restoring") { if (now >= due) { state = "Failed"; detail = (failure ?? "Comparison ended.") + " Restoration unconfirmed."; } return; }
        // The whole comparison is capped at 570 seconds from Start.
        if (now - began >= TimeSpan.FromSeconds(570)) { Fail("Comparison time limit reached.", now); return; }
        if (now - health > TimeSpan.FromSeconds(15)) { Fail("Capture status is stale.", now); return; }
        // While active, a lease heartbeat goes out at least every 500 ms, with a sequence number
        // that rises by one each time.
        if (now >= nextBeat) { Send(new { kind = "heartbeat", lease, sequence = ++heartbeat }); nextBeat = now + TimeSpan.FromMilliseconds(500); }
        if (state is "Opening" or "Setting") { if (now >= due) Fail("Receiver did not acknowledge gain control.", now); return; }
        // The deadline is extended from the old deadline rather than from now, so a late Advance
        // does not lengthen observation.
        if (state == "Settling" && now >= due) { state = "Observing"; due += Observation; detail = $"Period {step + 1}/{plan.Count}: observing {gain / 10.0:0.0} dB."; }
        // Checking waits for the next health report, which records the period and moves on.
        if (state == "Observing" && now >= due) { state = "Checking"; detail = "Checking capture health before accepting this period."; }
    }
    /// <summary>
    /// Takes one decoder output line at its arrival time. Time is judged first, as in Advance; a
    /// line stamped before the last accepted time fails the comparison and is not read. Frames are
    /// counted per protocol only while a period is observing.
    /// </summary>
    public void Accept(string line, TimeSpan at)
    {
        Advance(at); if (at < last) return;
        using var document = JsonDocument.Parse(line); var r = document.RootElement;
        switch (Text(r, "type"))
        {
            case "hello": Hello(r); break;
            case "status": Health(r, at); break;
            case "rtl_control": Control(Get(r, "event"), at); break;
            case "frame": if (state == "Observing") { var protocol = r.TryGetProperty("protocol", out var p) ? p.GetString() ?? "cydelin" : "cydelin"; counts[protocol] = counts.GetValueOrDefault(protocol) + 1; } break;
            default: throw new FormatException("Unexpected decoder output: " + Text(r, "type"));
        }
    }
    void Hello(JsonElement r)
    {
        // Accepted once only. The decoder hash is compared without regard to case, and the serial
        // must match.
        Require(run.Length == 0, "Duplicate startup identity."); Require(Text(r, "exe_sha256").Equals(decoderHash, StringComparison.OrdinalIgnoreCase), "Experimental decoder hash mismatch."); Require(Text(Get(Get(r, "input"), "sdr"), "serial") == serial, "Receiver serial mismatch.");
        // The receiver must report live field control, manual RF gain without digital AGC, and
        // automatic IF at an index from 0 to 15. It must also have no errors and an unused control
        // session at revision 0.
        var rc = Get(r, "rtl_control"); Require(Text(rc, "format") == "rtl-live-control/2" && Text(rc, "mode") == "live_field", "Live field control is unavailable."); Require(Text(rc, "serial") == serial && Text(rc, "rf_gain_mode") == "manual" && !Bool(rc, "digital_agc_enabled"), "Manual RF control is unavailable."); Require(!Bool(rc, "physical_boundary_qualified") && Bool(rc, "if_control_supported"), "IF state is unavailable."); var baselineIf = Get(rc, "if_baseline"); ifIndex = Int(baselineIf, "index"); Require(ifIndex is >= 0 and <= 15 && SameIf(baselineIf) && SameIf(Get(rc, "if_gain")), "Automatic IF is required."); Require(Int(rc, "if_read_result") == 0 && Null(rc, "if_read_error") && Null(rc, "error") && Null(rc, "terminal_error"), "Receiver reported a control error."); Require(!Bool(rc, "retired") && !Bool(rc, "finished") && Int(rc, "revision") == 0, "Control session already used.");
        baseline = gain = Int(rc, "baseline"); Require(gain != 0 && Int(rc, "gain") == gain, "Invalid RF baseline.");
        // The gain table must hold 2 to 256 distinct values, each between -1000 and 1000.
        var table = Get(rc, "gains").EnumerateArray().Select(x => x.GetInt32()).ToArray(); Require(table.Length is >= 2 and <= 256 && table.Distinct().Count() == table.Length && table.All(x => x is >= -1000 and <= 1000), "Invalid RF gain table.");
        table = table.Where(x => x != 0).Order().ToArray(); int index = Array.IndexOf(table, baseline); Require(index >= 0, "Baseline is not in the gain table.");
        // Zero is dropped and the table is sorted, and the neighbors are the entries just below
        // and above the baseline. With neighbors a < b, the plan is B, a, B, b, B, b, B, a, B, a,
        // B, b, B, which is 13 periods. With one neighbor it is 7.
        var neighbors = table.Where((_, i) => Math.Abs(i - index) == 1).ToArray(); Require(neighbors.Length != 0, "No neighboring manual RF gain."); plan.Add(baseline); for (int cycle = 0; cycle < 3; cycle++) foreach (var value in cycle % 2 == 0 ? neighbors : neighbors.Reverse()) { plan.Add(value); plan.Add(baseline); }
        run = Text(r, "run"); Require(run.Length > 0, "Empty run identity.");
    }
    void Health(JsonElement r, TimeSpan now)
    {
        // Any loss counter above zero, missing blocks, dropped output, or a sample count that does
        // not increase rejects the report.
        var c = Get(r, "capture"); foreach (var name in new[] { "gaps", "lost_samples", "starved", "queue_drops" }) Require(Long(c, name) == 0, "Capture loss: " + name); Require(Long(c, "blocks") > 0 && Long(r, "output_dropped") == 0, "Capture or output is incomplete."); var s = Long(r, "samples"); Require(s > samples, "Capture samples stopped advancing."); samples = s;
        // Stages may appear at the top level, per lane, or both.
        if (r.TryGetProperty("stages", out var stages)) CheckStages(stages); if (r.TryGetProperty("lanes", out var lanes)) foreach (var lane in lanes.EnumerateArray()) CheckStages(Get(lane, "stages"));
        var ctl = Get(r, "rtl_control"); Require(Text(ctl, "format") == "rtl-live-control/2" && Text(ctl, "serial") == serial && !Bool(ctl, "physical_boundary_qualified"), "Control identity changed."); Require(Null(ctl, "error") && Null(ctl, "terminal_error") && Null(ctl, "if_read_error") && Int(ctl, "if_read_result") == 0 && SameIf(Get(ctl, "if_gain")), "Control or IF state failed.");
        // While setting or restoring, gain and revision may legitimately be in flight, so they are
        // only compared in the other states.
        if (state is not ("Restoring" or "Setting")) Require(Int(ctl, "gain") == gain && Int(ctl, "revision") == revision && !Bool(ctl, "retired"), "RF control changed unexpectedly.");
        health = now;
        // Readiness needs a control hello and a healthy report before Start.
        if (!started && helloEvent) { state = "Ready"; detail = $"Ready to compare RF gain near {baseline / 10.0:0.0} dB. Automatic IF stays enabled."; }
        if (state != "Checking") return;
        // The period keeps a copy of counts, because BeginPeriod later replaces it. After the last
        // planned period, restoration begins.
        periods.Add(new(step + 1, gain, gain == baseline, new Dictionary<string, int>(counts))); step++; if (step == plan.Count) { Restore(now); return; }
        // The set request names the current revision and gain, so the receiver can refuse a change
        // based on stale state.
        requestedGain = plan[step]; state = "Setting"; due = now + TimeSpan.FromSeconds(5); Send(new { kind = "set", lease, id = ++id, expected_revision = revision, expected_gain = gain, gain = requestedGain });
    }
    static void CheckStages(JsonElement stages)
    {
        if (stages.ValueKind == JsonValueKind.Null) return;
        // Object-form stages must all read "active". In array form, a present failed_reason must
        // be null and a present active flag must be true.
        if (stages.ValueKind == JsonValueKind.Object) foreach (var property in stages.EnumerateObject()) Require(property.Value.ValueKind == JsonValueKind.String && property.Value.GetString() == "active", "Decoder stage failed: " + property.Name);
        else foreach (var item in stages.EnumerateArray()) { if (item.TryGetProperty("failed_reason", out var failed)) Require(failed.ValueKind == JsonValueKind.Null, "Decoder stage failed."); if (item.TryGetProperty("active", out var active)) Require(active.GetBoolean(), "Decoder stage inactive."); }
    }
    void Control(JsonElement e, TimeSpan now)
    {
        // Control events must arrive with sequences 1, 2, 3 and so on, with no gaps or repeats.
        Require(Text(e, "serial") == serial && Long(e, "sequence") == sequence + 1, "Control sequence or serial mismatch."); sequence++; Require(Long(e, "observed_after") >= Long(e, "observed_before"), "Invalid control observation."); var kind = Text(e, "kind");
        // The hello must be the first event and must come before Start. It needs no lease.
        if (kind == "hello") { Require(!helloEvent && sequence == 1 && !started, "Duplicate control hello."); helloEvent = true; return; }
        Require(started && Text(e, "lease") == lease, "Control lease mismatch.");
        if (kind == "fault" || !Null(e, "code")) { Fail("Receiver control fault: " + Get(e, "code").ToString(), now); return; }
        Require(Int(e, "if_read_result") == 0 && SameIf(Get(e, "if_reported")), "Automatic IF changed or could not be read.");
        // A claim receipt reports revision 0 at the baseline. It starts the first period unless
        // restoration has already begun.
        if (kind == "claimed") { Require(state is "Opening" or "Restoring" && Int(e, "revision") == 0 && Int(e, "reported") == baseline, "Invalid claim receipt."); if (state != "Restoring") BeginPeriod(now); return; }
        // A gain receipt must answer the latest set id and raise the revision by exactly one. It
        // must also report the requested gain with setter result 0 and prepare result 1.
        if (kind == "gain") { Require(state is "Setting" or "Restoring" && Int(e, "id") == id && Int(e, "revision") == revision + 1 && Int(e, "requested") == requestedGain && Int(e, "reported") == requestedGain && Int(e, "setter_result") == 0 && Int(e, "prepare_result") == 1, "Invalid gain receipt."); revision++; gain = requestedGain; if (state != "Restoring") BeginPeriod(now); return; }
        // RF restoration must be confirmed before the final restored event is accepted.
        if (kind == "rf_restored") { Require(state == "Restoring" && Int(e, "reported") == baseline && Int(e, "requested") == baseline && (Null(e, "setter_result") || Int(e, "setter_result") == 0), "Invalid RF restoration."); rfRestored = true; return; }
        // The final message names the first failure, a cancellation, an inconclusive run with no
        // packets in any period, or a recorded comparison.
        if (kind == "restored") { Require(state == "Restoring" && rfRestored && Int(e, "reported") == baseline, "Restoration was not confirmed."); restored = true; state = failure == null ? "Completed" : "Failed"; string ending = failure ?? (cancelled ? "Comparison cancelled." : periods.All(x => x.Counts.Values.Sum() == 0) ? "No packets observed; result is inconclusive." : "Comparison recorded. Counts alone do not establish a better gain."); detail = ending + " Original gain restored; reception continues."; return; }
        if (kind is "unconfirmed" or "restore_attempt" or "if_restored" or "end") { Fail("Unexpected control recovery: " + kind, now); return; }
        throw new FormatException("Unknown control event: " + kind);
    }
    /// <summary>
    /// counts is reset for every period, and settling always lasts Guard.
    /// </summary>
    void BeginPeriod(TimeSpan now) { counts = []; state = "Settling"; due = now + Guard; detail = $"Period {step + 1}/{plan.Count}: allowing the receiver to settle at {gain / 10.0:0.0} dB."; }
}
