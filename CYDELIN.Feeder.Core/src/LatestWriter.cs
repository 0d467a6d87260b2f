/*
 * A single-slot background writer. Write keeps only the newest value and returns at once; one
 * loop on the thread pool hands the values to the callback one at a time, so a value written
 * while the disk is busy is overtaken by the next one and never waits. StopAsync takes no more
 * values, lets the loop write the last pending one, and reports whether that finished in time.
 */
namespace CYDELIN.Feeder.Core;

public sealed class LatestWriter<T>(Action<T> write)
{
    private readonly object _gate = new();
    private T _value = default!;
    private bool _pending;
    private bool _stopped;
    /// <summary>The loop now running, or the one that ran last; completed when idle.</summary>
    private Task _loop = Task.CompletedTask;
    private bool _running;

    /// <summary>Replaces any value not yet written; ignored after <see cref="StopAsync"/>.</summary>
    public void Write(T value)
    {
        lock (_gate)
        {
            if (_stopped) return;
            _value = value;
            _pending = true;
            if (_running) return;
            _running = true;
            _loop = Task.Run(Drain);
        }
    }

    /// <summary>Stops taking values and waits at most <paramref name="wait"/> for the last one to be
    /// written: true when it was (or nothing was pending), false when the wait ran out.</summary>
    public async Task<bool> StopAsync(TimeSpan wait, TimeProvider time)
    {
        Task loop;
        lock (_gate)
        {
            _stopped = true;
            loop = _loop;
        }
        try
        {
            await loop.WaitAsync(wait, time).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException) { return false; }
    }

    private void Drain()
    {
        while (true)
        {
            T value;
            lock (_gate)
            {
                if (!_pending)
                {
                    _running = false;
                    return;
                }
                value = _value;
                _value = default!;
                _pending = false;
            }
            // The callback reports its own failures; one that throws must not end the loop with a
            // value still pending.
            try { write(value); }
            catch (Exception) { }
        }
    }
}
