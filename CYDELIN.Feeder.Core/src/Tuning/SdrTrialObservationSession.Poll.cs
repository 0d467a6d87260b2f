/*
 * The polling half of SdrTrialObservationSession: drains the RF observation session, binds its
 * decoder descriptor once, turns the measured tuning steps into rows, maps each released activity
 * and settled target packet into input samples and tallies it, then settles rows the lane has
 * passed and decides completion.
 */
using System.Linq;

namespace CYDELIN.Feeder.Core.Tuning;

public sealed partial class SdrTrialObservationSession
{
    /// <summary>Take every RF result released so far and settle the rows it covers.</summary>
    public void Poll(TimeSpan now)
    {
        if (failure is not null) return;
        try
        {
            // This session is the single drain owner; a failed RF session fails the trial.
            var drain = observations.Drain(this);
            if (drain.State == RfObservationState.Failed) { Fail("trial.observations: " + (drain.Error ?? "RF observations failed."), now); return; }
            if (!bound && drain.Descriptor is { } descriptor) Bind(descriptor);
            // Each finished measurement becomes one row, in plan order; queued events may now fit.
            foreach (var measurement in controller.Measurements.Skip(rows.Count)) rows.Add(new Row(measurement));
            Flush();
            foreach (var result in drain.Results.Where(r => r.Channel == channel))
            {
                // An activity is empty when none of its packets is a target protocol.
                foreach (var a in result.Batch.Activities)
                    Add(new(map.Support(a.Activity.StartSample, a.Activity.EndSample), false,
                        !a.Packets.Any(m => protocols.Contains(m.Packet.Protocol)), a.Activity.LeftCensored || a.Activity.RightCensored));
                // Settled packets hold every packet released, associated or not; each counts once.
                foreach (var p in result.Batch.SettledPackets.Where(p => protocols.Contains(p.Protocol)))
                    Add(new(map.Support(p.StartSample, p.EndSample, true), true, false, false));
            }
            if (drain.Lanes.SingleOrDefault(l => l.Channel == channel) is { } lane) progress = lane;
            if (progress is { } reached)
            {
                // A row is settled once no event still held back by the lane can reach its window:
                // the earliest held start, widened as a packet, maps past the scored end.
                var floor = reached.Completed ? long.MaxValue : map.Support(reached.ReleaseFloor, reached.ReleaseFloor + 1, true).Start;
                foreach (var row in rows) row.Settled |= floor >= row.Measurement.ScoredEnd;
                if (reached.Completed && reached.Through != expectedThrough) { Fail("trial.decoder_extent", now); return; }
            }
            complete = inputComplete && drain.State == RfObservationState.Eos && progress is { Completed: true }
                && controller.Phase == RtlTuningPhase.Finished && controller.Outcome == RtlTuningOutcome.Completed
                && pending.Count == 0 && rows.Count == controller.Plan.Steps.Length && rows.All(r => r.Settled);
        }
        // Identity mismatches, bad coordinates, a full queue and a changed consumer all end here.
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { Fail("trial.observations: " + ex.Message, now); }
    }
}
