/*
 * Queues command lines in a bounded channel and writes them to one stream from a single background
 * task, so callers never wait on I/O. TrySend checks and enqueues without blocking, and the loop
 * writes and flushes each command under the timeout. The first failure is kept in Error and closes
 * the queue, after which every send returns false; a failure can be a bad line, a full queue or a
 * transport error. Complete or DisposeAsync end the queue, and the loop then drains any leftovers
 * and disposes the stream, which the writer owns.
 */
using System.Text;
using System.Threading.Channels;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// Audio and SDR devices listed by the decoder, with warnings.
/// </summary>
public sealed record DecoderInventory(
    IReadOnlyList<DeviceMessage> Audio,
    IReadOnlyList<SdrDeviceMessage> Sdr,
    IReadOnlyList<string> Warnings)
{
    /// <summary>The listing's warnings worth telling, one per line; null when there are none.</summary>
    public string? Message { get; init; }
}

/// <summary>
/// Writes newline-terminated commands to a stream from a single background loop.
/// </summary>
public sealed class DecoderCommandWriter : IAsyncDisposable
{
    private readonly Channel<byte[]> queue;
    private readonly Stream stream;
    /// <summary>
    /// Holds the first failure reason only; it is set by CompareExchange and read with Volatile.
    /// </summary>
    private string? error;

    public string? Error => Volatile.Read(ref error);

    public Task Completion { get; }

    /// <param name="timeout"> for every send and flush (default 1 second).</param>
    /// <exception cref="ArgumentOutOfRangeException">Capacity outside 1..256 or timeout not above zero and at most 10 seconds.</exception>
    public DecoderCommandWriter(Stream stream, int capacity = 64, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var limit = timeout ?? TimeSpan.FromSeconds(1);
        if (capacity is < 1 or > 256 || limit <= TimeSpan.Zero || limit > TimeSpan.FromSeconds(10))
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        this.stream = stream;
        // With FullMode.Wait, TryWrite returns false on a full queue rather than dropping an item,
        // and TrySend turns that false into an overflow failure.
        queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait,
        });

        Completion = Task.Run(async () =>
        {
            try
            {
                await foreach (var bytes in queue.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    // Once a failure is recorded, writing stops even if commands are still queued.
                    if (Error is not null)
                    {
                        break;
                    }

                    using var cancel = new CancellationTokenSource(limit);
                    // The token asks the stream to cancel, and WaitAsync(limit) stops waiting even
                    // if the stream ignores the token; either way the exception reaches the catch
                    // below and becomes a transport failure.
                    await stream.WriteAsync(bytes, cancel.Token).AsTask().WaitAsync(limit).ConfigureAwait(false);
                    await stream.FlushAsync(cancel.Token).WaitAsync(limit).ConfigureAwait(false);
                }
            }
            catch (Exception error)
            {
                Fail($"Command transport failed: {error.Message}");
            }
            finally
            {
                // The writer is closed before the reader is drained, so a TrySend from this point
                // fails instead of queueing bytes that would never be written.
                queue.Writer.TryComplete();
                while (queue.Reader.TryRead(out _))
                {
                }

                try
                {
                    // This runs on every exit path; an error from disposing is recorded only if no
                    // earlier failure was kept.
                    stream.Dispose();
                }
                catch (Exception error)
                {
                    Fail(error.Message);
                }
            }
        });
    }

    /// <summary>Queues one command line; false if it is invalid, the queue is full or the transport has failed.</summary>
    public bool TrySend(string line)
    {
        if (Error is not null)
        {
            return false;
        }

        // A line must be 1 to 8192 chars, at most 8192 UTF-8 bytes, and hold no CR or LF, since
        // "\n" terminates each command.
        if (string.IsNullOrEmpty(line) || line.Length > 8192 || line.Contains('\n') || line.Contains('\r')
            || Encoding.UTF8.GetByteCount(line) > 8192)
        {
            // An invalid line is fatal to the writer: it records the error and closes the queue,
            // so later valid lines are refused too.
            Fail("Invalid command line.");
            return false;
        }

        if (!queue.Writer.TryWrite(Encoding.UTF8.GetBytes(line + "\n")))
        {
            Fail("Command queue overflow or closed transport.");
            return false;
        }

        return true;
    }

    private void Fail(string reason)
    {
        Interlocked.CompareExchange(ref error, reason, null);
        queue.Writer.TryComplete();
    }

    /// <summary>
    /// The loop then writes what is already queued and exits, unless a failure stops it first.
    /// </summary>
    public void Complete() => queue.Writer.TryComplete();

    public async ValueTask DisposeAsync()
    {
        Complete();
        // Completion does not fault, because the loop catches its own exceptions; the outcome is
        // read from Error.
        await Completion.ConfigureAwait(false);
    }
}
