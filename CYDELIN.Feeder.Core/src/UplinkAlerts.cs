/*
 * Keeps a table of open outages keyed per destination and decides when a state change earns a
 * line. A line goes out for the first Down, as a reminder once ReAlertInterval has passed since
 * the last line, and on recovery to Acked. Times are the injected TimeProvider's timestamps. A
 * lock guards the table, so Update can be called from several links at once.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>
/// Turns per-destination link states into alert lines: one when a wire goes down — with
/// reminders at most every <see cref="ReAlertInterval"/> — and one when it is acknowledged
/// again, with what the outage cost in retries.
/// </summary>
public sealed class UplinkAlerts(TimeProvider time)
{
    /// <summary>
    /// Shortest gap between two down-reminders for one wire.
    /// </summary>
    public static readonly TimeSpan ReAlertInterval = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    /// <summary>
    /// Since is when the outage began, RemindedAt is when its last alert line went out, and Retries
    /// is the latest count reported while down.
    /// </summary>
    private readonly Dictionary<string, (long Since, long RemindedAt, int Retries)> _down = new(StringComparer.Ordinal);

    /// <param name="label">The wire's configured name — what the operator can match to a config entry.</param>
    /// <param name="retries">The count published with this state change.</param>
    /// <returns>The line to write, or <see langword="null"/> when this update needs none.</returns>
    public string? Update(string key, string label, UplinkState state, int retries)
    {
        var now = time.GetTimestamp();

        lock (_gate)
        {
            if (state == UplinkState.Down)
            {
                if (!_down.TryGetValue(key, out var outage))
                {
                    _down[key] = (now, now, retries);
                    return $"[ALERT] Not pitching to {label} ({key}): no reply; self-heal is retrying.";
                }

                // Example: a link goes down at 0. Down updates at 3 min stay silent, one at 6 min
                // says "down for 6 min", and the next reminder then waits until 11 min.
                if (time.GetElapsedTime(outage.RemindedAt, now) < ReAlertInterval)
                {
                    _down[key] = outage with { Retries = retries };
                    return null;
                }

                _down[key] = (outage.Since, now, retries);
                return $"[ALERT] Not pitching to {label} ({key}): down for {Duration(time.GetElapsedTime(outage.Since, now))}; "
                    + $"self-heal retry #{retries}.";
            }

            // States other than Down and Acked leave an open outage in place and return nothing.
            // The recovery line reports the retries recorded by the last Down update, not the
            // count passed with Acked.
            if (state == UplinkState.Acked && _down.Remove(key, out var recovered))
            {
                var retried = recovered.Retries == 1 ? "1 retry" : $"{recovered.Retries} retries";
                return $"[recovered] Pitching to {label} ({key}) again after {retried}; "
                    + $"down for {Duration(time.GetElapsedTime(recovered.Since, now))}.";
            }
        }

        return null;
    }

    /// <summary>
    /// Forgets every open outage.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _down.Clear();
        }
    }

    /// <summary>Seconds first, minutes once the gap is a minute or more.</summary>
    private static string Duration(TimeSpan span) =>
        span < TimeSpan.FromMinutes(1) ? $"{Math.Max(0, (int)span.TotalSeconds)} s" : $"{(int)span.TotalMinutes} min";
}
