/*
 * Scores a fixed window of raw IQ samples for values at the converter's extreme codes, and reports
 * counts, the longest streak and the first and last hit. The constructor fixes the format and the
 * window [start, end). Push must receive consecutive chunks, each starting exactly at the next
 * unmeasured sample. Snapshot reads progress so far, and Complete demands full coverage. Any
 * rejected Push, and any Complete, closes the counter for good.
 */
using System.Buffers.Binary;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>Raw IQ format in which an exactly eight-bit or sixteen-bit ADC sample occupies 100% of the code range.</summary>
public enum IqSampleFormat { Eight, Sixteen }

/// <summary>Fail-closed saturation evidence for an intervention-free interval.</summary>
/// <param name="EndSample">First unmeasured sample. Sample indexes remain exact at all 53 bits.</param>
public sealed record IqRailObservation(IqSampleFormat SampleFormat, long StartSample, long ExpectedEndSample, long EndSample, long Samples, long RailHitSamples, long IComponentHits, long QComponentHits, long LongestRailRun, long? FirstRailSample, long? LastRailSample, bool Complete);

/// <summary>Streaming scorer: call Push with bytes captured atomically with processing progress.</summary>
public sealed class IqRailCounter
{
    public const long MaximumSample = (1L << 53) - 1;

    private readonly IqSampleFormat format;
    private readonly long start, expectedEnd;
    private readonly int width;
    private long next, rails, iHits, qHits, currentRun, longestRun;
    private long? firstRail, lastRail;
    private bool closed;

    public IqRailCounter(IqSampleFormat format, long startSample, long endSample)
    {
        if (!Enum.IsDefined(format)) throw new ArgumentOutOfRangeException(nameof(format));
        // Start must lie in [0, MaximumSample], and end must be above start and at most
        // MaximumSample, so the window is never empty. For example, start 100 with end 100 is
        // rejected.
        if (startSample is < 0 or > MaximumSample || endSample <= startSample || endSample > MaximumSample) throw new ArgumentOutOfRangeException(nameof(endSample));
        this.format = format;
        start = next = startSample;
        expectedEnd = endSample;
        width = format == IqSampleFormat.Eight ? 2 : 4;
    }

    public void Push(long startSample, ReadOnlySpan<byte> iq)
    {
        EnsureOpen();
        // Rejects a gap or overlap, an empty chunk, a partial sample or a run past the window. For
        // example, 10 sixteen-bit bytes gives 10 % 4 = 2, so it fails. The counter is closed
        // before the throw, so a failure cannot be retried.
        if (startSample != next || iq.IsEmpty || iq.Length % width != 0 || iq.Length / width > expectedEnd - next)
        { closed = true; throw new ArgumentException("IQ interval is discontinuous, truncated or outside the scored window."); }
        for (var offset = 0; offset < iq.Length; offset += width)
        {
            bool iRail, qRail;
            // Eight-bit components hit the rail at 0 or 255.
            if (format == IqSampleFormat.Eight) { iRail = iq[offset] is 0 or 255; qRail = iq[offset + 1] is 0 or 255; }
            else { var i = BinaryPrimitives.ReadInt16LittleEndian(iq[offset..]); var q = BinaryPrimitives.ReadInt16LittleEndian(iq[(offset + 2)..]); iRail = i is short.MinValue or short.MaxValue; qRail = q is short.MinValue or short.MaxValue; }
            if (iRail) iHits++;
            if (qRail) qHits++;
            if (iRail || qRail) { rails++; currentRun++; longestRun = Math.Max(longestRun, currentRun); firstRail ??= next; lastRail = next; }
            else currentRun = 0;
            next++;
        }
    }

    /// <summary>Read-only progress evidence. Discontinuous or incomplete measurements still fail at Complete.</summary>
    public IqRailObservation Snapshot()
    {
        EnsureOpen();
        return Observation(false);
    }

    public IqRailObservation Complete()
    {
        EnsureOpen();
        // The counter closes before the coverage check, so a Complete that throws also ends the
        // counter.
        closed = true;
        if (next != expectedEnd) throw new InvalidOperationException("IQ measurement does not cover the complete scored interval.");
        return Observation(true);
    }

    /// <summary>
    /// EndSample is the next unmeasured index, and Samples is its distance from start.
    /// </summary>
    private IqRailObservation Observation(bool complete) => new(format, start, expectedEnd, next, next - start, rails, iHits, qHits, longestRun, firstRail, lastRail, complete);

    private void EnsureOpen()
    {
        if (closed) throw new InvalidOperationException("IQ rail counter has completed or failed.");
    }
}
