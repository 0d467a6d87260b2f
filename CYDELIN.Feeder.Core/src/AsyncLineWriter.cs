/*
 * Write stamps each line and queues it in a bounded channel. One background task, started by the
 * constructor, drains the channel to a DailyLog, copies the log's Error after each write, and
 * disposes the log when the channel is completed. A line that cannot be queued only bumps a shared
 * counter, which the task reports as a summary line after each batch. StopAsync completes the
 * channel and waits a limited time for the task.
 */
using System.Threading.Channels;

namespace CYDELIN.Feeder.Core;

/// <summary>A bounded background log writer: one task owns the log file.</summary>
/// <remarks>Every log line goes through here. <see cref="Write"/> stamps its own time, claims
/// its place at once, and returns; it never waits on the disk. Lines are written in the order
/// they were stamped. A line that finds the buffer full is counted, and the count is written
/// in its place.</remarks>
public sealed class AsyncLineWriter {
    /// <summary>
    /// Once 4096 lines are queued, TryWrite returns false instead of waiting.
    /// </summary>
    private const int Capacity = 4096;

    private readonly DailyLog _log;
    private readonly TimeProvider _time;
    private readonly Task _writer;
    /// <summary>
    /// Volatile, so callers of Error see the value most recently set by the writer task.
    /// </summary>
    private volatile string? _error;
    /// <summary>
    /// Incremented by callers of Write and reset by the task; every access goes through
    /// Interlocked.
    /// </summary>
    private long _dropped;
    /// <summary>
    /// Holds the first stop, so a repeated StopAsync call returns the same task.
    /// </summary>
    private Task? _stopped;

    /* SingleReader: WriteAsync is the only thing that drains. */
    private readonly Channel<(DateTimeOffset Utc, string Text)> _lines =
        Channel.CreateBounded<(DateTimeOffset Utc, string Text)>(
            new BoundedChannelOptions(Capacity) { SingleReader = true });

    /* Stamp and send under one lock, so the stamps agree with the channel's order. */
    private readonly object _order = new();

    public AsyncLineWriter(DailyLog log, TimeProvider? time = null) {
        _log = log;
        _time = time ?? TimeProvider.System;
        _writer = Task.Run(WriteAsync);
    }

    public string? Error => _error;

    public void Write(string line) {
        if (!Enqueue(line)) {
            Interlocked.Increment(ref _dropped);
        }
    }

    /// <summary><c>false</c> when the buffer is full or the writer is stopped.</summary>
    private bool Enqueue(string line) {
        lock (_order) {
            // After TryComplete, TryWrite returns false, so lines written after a stop are counted
            // like lines that met a full buffer.
            return _lines.Writer.TryWrite((_time.GetUtcNow(), line));
        }
    }

    /// <summary>Stops taking lines; the task writes those already queued and then closes the
    /// file. Waits at most <paramref name="wait"/> for it.</summary>
    public Task StopAsync(TimeSpan wait) => _stopped ??= StopCoreAsync(wait);

    private async Task StopCoreAsync(TimeSpan wait) {
        _lines.Writer.TryComplete();
        try {
            // Waiting on the injected TimeProvider lets the timeout follow a test clock.
            await _writer.WaitAsync(wait, _time).ConfigureAwait(false);
        } catch (TimeoutException) {
            // Gave up waiting; the task still closes the file when it is done.
        }
    }

    private async Task WriteAsync() {
        try {
            // Returns false only once the channel is completed and empty, which ends the loop.
            while (await _lines.Reader.WaitToReadAsync().ConfigureAwait(false)) {
                while (_lines.Reader.TryRead(out var line)) {
                    WriteLine(line.Utc, line.Text);
                }
                // The summary is queued rather than written directly, so it follows the lines
                // already queued. If the buffer is full again, the count is restored: 5 lost lines
                // go back into _dropped and are reported after the next batch.
                long lost = Interlocked.Exchange(ref _dropped, 0);
                if (lost > 0 && !Enqueue(Behind(lost))) {
                    Interlocked.Add(ref _dropped, lost);
                }
            }
            // Queuing is closed by now, so any remaining count is written directly with the
            // current time.
            long left = Interlocked.Exchange(ref _dropped, 0);
            if (left > 0) {
                WriteLine(_time.GetUtcNow(), Behind(left));
            }
        } finally {
            // The log is disposed only by this task, after the last line it writes.
            _log.Dispose();
        }
    }

    private static string Behind(long lost) =>
        $"{lost} log lines were not written: the log was behind.";

    private void WriteLine(DateTimeOffset utc, string text) {
        try {
            _log.Write(utc, text);
            _error = _log.Error;
        } catch (Exception) {
            // A line that cannot be written must not stop the writer.
        }
    }
}
