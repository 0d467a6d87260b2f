/*
 * The sending half of the Pitch link: one datagram to the router, and recognising the router's
 * DISCONNECT reply.
 */
namespace CYDELIN.Feeder.Core;

public sealed partial class PitchUplink
{
    /// <summary>Sends <paramref name="payload"/> as one datagram to the router; throws when there is
    /// no connection or the socket fails.</summary>
    private Task SendRawAsync(ReadOnlyMemory<byte> payload, CancellationToken ct) =>
        throw new NotImplementedException();

    /// <summary>True when the router's reply is its DISCONNECT.</summary>
    private static bool IsDisconnect(byte[] reply) => throw new NotImplementedException();
}
