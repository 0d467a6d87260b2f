/*
 * Joins activity intervals and decoded packets from one capture context into ordered release
 * batches. RfPacketAssociation keeps activities sorted and non-overlapping and keeps packets
 * deduplicated. Each advance releases the activities that end by the watermark, each with the
 * packets overlapping it, and then drops settled packets, reporting the never-matched ones as
 * silence. RfStreamingAssociation wraps it with a strict per-call sequence number, a separate
 * start floor for each producer and a check that coverage reaches every observed end, and it
 * forwards the lower floor as the join watermark. Any exception permanently stops either object.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace CYDELIN.Feeder.Core.Tuning;

// The caller names one joint watermark and supplies its finite evented
// activity stream in event order and packets in any order. Emitted packets are
// exactly those occurring within one activity; all other packets are silence
// and are released only after activity coverage. Callers must advance beyond
// an activity end before pushing higher-positioned packets.
public sealed class RfPacketAssociation
{
    private readonly RfAssociationContext context; private const double MaximumPosition = 9007199254740991d;
    /// <summary>
    /// Sorted by StartSample and non-overlapping, so EndSample also rises along the list;
    /// ReferenceEpoch and Id rise with position.
    /// </summary>
    private readonly List<RfActivityObservation> activities = [];
    /// <summary>
    /// The flag becomes true once the packet has been emitted with at least one activity; an equal
    /// observation pushed again maps to the same entry.
    /// </summary>
    private readonly Dictionary<RfPacketObservation, bool> packets = [];
    private readonly int capacity;
    /// <summary>
    /// Moves forward only; every new observation must start at or after it.
    /// </summary>
    private double watermark;
    /// <summary>
    /// Identity of the last released activity, so an activity inserted ahead of all buffered ones
    /// must still exceed every identity already released.
    /// </summary>
    private (long Epoch, long Id) lastActivity = (0, 0);
    private bool closed;
    public RfPacketAssociation(RfAssociationContext context, int capacity)
    {
        if (context is null || !Valid(context.CaptureId) || !Valid(context.FrontendId) ||
            context.FrequencyHz <= 0 || context.SampleRateHz is < 1 or > 100_000_000)
            throw new ArgumentException("Invalid RF association context.");
        if (capacity is < 1 or > 4096)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        this.context = context;
        this.capacity = capacity;
    }
    public int BufferedCount => activities.Count + packets.Count;
    /// <summary>
    /// Earliest start still held back; for example, with a watermark of 500 and a buffered activity
    /// starting at 300, it is 300.
    /// </summary>
    public double ReleaseFloor =>
        Math.Min(watermark, Math.Min(activities.Select(a => a.StartSample).DefaultIfEmpty(watermark).Min(),
                                     packets.Keys.Select(p => p.StartSample).DefaultIfEmpty(watermark).Min()));
    public void PushActivity(RfActivityObservation activity) => Guard(() =>
    {
        if (activity is null) throw new ArgumentException("Missing RF activity.");
        Validate(activity.Context, activity.StartSample, activity.EndSample);
        if (activity.ReferenceEpoch < 1 || activity.Id < 1)
            throw new ArgumentException("Invalid RF activity identity.");
        // Insertion point is the first activity starting at or after the new one, or the end of
        // the list when none does.
        var index = activities.FindIndex(a => a.StartSample >= activity.StartSample);
        if (index < 0) index = activities.Count;
        var before = index > 0 ? activities[index - 1] : null;
        var after = index < activities.Count ? activities[index] : null;
        var identity = (activity.ReferenceEpoch, activity.Id);
        var previous = before is null ? lastActivity : (before.ReferenceEpoch, before.Id);
        // The identity must exceed its predecessor's and stay below its successor's, and the
        // intervals must not overlap, although touching ends are allowed (a predecessor ending at
        // 100 permits a start at 100).
        if (!Greater(identity, previous) ||
            before?.EndSample > activity.StartSample ||
            after is not null && (activity.EndSample > after.StartSample ||
            !Greater((after.ReferenceEpoch, after.Id), identity)))
            throw new ArgumentException("Overlapping, repeated or inconsistent RF activity.");
        Reserve(); activities.Insert(index, activity);
    });
    public void PushPacket(RfPacketObservation packet) => Guard(() =>
    {
        if (packet is null) throw new ArgumentException("Missing RF packet.");
        Validate(packet.Context, packet.StartSample, packet.EndSample);
        if (!Enum.IsDefined(packet.Protocol) || string.IsNullOrEmpty(packet.Hex) ||
            packet.Hex.Length > 8192 || packet.Hex.Length % 2 != 0 ||
            !packet.Hex.All(Uri.IsHexDigit))
            throw new ArgumentException("Invalid RF packet observation.");
        // Lowercasing makes hex that differs only in case count as a duplicate, and it gives the
        // ordinal sort a stable order.
        packet = packet with { Hex = packet.Hex.ToLowerInvariant() };
        // A duplicate is ignored without using capacity.
        if (packets.ContainsKey(packet)) return;
        Reserve(); packets.Add(packet, false);
    });
    public RfAssociationBatch Advance(double throughSample) => Guard(() => AdvanceCore(throughSample));
    public RfAssociationBatch Complete(double throughSample) => Guard(() =>
    {
        // Because every buffered end must be at or below throughSample, the final advance releases
        // every activity and settles every packet, leaving the buffers empty.
        if (activities.Any(a => a.EndSample > throughSample) ||
            packets.Keys.Any(p => p.EndSample > throughSample))
            throw new ArgumentException("Completion does not cover buffered RF observations.");
        var batch = AdvanceCore(throughSample); closed = true; return batch;
    });
    private RfAssociationBatch AdvanceCore(double throughSample)
    {
        if (!double.IsFinite(throughSample) || throughSample < watermark || throughSample > MaximumPosition)
            throw new ArgumentException("Invalid or backward joint RF watermark.");
        watermark = throughSample;
        var release = ImmutableArray.CreateBuilder<RfActivityAssociation>();
        var silence = ImmutableArray.CreateBuilder<RfPacketObservation>();
        // The ends rise along the sorted list, so the due activities form a prefix.
        var due = activities.TakeWhile(a => a.EndSample <= watermark).ToArray();
        foreach (var activity in due)
        {
            // A packet spanning several activities is emitted with each one; for activity 100–200,
            // packet 150–180 is Contained and packet 150–250 is BoundaryOverlap.
            var emitted = Ordered(packets.Keys.Where(p => Overlaps(activity, p)))
                .Select(p => new RfPacketMatch(p, p.StartSample >= activity.StartSample &&
                    p.EndSample <= activity.EndSample ? RfPacketRelationship.Contained :
                    RfPacketRelationship.BoundaryOverlap)).ToImmutableArray();
            foreach (var match in emitted) packets[match.Packet] = true;
            release.Add(new RfActivityAssociation(activity, emitted));
            lastActivity = (activity.ReferenceEpoch, activity.Id);
        }
        activities.RemoveRange(0, due.Length);
        // A packet that has ended still waits while it overlaps a buffered activity; for example,
        // packet 400–450 is held until activity 440–600 is released.
        var settled = Ordered(packets.Keys.Where(p =>
            p.EndSample <= watermark && !activities.Any(a => Overlaps(a, p)))).ToArray();
        foreach (var packet in settled)
        {
            // Only packets never flagged become silence; SettledPackets lists every packet
            // removed, matched or not.
            if (!packets[packet]) silence.Add(packet);
            packets.Remove(packet);
        }
        return new RfAssociationBatch(release.ToImmutable(), silence.ToImmutable()) { SettledPackets = ImmutableArray.Create(settled) };
    }
    /// <summary>
    /// A total order, so batches come out the same whatever order the packets were pushed in.
    /// </summary>
    private static IOrderedEnumerable<RfPacketObservation> Ordered(IEnumerable<RfPacketObservation> items) =>
        items.OrderBy(p => p.StartSample).ThenBy(p => p.EndSample)
             .ThenBy(p => p.Protocol).ThenBy(p => p.Hex, StringComparer.Ordinal);
    /// <summary>
    /// Strict comparisons mean intervals that only touch do not overlap.
    /// </summary>
    private static bool Overlaps(RfActivityObservation a, RfPacketObservation p) =>
        p.StartSample < a.EndSample && p.EndSample > a.StartSample;
    private void Validate(RfAssociationContext actual, double start, double end)
    {
        if (actual != context) throw new ArgumentException("RF observation context mismatch.");
        // A start below the watermark is late because that range may already have been released.
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < watermark ||
            end <= start || end > MaximumPosition)
            throw new ArgumentException("Invalid or late RF observation interval.");
    }
    /// <summary>
    /// Capacity counts activities and packets together and is checked before each insert.
    /// </summary>
    private void Reserve() { if (BufferedCount >= capacity) throw new InvalidOperationException("RF association capacity exhausted; input progress must be checked."); }
    private void Guard(Action action)=>Guard(()=>{action();return true;});
    /// <summary>
    /// After any exception both buffers are cleared and every later call throws
    /// InvalidOperationException.
    /// </summary>
    private T Guard<T>(Func<T> action){ if(closed)throw new InvalidOperationException("RF association stream has completed or failed."); try{return action();} catch{closed=true;activities.Clear();packets.Clear();throw;}}
    /// <summary>
    /// Accepts non-blank keys of at most 256 characters with no surrounding whitespace and no
    /// control characters.
    /// </summary>
    internal static bool Valid(string key)=>!string.IsNullOrWhiteSpace(key) && key.Length<=256 && key==key.Trim() && !key.Any(char.IsControl);
    /// <summary>
    /// Lexicographic: compares Epoch first, then Id.
    /// </summary>
    internal static bool Greater((long Epoch,long Id) a,(long Epoch,long Id) b)=> a.Epoch>b.Epoch || a.Epoch==b.Epoch && a.Id>b.Id;
}

public sealed class RfStreamingAssociation(RfAssociationContext context,int capacity)
{
    /// <summary>
    /// sequence starts at 0, so the first call must pass 1; observedEnd is the largest end pushed
    /// so far.
    /// </summary>
    RfPacketAssociation? join=new(context,capacity); long sequence; double packetFloor,activityFloor,processedThrough,observedEnd; private const double MaximumPosition = 9007199254740991d;
    public RfStreamState State{get;private set;}
    public int BufferedCount=>join?.BufferedCount ?? 0;
    /// <summary>
    /// With a packet floor of 800 and an activity floor of 600, the join advances only to 600.
    /// </summary>
    public double Watermark=>Math.Min(packetFloor,activityFloor);
    public double ReleaseFloor=>join?.ReleaseFloor ?? 0;
    public void PushPacket(long nextSequence,RfPacketObservation packet)=>Guard(()=>{Check(nextSequence,packet?.Context);
        // A packet must start at or after the packet producer's floor, on top of the join's own
        // checks.
        if(packet==null || packet.StartSample<packetFloor) throw new ArgumentException("Packet precedes its producer's floor."); join!.PushPacket(packet);observedEnd=Math.Max(observedEnd,packet.EndSample);return true;});
    public void PushActivity(long nextSequence,RfActivityObservation activity)=>Guard(()=>{Check(nextSequence,activity?.Context);
        if(activity==null || activity.StartSample<activityFloor) throw new ArgumentException("Activity precedes its producer's floor."); join!.PushActivity(activity);observedEnd=Math.Max(observedEnd,activity.EndSample);return true;});
    public RfAssociationBatch Advance(long nextSequence,RfAssociationContext actual,double packetStartFloor,double activityStartFloor,double throughSample)=>Guard(()=>{Check(nextSequence,actual);CheckThrough(throughSample);
        // Both floors must be finite, must not decrease and must not exceed throughSample.
        if(!double.IsFinite(packetStartFloor)||!double.IsFinite(activityStartFloor)||packetStartFloor<packetFloor||activityStartFloor<activityFloor||packetStartFloor>throughSample||activityStartFloor>throughSample)throw new ArgumentException("Invalid or regressing producer progress.");
        // The join advances to the lower floor, not to throughSample, because either producer may
        // still push items that start at that floor.
        packetFloor=packetStartFloor;activityFloor=activityStartFloor;processedThrough=throughSample;return join!.Advance(Watermark);});
    /// <summary>
    /// Completion passes throughSample straight to the join, which rejects it unless every buffered
    /// end is covered.
    /// </summary>
    public RfAssociationBatch Complete(long nextSequence,RfAssociationContext actual,double throughSample)=>Guard(()=>{Check(nextSequence,actual);CheckThrough(throughSample);var batch=join!.Complete(throughSample);packetFloor=activityFloor=processedThrough=throughSample;State=RfStreamState.Completed;return batch;});
    /// <summary>
    /// Dropping the join makes BufferedCount and ReleaseFloor return 0 from then on.
    /// </summary>
    public void Fail() { State=RfStreamState.Failed; join=null; }
    /// <summary>
    /// The sequence is rejected at long.MaxValue so that sequence + 1 cannot overflow; it advances
    /// before the rest of the call runs.
    /// </summary>
    private void Check(long nextSequence,RfAssociationContext? actual){ if(sequence==long.MaxValue || nextSequence!=sequence+1 || actual!=context)throw new ArgumentException("RF stream sequence or context mismatch.");sequence=nextSequence;}
    /// <summary>
    /// Coverage must never regress and must reach every end already pushed.
    /// </summary>
    private void CheckThrough(double through){ if(!double.IsFinite(through)||through<processedThrough||through<observedEnd || through > MaximumPosition)throw new ArgumentException("Invalid or incomplete processed sample coverage.");}
    private T Guard<T>(Func<T> action) { if (State!=RfStreamState.Running) throw new InvalidOperationException("RF streaming association has completed or failed."); try{return action();} catch{Fail();throw;} }
}
