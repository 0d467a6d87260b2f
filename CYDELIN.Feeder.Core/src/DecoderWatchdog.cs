/*
 * Judges whether a decoder child is alive from its status lines. OnStatus stamps each line's
 * arrival and records when the sample counter last rose. It also keeps per-channel high-water
 * marks of IQ input and processed counts. Check compares those stamps with the limits. Both read
 * the same TimeProvider, so tests can drive time. The start grace is applied by placing the
 * anchors in the future.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>
/// Decides whether a decoder child still counts as alive. It holds the clock's last reading of
/// three things — the status line, <c>samples</c>, and per-lane IQ progress — and reports when
/// one of those stops moving.
/// </summary>
public sealed class DecoderWatchdog
{
    /// <summary>Silence we allow before the decoder is presumed dead.</summary>
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);

    /// <summary>Silence we allow between IQ-lane advances before a lane is declared dead.</summary>
    /// <remarks>
    /// Distinct from <see cref="Limit"/>: the IQ lanes get their own, more patient envelope,
    /// 3× Limit.
    /// </remarks>
    public static readonly TimeSpan IqLimit = TimeSpan.FromSeconds(180);

    private readonly TimeProvider _time;
    /// <summary>
    /// Keyed by channel. An entry is created on a lane's first active reading with both counts, and
    /// removed whenever that lane is reported otherwise.
    /// </summary>
    private readonly Dictionary<int, IqProgress> _iqLanes = [];
    private long _lastStatus;
    private long _lastAdvance;
    /// <summary>
    /// Starts at -1 so that the first status line counts as an advance, even one reporting 0
    /// samples.
    /// </summary>
    private long _samples = -1;
    private TimeSpan _budget;

    /// <summary>The clock's current reading, and the anchors set to it plus the start grace.</summary>
    /// <remarks>
    /// A real status resets <see cref="_budget"/> to zero, so the grace can never be
    /// double-counted or outlive the child it's measuring.
    /// </remarks>
    public DecoderWatchdog(TimeProvider time, TimeSpan startBudget = default)
    {
        _time = time;
        _budget = startBudget;
        // With a 30 s grace, elapsed time starts at -30 s, so NoStatus can first fire 90 s after
        // construction. Silence adds the budget back, so it still measures from construction.
        _lastStatus = _lastAdvance = time.GetTimestamp()
            + (long)(startBudget.TotalSeconds * time.TimestampFrequency);
    }

    /// <summary>How long the decoder has been silent for.</summary>
    public TimeSpan Silence => _time.GetElapsedTime(_lastStatus) + _budget;

    /// <summary>A status line arrived, with the ring's sample counter on it.</summary>
    public void OnStatus(long samples, IReadOnlyList<IqOnlyLane>? iqLanes = null)
    {
        var now = _time.GetTimestamp();
        _lastStatus = now;
        _budget = TimeSpan.Zero; // a real reading supersedes the start grace — never double-counted
        // An equal or lower counter leaves the high-water mark and _lastAdvance unchanged, so a
        // frozen counter ages into Stalled.
        if (samples > _samples)
        {
            _samples = samples;
            _lastAdvance = now;
        }
        // A status without lane data leaves existing lane records as they were rather than
        // clearing them.
        if (iqLanes is null) return;
        foreach (var lane in iqLanes)
        {
            // A lane that is inactive or lacks either count loses its record at the Remove, so
            // when it comes back it starts fresh instead of inheriting an old stall clock.
            if (lane is { Active: true, InputSamples: { } inSamples, ProcessedSamples: { } outSamples })
            {
                if (!_iqLanes.TryGetValue(lane.Channel, out var prev))
                {
                    // A first reading with input already ahead, say 5000 in and 4000 out, starts
                    // the lane armed, so its IqLimit clock runs from this status.
                    _iqLanes[lane.Channel] = new IqProgress(inSamples, outSamples, now, inSamples > outSamples);
                }
                else if (outSamples > prev.MaxProcessed)
                {
                    // Genuine demod progress — common case, reset everything.
                    _iqLanes[lane.Channel] = new IqProgress(
                        Math.Max(inSamples, prev.MaxInput), outSamples, now, false);
                }
                else if (inSamples > prev.MaxInput)
                {
                    // Input advanced; remember the new ceiling and that processed hasn't matched.
                    _iqLanes[lane.Channel] = prev with { MaxInput = inSamples, InputAdvanced = true };
                }
                else if (!prev.InputAdvanced)
                {
                    // Neither counter moved and input never ran ahead: an idle lane, not a stall.
                    _iqLanes[lane.Channel] = prev with { LastAdvance = now };
                }
                // else: input ran ahead and demod hasn't caught up — clock keeps ticking.
            }
            else
            {
                _iqLanes.Remove(lane.Channel);
            }
        }
    }

    /// <summary>A lane's high-water marks and when it last counted as progressing.</summary>
    private sealed record IqProgress(long MaxInput, long MaxProcessed, long LastAdvance, bool InputAdvanced);

    /// <summary>
    /// Whether the child still counts as alive, and if not <i>which</i> kind of dead: no status
    /// line for <see cref="Limit"/>; then a frozen <c>samples</c> for <see cref="Limit"/>; then,
    /// for each lane, input that ran ahead while processing has not moved for
    /// <see cref="IqLimit"/>. The first one found is the whole answer.
    /// </summary>
    public WatchdogVerdict Check()
    {
        // Order matters. After 70 s without a line the answer is NoStatus, even if samples were
        // also frozen.
        if (_time.GetElapsedTime(_lastStatus) >= Limit) return WatchdogVerdict.NoStatus;
        if (_time.GetElapsedTime(_lastAdvance) >= Limit) return WatchdogVerdict.Stalled;
        foreach (var l in _iqLanes.Values)
        {
            // Only lanes whose input ran ahead are judged, so an idle lane never trips IqStalled.
            if (l.InputAdvanced && _time.GetElapsedTime(l.LastAdvance) >= IqLimit) return WatchdogVerdict.IqStalled;
        }
        return WatchdogVerdict.Ok;
    }
}
