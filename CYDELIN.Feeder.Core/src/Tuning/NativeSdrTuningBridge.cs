/*
 * Checks a strictly ordered stream of line-based JSON events from a simulated receiver and turns
 * each accepted event into the commands to send back. Accept checks the closed envelope (format,
 * sequence, capture, profile hash) and then moves a phase counter forward. Hello answers with
 * open, claimed creates the tuning session, and ack, progress, fault, recovered and bye feed that
 * session. Revision, gain and sample position carry over between calls and may only move forward.
 * Advance and Cancel drive the session by clock and emit a set command once per pending command
 * id, and any rejected event poisons the bridge for good.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CYDELIN.Feeder.Core.Tuning;

public sealed partial class NativeSdrTuningBridge
{
    private readonly RtlGainPlan plan;
    private readonly string capture,lease;
    private readonly IqSampleFormat sampleFormat;
    /// <summary>
    /// sequence is the last accepted event number, revision and gain are the wire state confirmed
    /// by hello, ack or recovered, sample is the furthest sample position seen, sent is the id of
    /// the last emitted set command, and heartbeat counts heartbeats.
    /// </summary>
    private long sequence,revision,sample,sent,heartbeat;
    /// <summary>
    /// phase is 0 before hello, 1 after open, 2 while the session runs, 3 after a fault and 4 after
    /// recovery.
    /// </summary>
    private int gain,phase;
    /// <summary>
    /// Once set, Accept always throws, and Advance, Cancel, Heartbeat and EmitPending return
    /// nothing.
    /// </summary>
    private bool poisoned;
    private TimeSpan lastTime;
    public string ProfileHash{get;}
    public RtlTuningSession? Session{get;private set;}
    public bool NativeRestored{get;private set;}
    public bool Ended{get;private set;}
    public long PrimarySamples{get;private set;}
    public string? PrimarySha256{get;private set;}
    public string ConfigurationJson=>JsonSerializer.Serialize(new{capture,profile_hash=ProfileHash,rate_hz=plan.Profile.IqRateHz,gains=plan.Original.SupportedGainsTenthDb,original_gain=plan.Original.GainTenthDb});
    public NativeSdrTuningBridge(RtlGainPlan plan,string capture,string lease,IqSampleFormat sampleFormat=IqSampleFormat.Eight)
    {
        // Identity keys are 1 to 128 characters of ASCII letters, digits, '-', '.' or '_'.
        static bool Key(string s)=>s.Length is>0 and<=128&&s.All(c=>char.IsAsciiLetterOrDigit(c)||c is'-'or'.'or'_');
        ArgumentNullException.ThrowIfNull(plan);
        if(!Key(capture)||!Key(lease)||plan.Original.GainTenthDb==0||!Enum.IsDefined(sampleFormat))throw new ArgumentException("Invalid native simulation identity.");
        this.sampleFormat=sampleFormat;
        this.plan=plan;this.capture=capture;this.lease=lease;gain=plan.Original.GainTenthDb!.Value;
        // One hash identifies configured receiver behaviour; its wire gain changes separately.
        var behaviour=plan.Profile with{Targets=plan.Profile.Targets?.OrderBy(t=>t.Protocol).ThenBy(t=>t.FrequencyHz).ToImmutableArray()};
        var snapshot=JsonSerializer.Serialize(new{profile=behaviour,original=plan.Original with{SupportedGainsTenthDb=[..plan.Original.SupportedGainsTenthDb.Order()]}});
        ProfileHash=Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(snapshot)));
    }
    public IReadOnlyList<string> Accept(string line,TimeSpan now)
    {
        try{
            // Time may not run backwards, and a line may hold at most 8192 characters and 8192
            // UTF-8 bytes.
            if(poisoned||Ended||now<lastTime||line.Length>8192||Encoding.UTF8.GetByteCount(line)>8192)throw new FormatException();
            lastTime=now;
            using var j=JsonDocument.Parse(line,new(){MaxDepth=8});var e=j.RootElement;
            Fields(e,"format","sequence","capture","profile_hash","lease","revision","gain","body");
            // The sequence must be exactly one more than the last: it starts at 0, so the first
            // event is 1, and after 4 only 5 is accepted.
            if(Text(e,"format")!="sdr-tune/1"||Number(e,"sequence")!=sequence+1||Text(e,"capture")!=capture||Text(e,"profile_hash")!=ProfileHash)throw new FormatException();
            sequence++;
            var b=e.GetProperty("body");
            // One generic decoder reads the closed envelope. Bodies stay closed too:
            // reject every unrecognised field as well as missing or inactive ones.
            var kind=Text(b,"kind");var rev=Number(e,"revision");var observedGain=checked((int)Number(e,"gain",true));
            switch(phase)
            {
                case 0:
                    // sample_format appears only for non-Eight formats and must then be
                    // "ci16le".
                    if(sampleFormat==IqSampleFormat.Eight)Fields(b,"kind","mode","boundary","rate_hz","gains","original_gain");
                    else{Fields(b,"kind","mode","boundary","rate_hz","gains","original_gain","sample_format");Require(Text(b,"sample_format")=="ci16le");}
                    // Hello comes before any lease is granted, so its lease must be null, its
                    // revision 0, and its gain the original gain.
                    if(kind!="hello"||e.GetProperty("lease").ValueKind!=JsonValueKind.Null||rev!=0||observedGain!=gain||
                        Text(b,"mode")!="simulation"||Text(b,"boundary")!="simulated"||Number(b,"rate_hz")!=plan.Profile.IqRateHz||Number(b,"original_gain",true)!=gain)throw new FormatException();
                    // Reported gains must be distinct and match the supported gains exactly.
                    var gains=b.GetProperty("gains").EnumerateArray().Select(v=>v.GetInt32()).ToArray();
                    Require(gains.Length==gains.Distinct().Count()&&gains.Order().SequenceEqual(plan.Original.SupportedGainsTenthDb.Order()));
                    phase=1;
                    // The open command echoes the current revision and gain, and claimed must
                    // later echo its 1000 ms timeout.
                    return [JsonSerializer.Serialize(new{kind="open",lease,capture,profile_hash=ProfileHash,expected_revision=revision,expected_gain=gain,timeout_ms=1000})];
                default:
                    Require(Text(e,"lease")==lease);
                    switch(kind)
                    {
                        // Claimed is valid only right after open, with the wire state unchanged.
                        case "claimed":Fields(b,"kind","sample","timeout_ms");if(phase!=1||rev!=revision||observedGain!=gain||Number(b,"timeout_ms")!=1000)throw new FormatException();
                            sample=Number(b,"sample");phase=2;Session=new(plan,WireState(sample),now,TimeSpan.FromSeconds(2),TimeSpan.FromSeconds(2));break;
                        case "ack":
                            Fields(b,"kind","id","restore","sample","settling_samples","scored_samples");
                            Require(phase==2&&Session?.PendingCommand is not null);
                            var command=Session!.PendingCommand!;
                            // An ack must match the pending command id and the last sent id, raise
                            // the revision by exactly one, report the commanded gain, not move the
                            // sample backwards, and echo the settling and scored sample counts
                            // that were sent (for example, revision 3 accepts only 4).
                            if(Number(b,"id")!=command.Id||command.Id!=sent||b.GetProperty("restore").GetBoolean()!=command.Restore||
                                rev!=revision+1||observedGain!=command.GainTenthDb||Number(b,"sample")<sample||Number(b,"settling_samples")!=Settling||Number(b,"scored_samples")!=Scored)throw new FormatException();
                            revision=rev;gain=observedGain;sample=Number(b,"sample");
                            Session.Acknowledge(command.Id,WireState(sample),now);
                            // NativeRestored changes only when a restore command is acknowledged.
                            if(command.Restore)NativeRestored=Session.Restored;
                            break;
                        case "progress":
                            Fields(b,"kind","sample","window","trailing_rail_run","lost_samples","queue_drops","stage_failures","restarts");
                            // Unlike an ack, progress needs a strictly larger sample.
                            if(phase!=2||rev!=revision||observedGain!=gain||Number(b,"sample")<=sample)throw new FormatException();
                            sample=Number(b,"sample");
                            Session!.PushProgress(new(WireState(sample),Window(b.GetProperty("window")),Number(b,"trailing_rail_run"),Number(b,"lost_samples"),Number(b,"queue_drops"),Number(b,"stage_failures"),Number(b,"restarts")),now);
                            break;
                        case "fault":
                            Fields(b,"kind","code");
                            // A fault may carry the current revision or one more, because a sent
                            // set may already have been applied.
                            if(phase<1||rev<revision||rev>revision+1)throw new FormatException();
                            var code=Text(b,"code");Require(code.Length is>0 and<128);
                            Session?.TransportLost(code);
                            // Phase 3 stops Advance, Cancel, Heartbeat and EmitPending.
                            phase=3;
                            break;
                        case "recovered":
                            Fields(b,"kind","sample");
                            // Recovered is valid only after a fault, must report the original
                            // gain, and may jump the revision by up to two.
                            if(phase!=3||observedGain!=plan.Original.GainTenthDb!.Value||rev<revision||rev>revision+2||Number(b,"sample")<sample)throw new FormatException();
                            sample=Number(b,"sample");revision=rev;gain=observedGain;NativeRestored=true;phase=4;
                            break;
                        case "bye":
                            Fields(b,"kind","primary_samples","primary_sha256","restored");
                            // Bye is accepted only after a restore has been confirmed and the
                            // state is unchanged, and setting Ended makes every later Accept
                            // throw.
                            Require(NativeRestored&&b.GetProperty("restored").GetBoolean()&&observedGain==gain&&rev==revision&&Number(b,"primary_samples")>=sample);
                            PrimarySamples=Number(b,"primary_samples");PrimarySha256=Text(b,"primary_sha256");
                            Require(PrimarySha256.Length==64&&PrimarySha256.All(char.IsAsciiHexDigit));
                            Ended=true;break;
                        default:throw new FormatException();
                    }
                    // Every event after hello can release a new set command from the session.
                    return EmitPending();
            }
        }
        catch(Exception ex) when(ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException or SdrTuningException){poisoned=true;Session?.TransportLost("wire.invalid_event");throw new SdrTuningException("wire.invalid_event",true);}
    }
    public IReadOnlyList<string> Advance(TimeSpan now)
    {
        if(poisoned||Ended||phase!=2)return [];
        Session!.Advance(now);
        return EmitPending();
    }
    public IReadOnlyList<string> Cancel(TimeSpan now)
    {
        if(poisoned||phase!=2||Ended)return [];
        Session!.Cancel(now);
        return EmitPending();
    }
    /// <summary>
    /// Heartbeats run only while the session is active with no outcome, and their sequence starts
    /// at 1.
    /// </summary>
    public string? Heartbeat()=>poisoned||phase!=2||Session?.Outcome is not null?null:JsonSerializer.Serialize(new{kind="heartbeat",lease,sequence=++heartbeat});
    /// <summary>
    /// Settling and scored durations become sample counts at the profile's IQ rate, and the same
    /// values go out in set commands and must come back in acks.
    /// </summary>
    private long Settling=>SdrTuningInterval.Samples(plan.Settling,plan.Profile.IqRateHz);
    private long Scored=>SdrTuningInterval.Samples(plan.Scored,plan.Profile.IqRateHz);
    public void TransportLost(string reason){poisoned=true;Session?.TransportLost(reason);}
    /// <summary>
    /// The boundary uses the current wire revision and gain in place of the plan's original gain.
    /// </summary>
    private SdrTuningBoundary WireState(long at)=>new(new SdrTuningContext(capture,0,plan.Profile,sampleFormat),at,revision,plan.Original with{GainTenthDb=gain});
    private IReadOnlyList<string> EmitPending()
    {
        // Comparing with sent stops a command from being sent twice: if id 7 is pending and 7 was
        // already sent, the result is empty.
        if(poisoned||phase!=2||Session?.PendingCommand is not{} command||command.Id==sent)return [];
        sent=command.Id;
        return [JsonSerializer.Serialize(new{kind="set",lease,id=command.Id,expected_revision=revision,expected_gain=gain,gain=command.GainTenthDb,settling_samples=Settling,scored_samples=Scored,restore=command.Restore})];
    }
    private IqRailObservation Window(JsonElement w)
    {
        // first_rail_sample and last_rail_sample may be JSON null.
        long? Nullable(string key)=>w.GetProperty(key).ValueKind==JsonValueKind.Null?null:Number(w,key);
        if(w.ValueKind==JsonValueKind.Null)return null!;
        Fields(w,"start_sample","expected_end_sample","end_sample","samples","rail_hit_samples","i_component_hits","q_component_hits","longest_rail_run","first_rail_sample","last_rail_sample","complete");
        return new(sampleFormat,Number(w,"start_sample"),Number(w,"expected_end_sample"),Number(w,"end_sample"),Number(w,"samples"),Number(w,"rail_hit_samples"),Number(w,"i_component_hits"),Number(w,"q_component_hits"),Number(w,"longest_rail_run"),Nullable("first_rail_sample"),Nullable("last_rail_sample"),w.GetProperty("complete").GetBoolean());
    }
    private static void Require(bool condition){if(!condition)throw new FormatException();}
    private static string Text(JsonElement e,string key)=>e.GetProperty(key).GetString()??throw new FormatException();
    /// <summary>
    /// Values must lie between 0 (or -1000 when signed) and 2^53−1, the largest integer a double
    /// holds exactly.
    /// </summary>
    private static long Number(JsonElement e,string key,bool signed=false){var value=e.GetProperty(key).GetInt64();Require(value>=(signed?-1000:0)&&value<=9_007_199_254_740_991L);return value;}
}
