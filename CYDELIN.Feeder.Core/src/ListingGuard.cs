/*
 * Carries partial device inventories out of failed or timed-out listings. It also lets later
 * callers reuse a timed-out listing's partial result while that listing's task still runs. Cut
 * stores the most recent timeout, and StillHeld reports its Partial only until the held task
 * completes.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>
/// A device listing timed out; <see cref="Held"/> is the listing still running, <see cref="Partial"/> what was gathered.
/// </summary>
public sealed class ListingTimeoutException(string message, Task held, DecoderInventory partial)
    : TimeoutException(message)
{
    public Task Held { get; } = held;

    public DecoderInventory Partial { get; } = partial;
}

/// <summary>
/// A device listing failed; <see cref="Partial"/> is what was gathered.
/// </summary>
public sealed class ListingFailedException(string message, DecoderInventory partial)
    : InvalidOperationException(message)
{
    public DecoderInventory Partial { get; } = partial;
}

/// <summary>
/// Remembers the last listing timeout while its <see cref="ListingTimeoutException.Held"/> task is still running.
/// </summary>
public sealed class ListingGuard
{
    /// <summary>
    /// Only the latest timeout is kept and a new Cut replaces it; a completed one is never cleared,
    /// just ignored.
    /// </summary>
    private ListingTimeoutException? _cut;

    /// <summary>Records the timeout.</summary>
    public void Cut(ListingTimeoutException timeout) => Volatile.Write(ref _cut, timeout);

    /// <summary>Partial inventory while the timed-out listing still runs; <c>null</c> when nothing is held.</summary>
    public DecoderInventory? StillHeld
    {
        get
        {
            var cut = Volatile.Read(ref _cut);

            // Completion in any way, whether success, fault or cancellation, ends the hold and
            // makes this null.
            return cut?.Held is { IsCompleted: false } ? cut.Partial : null;
        }
    }
}
