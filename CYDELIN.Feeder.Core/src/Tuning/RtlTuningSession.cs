/*
 * Runs one gain sweep as a clock-driven state machine. Each command, a step gain or the final
 * restore, waits for an acknowledgement whose readback boundary becomes the new trusted baseline.
 * Each acknowledged step opens a measurement interval, fed by either chunks or progress reports.
 * Every public entry except TransportLost calls Advance first, so timeouts and clock reversal are
 * judged before any input. Failure, cancellation and completion go through Stop, which records the
 * outcome and schedules the restore. Lost ownership, command timeouts and unexpected
 * acknowledgements go through Recovery, which ends the session at once without restoring.
 */
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>Pure state machine: Applying setting n -> Measuring -> next setting, then restore of the
/// original gain. Only a proven restore readback makes Restored true; hardware reopen remains the
/// decoder's job.</summary>
public sealed class RtlTuningSession
{
    RtlGainPlan plan;
    SdrTuningContext context;
    readonly List<SdrTuningMeasurement> measurements = [];
    readonly TimeSpan commandTimeout, inputTimeout;
    /// <summary>
    /// Last boundary proven by readback, or the initial one; later chunks and acknowledgements are
    /// checked against it.
    /// </summary>
    SdrTuningBoundary known;
    SdrTuningInterval? interval;
    /// <summary>
    /// nextSample is the first absolute sample not yet consumed; commandId is the last id issued,
    /// so ids start at 1.
    /// </summary>
    long nextSample, commandId;
    /// <summary>
    /// observationMode is 0 until the first input, then stays 1 for chunks or 2 for progress for
    /// the rest of the session.
    /// </summary>
    int step, observationMode;
    TimeSpan lastTime, commandSince, inputSince;
    /// <summary>
    /// Outcome to publish once the restore is verified; it stays null until Stop first runs.
    /// </summary>
    RtlTuningOutcome? finishing;

    public RtlTuningPhase Phase { get; private set; }
    public RtlTuningOutcome? Outcome { get; private set; }
    public RtlTuningCommand? PendingCommand { get; private set; }
    public bool Restored { get; private set; }
    public string? Reason { get; private set; }
    public ImmutableArray<SdrTuningMeasurement> Measurements => [.. measurements];
    public long SampleOrigin { get; }
    internal RtlGainPlan Plan => plan;
    internal SdrTuningContext Context => context;

    /// <summary>Abandons only the current incomplete observation, then schedules and verifies the
    /// original gain before the session can finish.</summary>
    internal void AbortObservation(string reason, TimeSpan now)
    {
        Advance(now);
        if (Phase != RtlTuningPhase.Finished) Stop(RtlTuningOutcome.Failed, reason, now);
    }

    public RtlTuningSession(
        RtlGainPlan plan,
        SdrTuningBoundary initial,
        TimeSpan now,
        TimeSpan commandTimeout,
        TimeSpan inputTimeout)
    {
        ArgumentNullException.ThrowIfNull(plan);
        this.commandTimeout = commandTimeout;
        this.inputTimeout = inputTimeout;
        // Both timeouts must lie in (0, 1 minute]; the exception names commandTimeout even when
        // the input timeout or now is the bad value.
        if (now < TimeSpan.Zero || this.commandTimeout <= TimeSpan.Zero
            || this.commandTimeout > TimeSpan.FromMinutes(1)
            || this.inputTimeout <= TimeSpan.Zero
            || this.inputTimeout > TimeSpan.FromMinutes(1))
            throw new ArgumentOutOfRangeException(nameof(commandTimeout));
        SdrTuningInterval.ValidateReceiver(plan, initial);
        // The radio must already report the first planned gain; an empty Verify result means it
        // matches.
        if (!plan.Verify(initial.Gain, plan.Steps[0]).IsEmpty)
            throw new SdrTuningException("gain.initial_setting_changed", true);
        this.plan = plan; known = initial; context = initial.Context;
        SampleOrigin = nextSample = initial.Sample; lastTime = now;
        // The session starts in Applying with command 1 pending for step 0, even though the radio
        // already reports that gain.
        Issue(plan.Steps[0].GainTenthDb, false, now);
    }

