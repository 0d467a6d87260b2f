/*
 * The aggregator session: logs in to the aggregator's control port, raises every datagram it
 * receives, keeps the login alive and recovers from silence, and reports its state as it goes.
 */
namespace CYDELIN.Feeder.Core;

public sealed class CydelinSourceSession(CydelinSourceOptions options, TimeProvider time)
{
    public event Action<string>? Log;

    public event Action<SourceState>? StateChanged;

    /// <summary>Each datagram as received.</summary>
    public event Action<ReadOnlyMemory<byte>>? DatagramReceived;

    /// <summary>Runs the session until <paramref name="ct"/> is cancelled or the aggregator refuses it for good.</summary>
    public Task RunAsync(CancellationToken ct) => throw new NotImplementedException();
}
