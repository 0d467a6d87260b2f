/*
 * Scores one gain step of a receiver by counting how often samples hit the converter rails over a
 * fixed window that starts after a settling period, and separately buffers copied IQ chunks for a
 * single observer. SdrTuningInterval is built from a plan, the step and the boundary reported when
 * the gain was applied. It then accepts either raw chunks through Push or cumulative rail
 * observations through PushProgress, but never both. Each input must keep the same context and
 * gain, report no faults and advance the sample cursor. When the cursor reaches the window end, a
 * measurement is recorded, and any SdrTuningException fails the interval for good. SdrTuningTap
 * copies published chunks into a bounded channel and stops at the first invalid chunk, overflow or
 * Complete.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
namespace CYDELIN.Feeder.Core.Tuning;
public sealed class SdrTuningInterval
{
	/// <summary>
	/// Upper bound on one chunk's IQ byte length, enforced both by the interval and by the tap.
	/// </summary>
	public const int MaximumChunkBytes = 1 << 16;
	private readonly RtlGainStep step;
	private readonly SdrTuningBoundary applied;
	/// <summary>
	/// The scored window is half-open, from scoredStart up to but not including scoredEnd, and
	/// begins once the settling samples after the applied boundary have passed.
	/// </summary>
	private readonly long scoredStart, scoredEnd;
	private readonly IqRailCounter counter;
	/// <summary>
	/// mode is 0 before any input, 1 for chunks and 2 for progress; previous and trailingRun hold
	/// the last accepted progress observation and its trailing rail run as the baseline for the
	/// next one.
	/// </summary>
	private bool failed; private int mode; private IqRailObservation? previous; private long trailingRun;
	public long NextSample { get; private set; }
	public SdrTuningMeasurement? Measurement { get; private set; }
	public SdrTuningInterval(RtlGainPlan plan, RtlGainStep step, SdrTuningBoundary applied)
	{
		ValidateReceiver(plan, applied);
		// The reported gain must match the planned step exactly; any verification result at all
		// rejects it.
		if (!plan.Verify(applied.Gain, step).IsEmpty) throw new SdrTuningException("gain.readback_mismatch", true);
		this.step = step; this.applied = applied;
		NextSample = applied.Sample;
		// Durations become sample counts rounded up, for example 0.5 s at 2,400,000 Hz gives
		// 1,200,000 samples.
		var settling = Samples(plan.Settling, plan.Profile.IqRateHz);
		var scored = Samples(plan.Scored, plan.Profile.IqRateHz);
		// Written as a subtraction so that the bound check itself cannot overflow; the window end
		// must stay within 9007199254740991.
		if (applied.Sample > IqRailCounter.MaximumSample - settling - scored) throw new SdrTuningException("input.window_out_of_range", false);
		scoredStart = applied.Sample + settling; scoredEnd = scoredStart + scored;
		counter = new(applied.Context.Format, scoredStart, scoredEnd);
	}
	public void Push(SdrTuningChunk chunk)
	{
		if (failed || Measurement is not null) throw new InvalidOperationException("Interval has failed or completed.");
		// Any tuning exception latches failed, so an interval that rejected one input cannot be
		// resumed.
		try
		{
			UseMode(1);
			var end = ValidateChunk(chunk, applied, NextSample);
			var width = Width(applied.Context.Format);
			// Clipping example: a chunk at sample 900 holding 200 samples against a window of 1000
			// to 1050 gives from 1000 and to 1050, so 50 samples starting 100 samples into the
			// chunk are counted.
			var from = Math.Max(chunk.State!.Sample, scoredStart); var to = Math.Min(end, scoredEnd);
			if (to > from) counter.Push(from, chunk.Iq.Span.Slice((int)(from - chunk.State.Sample) * width, (int)(to - from) * width));
			NextSample = end;
			if (end >= scoredEnd)
			{
				var observation = counter.Complete();
				// Loss counts are zero because validation already rejected any chunk that reported
				// losses, drops or failures.
				var health = new ReceptionHealth(observation.Samples, 0, 0, 0, 0, true, RailHitSamples: observation.RailHitSamples);
				Measurement = new(step, applied, scoredStart, scoredEnd, observation, health, ReceptionInputGuard.Evaluate(health));
			}
		}
		catch (SdrTuningException) { failed = true; throw; }
	}
	public void PushProgress(SdrTuningProgress progress)
	{
		if (failed || Measurement is not null) throw new InvalidOperationException("Interval has failed or completed.");
		try
		{
			UseMode(2);
			ValidateProgress(progress, applied, NextSample);
			var observation = progress.Window;
			// A cursor still in settling maps to an empty window at scoredStart, and one past
			// scoredEnd maps to a complete window.
			var expectedCursor = Math.Clamp(progress.State!.Sample, scoredStart, scoredEnd);
			// Before the first progress, the baseline is an empty observation at scoredStart with
			// no rail hits.
			var expectedPrevious = previous ?? new(applied.Context.Format, scoredStart, scoredEnd, scoredStart, 0, 0, 0, 0, 0, null, null, false);
			if (observation is null || observation.SampleFormat != applied.Context.Format || observation.StartSample != scoredStart || observation.ExpectedEndSample != scoredEnd || observation.EndSample != expectedCursor || observation.Samples != expectedCursor - scoredStart || observation.Complete != (expectedCursor == scoredEnd) || !CountsValid(expectedPrevious, observation) || !RunTransitionValid(expectedPrevious, observation, trailingRun, progress.TrailingRailRun)) throw new SdrTuningException("input.progress_invalid", true);
			previous = observation; trailingRun = progress.TrailingRailRun; NextSample = progress.State.Sample;
			if (observation.Complete)
			{
				var health = new ReceptionHealth(observation.Samples, 0, 0, 0, 0, true, RailHitSamples: observation.RailHitSamples);
				Measurement = new(step, applied, scoredStart, scoredEnd, observation, health, ReceptionInputGuard.Evaluate(health));
			}
		}
		catch (SdrTuningException) { failed = true; throw; }
	}
	/// <summary>
	/// The first input kind is latched; switching between chunks and progress afterwards fails the
	/// interval.
	/// </summary>
	private void UseMode(int selected) { if (mode != 0 && mode != selected) throw new SdrTuningException("input.mixed_observation", true); mode = selected; }
	private static bool CountsValid(IqRailObservation previous, IqRailObservation current)
	{
		var samples = current.Samples - previous.Samples; var newHits = current.RailHitSamples - previous.RailHitSamples;
		var i = current.IComponentHits - previous.IComponentHits; var q = current.QComponentHits - previous.QComponentHits;
		if (!(samples >= 0 && newHits >= 0 && newHits <= samples && i >= 0 && q >= 0 && i <= newHits && q <= newHits && newHits <= i + q && current.RailHitSamples <= current.Samples &&
			current.LongestRailRun >= previous.LongestRailRun && current.LongestRailRun <= previous.LongestRailRun + newHits && current.LongestRailRun <= current.RailHitSamples)) return false;
		if (current.RailHitSamples == 0) return current.FirstRailSample is null && current.LastRailSample is null && current.LongestRailRun == 0;
		if (current.FirstRailSample is not { } first || current.LastRailSample is not { } last ||
			!(first >= current.StartSample && last < current.EndSample && last >= first && current.LongestRailRun >= 1 && current.RailHitSamples <= last - first + 1 && current.LongestRailRun <= last - first + 1)) return false;
		var interruptions = last - first + 1 - current.RailHitSamples;
		// Non-hit positions between the first and last hit split the hits into at most
		// interruptions plus one runs. For example, 10 hits spanning 12 positions leave 2
		// interruptions, so a run of at least 1 + 9/3 = 4 is required.
		var minimumRun = 1 + (current.RailHitSamples - 1) / (interruptions + 1);
		if (current.LongestRailRun < minimumRun || (interruptions > 0 && current.LongestRailRun == current.RailHitSamples)) return false;
		// Once seen, the first rail sample is fixed; a first hit appearing now must lie among the
		// new samples.
		if (previous.RailHitSamples > 0 && first != previous.FirstRailSample) return false;
		if (previous.RailHitSamples == 0 && first < previous.EndSample) return false;
		// With no new hits, the last hit and longest run stay unchanged. Otherwise the last hit
		// lies in the new samples, those samples must have room for the new hits, and a gap-free
		// span means one single run.
		return newHits == 0 ? last == previous.LastRailSample && current.LongestRailRun == previous.LongestRailRun : last >= previous.EndSample && newHits <= last - previous.EndSample + 1 && (current.RailHitSamples != last - first + 1 || current.LongestRailRun == current.RailHitSamples);
	}
	/// <summary>
	/// Decides whether the reported longest run and trailing run, meaning hits ending at the last
	/// counted sample, can both result from some split of the new hits into runs, given the
	/// previous tail.
	/// </summary>
	private static bool RunTransitionValid(IqRailObservation previous, IqRailObservation current, long previousTail, long tail)
	{
		// A nonzero tail exists exactly when the last counted sample is a rail hit.
		if (tail < 0 || tail > current.LongestRailRun || tail > current.RailHitSamples || tail > 0 != (current.LastRailSample == current.EndSample - 1)) return false;
		var samples = current.Samples - previous.Samples; var newHits = current.RailHitSamples - previous.RailHitSamples;
		// Without new hits, the tail survives only if no new samples arrived; any new non-hit
		// sample resets it to 0.
		if (newHits == 0) return current.LongestRailRun == previous.LongestRailRun ? tail == (samples == 0 ? previousTail : 0) : false;
		var last = current.LastRailSample!.Value;
		var span = last - previous.EndSample + 1; var merge = previous.RailHitSamples == 0;
		if (merge) span -= current.FirstRailSample!.Value - previous.EndSample;
		// The span runs from the previous end, or from the first hit when there were none before,
		// up to the last hit. For example, a previous end of 100, a last hit at 109 and 8 new hits
		// give a span of 10 and 2 gaps.
		var gaps = span - newHits; var existing = last == current.EndSample - 1;
		if (gaps == 0)
		{
			// Without gaps, the new hits extend the previous tail directly, so a tail of 3 plus 5
			// hits gives a run of 8.
			var merged = previousTail + newHits;
			return current.LongestRailRun == Math.Max(previous.LongestRailRun, merged) && tail == (existing ? merged : 0);
		}
		if (gaps < 0) return false;
		// lower and upper bound the run ending at the last hit: exactly the tail when it reaches
		// the window end, otherwise from 1 up to the smaller of the new hits and the longest run.
		var lower = existing ? tail : 1; var upper = existing ? tail : Math.Min(newHits, current.LongestRailRun);
		bool Intersects(long from, long to) => Math.Max(lower, from) <= Math.Min(upper, to);
		// How many hits maximumRuns runs of at most the longest length can hold, capped at bound;
		// the division check keeps the product from overflowing.
		long Capacity(long maximumRuns, long bound) => maximumRuns <= bound / current.LongestRailRun ? maximumRuns * current.LongestRailRun : bound;
		var longestGrew = current.LongestRailRun > previous.LongestRailRun;
		if (!merge)
		{
			// If the previous tail stays separate, the other gaps-1 runs absorb at most their
			// capacity, so the final run needs at least the remainder. A grown longest run must be
			// the final run or fit beside it.
			var open = Math.Max(1, newHits - Capacity(gaps - 1, newHits));
			var top = Math.Min(newHits, current.LongestRailRun);
			if ((!longestGrew && Intersects(open, top)) || (longestGrew && (Intersects(Math.Max(open, current.LongestRailRun), Math.Min(top, current.LongestRailRun)) || Intersects(open, Math.Min(top, newHits - current.LongestRailRun))))) return true;
		}
		// Otherwise the first new hits join the previous tail, which needs that tail shorter than
		// the longest run and at least two new hits.
		if (previousTail >= current.LongestRailRun || newHits < 2) return false;
		var mergedCapacity = Capacity(gaps, newHits + previousTail);
		var start = Math.Max(1, newHits - mergedCapacity + previousTail);
		var end = Math.Min(current.LongestRailRun, newHits - 1);
		lower = Math.Max(lower, start); upper = Math.Min(upper, end);
		if (lower > upper) return false;
		if (!longestGrew) return true;
		if (Intersects(current.LongestRailRun, current.LongestRailRun)) return true;
		var oldTail = current.LongestRailRun - previousTail;
		if (Intersects(newHits - oldTail - Capacity(gaps - 1, newHits), newHits - oldTail)) return true;
		return gaps >= 2 && Intersects(start, newHits - current.LongestRailRun - 1);
	}
	internal static void ValidateProgress(SdrTuningProgress progress, SdrTuningBoundary expected, long next)
	{
		var state = progress?.State; if (state is null) throw new SdrTuningException("input.progress_missing", true);
		SameContext(expected.Context, state.Context);
		if (state.GainRevision != expected.GainRevision || !SameGain(state.Gain, expected.Gain)) throw new SdrTuningException("gain.unexpected_setting", true);
		if (progress!.LostSamples != 0 || progress.QueueDrops != 0 || progress.StageFailures != 0 || progress.Restarts != 0) throw new SdrTuningException("input.health_fault", true);
		if (state.Sample <= next || state.Sample > IqRailCounter.MaximumSample) throw new SdrTuningException("input.progress_cursor", true);
	}
	/// <summary>
	/// Decimal keeps ticks times rate exact before dividing, and rounding up never shortens a
	/// window.
	/// </summary>
	internal static long Samples(TimeSpan time, long rate)
	{
		return (long)Math.Ceiling((decimal)time.Ticks * rate / TimeSpan.TicksPerSecond);
	}
	internal static int Width(IqSampleFormat format) => format == IqSampleFormat.Eight ? 2 : 4;

	internal static void ValidateReceiver(RtlGainPlan plan, SdrTuningBoundary state)
	{
		var context = state?.Context;
		if (context is null || string.IsNullOrWhiteSpace(context.CaptureId) || context.CaptureId.Length > 256 ||
			context.Epoch is < 0 or > 9007199254740991L || !Enum.IsDefined(context.Format) || state!.Sample is < 0 or > IqRailCounter.MaximumSample ||
			state.GainRevision is < 0 or > 9007199254740991L || !ReceptionRunValidator.ProfileValid(context.Profile) || !ReceptionRunValidator.SameProfile(context.Profile, plan.Profile))
			throw new SdrTuningException("input.context_invalid", true);
		// Against the first planned step, only a gain readback mismatch is tolerated; any other
		// result rejects the receiver.
		if (plan.Verify(state.Gain, plan.Steps[0]).Any(r => r != "gain.readback_mismatch")) throw new SdrTuningException("gain.receiver_or_mode_changed", true);
	}

	internal static void SameContext(SdrTuningContext expected, SdrTuningContext? actual)
	{
		if (actual is null || actual.CaptureId != expected.CaptureId || actual.Epoch != expected.Epoch || actual.Format != expected.Format ||
			!ReceptionRunValidator.ProfileValid(actual.Profile) || !ReceptionRunValidator.SameProfile(actual.Profile, expected.Profile)) throw new SdrTuningException("input.context_changed", true);
	}

	/// <summary>
	/// Supported gains compare as sorted sequences, so order is ignored but duplicates count, and a
	/// default array fails.
	/// </summary>
	internal static bool SameGain(RtlGainSnapshot actual, RtlGainSnapshot expected) =>
			actual is not null && actual.RadioSerial == expected.RadioSerial && actual.Tuner == expected.Tuner &&
			actual.ManualGain == expected.ManualGain && actual.DigitalAgc == expected.DigitalAgc &&
			actual.GainTenthDb == expected.GainTenthDb &&
			!actual.SupportedGainsTenthDb.IsDefault &&
			actual.SupportedGainsTenthDb.OrderBy(static value => value).SequenceEqual(expected.SupportedGainsTenthDb.OrderBy(static value => value));

	/// <summary>
	/// Returns the sample just past the chunk; for example, next 1000 with 8192 Eight bytes is
	/// 4096 samples and returns 5096.
	/// </summary>
	internal static long ValidateChunk(SdrTuningChunk chunk, SdrTuningBoundary expected, long next)
	{
		var state = chunk?.State; if (state is null) throw new SdrTuningException("input.chunk_missing", false);
		SameContext(expected.Context, state.Context);
		if (state.GainRevision != expected.GainRevision || !SameGain(state.Gain, expected.Gain)) throw new SdrTuningException("gain.unexpected_setting", true);
		if (chunk!.Restarts != 0) throw new SdrTuningException("input.restarted", true);
		if (chunk.LostSamples != 0 || chunk.QueueDrops != 0 || chunk.StageFailures != 0) throw new SdrTuningException("input.health_fault", false);
		if (state.Sample != next) throw new SdrTuningException("input.discontinuous", false);
		var width = Width(state.Context.Format);
		if (chunk.Iq.IsEmpty || chunk.Iq.Length > MaximumChunkBytes || chunk.Iq.Length % width != 0) throw new SdrTuningException("input.chunk_invalid", false);
		var count = chunk.Iq.Length / width;
		if (next < 0 || next > IqRailCounter.MaximumSample - count) throw new SdrTuningException("input.sample_out_of_range", false);
		return next + count;
	}
}
/// <summary>
/// Hands IQ chunks from one producer to one observer; fault and ended are read with Volatile so
/// other threads see updates.
/// </summary>
public sealed class SdrTuningTap
{
	private readonly Channel<SdrTuningChunk> queue;
	private string? fault;
	private int ended;
	public int Capacity { get; }
	public string? Fault => Volatile.Read(ref fault);
	public bool Ended => Volatile.Read(ref ended) != 0;
	public SdrTuningTap(int capacity)
	{
		if (capacity is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(capacity));
		Capacity = capacity;
		// With FullMode Wait, TryWrite returns false when the channel is full, and TryPublish
		// turns that into an overflow fault instead of dropping a chunk.
		queue = Channel.CreateBounded<SdrTuningChunk>(new BoundedChannelOptions(capacity) { SingleReader = true, SingleWriter = true, AllowSynchronousContinuations = false, FullMode = BoundedChannelFullMode.Wait });
	}
	public bool TryPublish(SdrTuningChunk chunk)
	{
		if (Fault is not null || Ended) return false;
		var context = chunk?.State?.Context;
		if (context is null || !Enum.IsDefined(context.Format) || chunk!.Iq.IsEmpty || chunk.Iq.Length > SdrTuningInterval.MaximumChunkBytes ||
			chunk.Iq.Length % SdrTuningInterval.Width(context.Format) != 0) return Fail("input.chunk_invalid");
		// The IQ bytes are copied, so the caller may reuse its buffer after publishing.
		var owned = chunk with { Iq = chunk.Iq.ToArray() };
		if (!queue.Writer.TryWrite(owned)) return Fail("input.observer_overflow");
		return true;
	}
	public bool TryRead([NotNullWhen(true)] out SdrTuningChunk? chunk) => queue.Reader.TryRead(out chunk);
	public void Complete()
	{
		Interlocked.Exchange(ref ended, 1);
		queue.Writer.TryComplete();
	}
	/// <summary>
	/// Only the first fault reason is kept, and completing the writer lets the reader drain queued
	/// chunks before seeing the end.
	/// </summary>
	private bool Fail(string reason) { Interlocked.CompareExchange(ref fault, reason, null); queue.Writer.TryComplete(); return false; }
}