    public void Acknowledge(long id, SdrTuningBoundary actual, TimeSpan now)
    {
        Advance(now); if (Phase == RtlTuningPhase.Finished) return;
        // Silently drops acknowledgements of earlier commands and repeats of one already
        // acknowledged. For example, with command 3 pending, id 2 is ignored. Ids of 0 or less, or
        // above commandId, fall through to recovery.
        if (id > 0 && id <= commandId && (PendingCommand is null || id < PendingCommand.Id)) return;
        if (PendingCommand is not { } command || id != command.Id)
        { Recovery("gain.unexpected_acknowledgement"); return; }
        try
        {
            // Readback is the only proof that a gain, sample boundary, device or stream changed.
            SdrTuningInterval.ValidateReceiver(plan, actual);
            SdrTuningInterval.SameContext(context, actual.Context);
            // Samples may not go back before input already consumed, and each readback must carry
            // a strictly newer gain revision.
            if (actual.Sample < nextSample || actual.GainRevision <= known.GainRevision)
                throw new SdrTuningException("gain.boundary_or_revision_invalid", true);
            // Accepted before the gain is compared, so later chunks are validated against the new
            // boundary whichever branch follows.
            known = actual; nextSample = actual.Sample; PendingCommand = null;
            if (actual.Gain.GainTenthDb != command.GainTenthDb)
            {
                // A mismatched restore is recovery; never proof and never a retry invitation.
                if (command.Restore) Recovery("restore.readback_mismatch");
                else Stop(RtlTuningOutcome.Failed, "gain.readback_mismatch", now);
                return;
            }
            if (command.Restore)
            {
                // finishing is always set before a restore is issued, so this publishes the
                // outcome that Stop recorded.
                Restored = true; Outcome = finishing.GetValueOrDefault();
                Phase = RtlTuningPhase.Finished;
            }
            else if (finishing != null) RequestRestore(now);
            else { interval = new SdrTuningInterval(plan, plan.Steps[step], actual); Phase = RtlTuningPhase.Measuring; inputSince = now; }
        }
        catch (SdrTuningException ex) { Handle(ex, now); }
    }

    /// <summary>Owned chunks; while measuring they feed the current interval.</summary>
    public void Push(SdrTuningChunk chunk, TimeSpan now)
    {
        Advance(now); if (Phase == RtlTuningPhase.Finished) return;
        try
        {
            // Fixes the input kind before validation, so even a rejected first chunk sets chunk
            // mode.
            UseObservationMode(1);
            // Chunks are validated and counted in every phase so nextSample keeps pace with the
            // stream; only Measuring feeds them to the interval.
            var absolute = SdrTuningInterval.ValidateChunk(chunk, known, nextSample);
            if (Phase == RtlTuningPhase.Measuring)
            { interval!.Push(chunk); inputSince = now; }
            nextSample = absolute;
            FinishMeasurement(now);
        }
        catch (SdrTuningException ex) { Handle(ex, now); }
    }

    /// <summary>Progress evidence; handled like Push, but cannot be mixed with chunks.</summary>
    public void PushProgress(SdrTuningProgress progress, TimeSpan now)
    {
        Advance(now); if (Phase == RtlTuningPhase.Finished) return;
        try
        {
            UseObservationMode(2);
            SdrTuningInterval.ValidateProgress(progress, known, nextSample);
            if (Phase == RtlTuningPhase.Measuring)
            { interval!.PushProgress(progress); inputSince = now; }
            nextSample = progress.State.Sample;
            FinishMeasurement(now);
        }
        catch (SdrTuningException ex) { Handle(ex, now); }
    }

    void UseObservationMode(int mode)
    {
        if (observationMode is not 0 && observationMode != mode)
            throw new SdrTuningException("input.mixed_observation", true);
        observationMode = mode;
    }

    void FinishMeasurement(TimeSpan now)
    {
        if (Phase != RtlTuningPhase.Measuring || interval?.Measurement is not { } measurement) return;
        measurements.Add(measurement); interval = null;
        // A failed guard ends the sweep with the guard code as the reason, and the remaining steps
        // are skipped.
        if (!measurement.Guard.Passed) { Stop(RtlTuningOutcome.Failed, measurement.Guard.Code, now); return; }
        // For example, with three steps the third measurement makes step 3, which completes the
        // sweep; the original gain is still restored.
        if (++step == plan.Steps.Length) { Stop(RtlTuningOutcome.Completed, null, now); return; }
        Issue(plan.Steps[step].GainTenthDb, false, now);
    }

