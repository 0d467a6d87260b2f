/*
 * The byte half of PitchUplink. SendRawAsync puts one datagram on the current socket generation,
 * trying up to MaxSendAttempts times, and throws when there is no connection to send on or every
 * attempt failed; SendAsync turns that into a link fault, and the host queues the packet for a
 * resend. IsDisconnect tells the router's DISCONNECT apart from its other replies.
 */
using System.Net.Sockets;
using System.Text;

namespace CYDELIN.Feeder.Core;

public sealed partial class PitchUplink
{
    /// <summary>
    /// Send one datagram to the router on the current connection. It throws
    /// <see cref="InvalidOperationException"/> when there is no connection, or while the link is
    /// <see cref="UplinkState.Down"/> (the router said DISCONNECT or stopped answering, and has not
    /// answered a new handshake yet), and rethrows the last socket fault once
    /// <see cref="MaxSendAttempts"/> attempts have failed.
    /// </summary>
    private async Task SendRawAsync(ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            if (BeforeSendAttempt is { } hook)
                await hook(attempt).ConfigureAwait(false);
            // Read on every attempt, so a retry goes out on the generation a reconnect has just
            // installed rather than on a disposed one.
            var connection = _connection ?? throw new InvalidOperationException("not connected");
            if (State == UplinkState.Down)
                throw new InvalidOperationException("the link is down");
            try
            {
                await connection.Client.SendAsync(payload, connection.Endpoint, ct).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException && attempt + 1 < MaxSendAttempts)
            {
            }
        }
    }

    /// <summary>
    /// True for the router's DISCONNECT reply: the ASCII word, with surrounding blanks, line ends
    /// or NULs ignored.
    /// </summary>
    private static bool IsDisconnect(byte[] buffer)
        => Encoding.ASCII.GetString(buffer).Trim().Trim('\0').Equals("DISCONNECT", StringComparison.Ordinal);
}
