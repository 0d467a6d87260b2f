/*
 * Works out how long to wait before relaunching the decoder. It keeps one restart counter between
 * calls, so each exit in a row doubles the delay until the ceiling is reached. A long enough run,
 * or a drop, resets that counter.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>
/// Restart delay when <c>aoe_web</c> keeps dying, doubling between deaths. The first delay is
/// 10 s, and it doubles up to a 5-minute ceiling. A run that survived <see cref="CleanRun"/> is
/// <i>not</i> a death, and the next one starts over. Two paths: an <b>exit</b> walks the ladder,
/// and a <b>drop</b> goes straight to the <see cref="AfterDrop"/> 2 s and starts the ladder over.
/// </summary>
/// <remarks>Mutable and not thread-safe.</remarks>
public sealed class RestartBackoff
{
    /// <summary>First delay after an exit.</summary>
    public static readonly TimeSpan First = TimeSpan.FromSeconds(10);

    /// <summary>Doubling ceiling.</summary>
    public static readonly TimeSpan Max = TimeSpan.FromMinutes(5);

    /// <summary>A run at least this long was a run, not a death — start over.</summary>
    public static readonly TimeSpan CleanRun = TimeSpan.FromMinutes(10);

    /// <summary>A drop costs this much.</summary>
    public static readonly TimeSpan AfterDrop = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Counts the exit-path delays handed out since the last reset. Next uses it as the shift
    /// amount, and it only grows until a clean run or NextAfterDrop sets it back to zero.
    /// </summary>
    private int _restarts;

    /// <summary>
    /// The hard drop's rung: nothing more than the 2 s, and the ladder starts over.
    /// </summary>
    public TimeSpan NextAfterDrop()
    {
        _restarts = 0;
        return AfterDrop;
    }

    /// <summary>Delay before the next launch; <paramref name="ranFor"/> is how long the last one survived.</summary>
    public TimeSpan Next(TimeSpan ranFor)
    {
        // The reset happens before the delay is computed, so a run of 10 minutes or more is itself
        // answered with the 10 s first rung.
        if (ranFor >= CleanRun)
        {
            _restarts = 0;
        }
        // Rung n is First shifted left by n. Rungs 0 to 4 give 10, 20, 40, 80 and 160 s. Rung 5
        // gives 320 s, which the Min on the return line cuts to 300 s.
        var delay = First.Ticks << Math.Min(_restarts, 10); // overflow-safe ceiling on _restarts
        _restarts++;
        // From rung 5 onward every delay is the 5-minute ceiling, however high the counter climbs.
        return TimeSpan.FromTicks(Math.Min(delay, Max.Ticks));
    }
}