    /// <summary>Owner/transport loss cannot prove the outstanding command; retryable so a new owner
    /// rereads the radio state instead of being told tuning ended permanently.</summary>
    public void TransportLost(string reason)
    {
        if (Phase != RtlTuningPhase.Finished) Recovery(reason);
    }

    /// <summary>Polls the owner's bounded tap; a hard tap fault closes through the retryable path.</summary>
    public void Poll(SdrTuningTap tap, TimeSpan now)
    {
        ArgumentNullException.ThrowIfNull(tap);
        Advance(now); if (Phase == RtlTuningPhase.Finished) return;
        // Reads at most Capacity chunks per poll and checks for a fault before each read.
        for (var i = 0; i < tap.Capacity; ++i)
        {
            if (tap.Fault is { } fault) { Recovery(fault); return; }
            if (!tap.TryRead(out var chunk)) break;
            Push(chunk, now);
            if (Phase == RtlTuningPhase.Finished) return;
        }
        if (tap.Fault is { } closed) { Recovery(closed); return; }
        // Ended input is allowed while awaiting restore, since only the acknowledgement is needed
        // then.
        if (tap.Ended && Phase != RtlTuningPhase.AwaitingRestore)
            Stop(RtlTuningOutcome.Failed, "input.ended", now);
    }

    public void Advance(TimeSpan now)
    {
        if (Phase == RtlTuningPhase.Finished) return;
        // A clock that runs backwards makes every timeout meaningless, so the session ends in
        // recovery.
        if (now < lastTime) { Recovery("session.clock_reversed"); return; }
        lastTime = now;
        // An unanswered command, step or restore, leaves the radio state unproven, so its timeout
        // means recovery rather than failure and restore.
        if (PendingCommand != null && now - commandSince >= commandTimeout)
        { Recovery(Phase == RtlTuningPhase.AwaitingRestore ? "restore.timeout" : "gain.command_timeout"); return; }
        // Input silence is timed only while measuring; the radio state is known then, so the
        // session fails and restores.
        if (Phase == RtlTuningPhase.Measuring && now - inputSince >= inputTimeout)
            Stop(RtlTuningOutcome.Failed, "input.timeout", now);
    }

    public void Cancel(TimeSpan now)
    {
        Advance(now);
        if (Phase != RtlTuningPhase.Finished) Stop(RtlTuningOutcome.Cancelled, "session.cancelled", now);
    }

    void Handle(SdrTuningException exception, TimeSpan now)
    {
        if (exception.OwnershipLost) Recovery(exception.Code);
        else Stop(RtlTuningOutcome.Failed, exception.Code, now);
    }

    void Stop(RtlTuningOutcome outcome, string? reason, TimeSpan now)
    {
        // An earlier timeout/failure/recovery is a stronger fact than a later cancel request.
        if (finishing is null or RtlTuningOutcome.Completed || outcome == RtlTuningOutcome.Failed)
        {
            finishing = outcome; Reason = reason;
        }
        interval = null;
        // While a command is outstanding, the restore waits for its acknowledgement, so no more
        // than one command is ever pending.
        if (PendingCommand == null) RequestRestore(now);
    }

    void RequestRestore(TimeSpan now)
        => Issue(plan.Original.GainTenthDb!.Value, true, now);

    void Issue(int gain, bool restore, TimeSpan now)
    {
        PendingCommand = new RtlTuningCommand(++commandId, gain, restore);
        commandSince = now;
        Phase = restore ? RtlTuningPhase.AwaitingRestore : RtlTuningPhase.Applying;
    }

    void Recovery(string reason)
    {
        // Ends at once with no restore, leaving the radio's gain unproven.
        Reason = reason; Outcome = RtlTuningOutcome.RecoveryRequired; Restored = false;
        interval = null; PendingCommand = null; Phase = RtlTuningPhase.Finished;
    }
}
