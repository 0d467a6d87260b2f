/*
 * Resolves a host name to one endpoint. The lookup is held to a timeout, and the first IPv4
 * address wins. The public overload uses DNS with Timeout. The internal overload takes any lookup
 * and timeout and blocks the caller until one of them finishes.
 */
using System.Net;
using System.Net.Sockets;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// Resolves a destination host once, preferring IPv4.
/// </summary>
/// <remarks>
/// Receivers binding to <c>0.0.0.0</c> only accept IPv4. Resolving here, with a short timeout, keeps one address per destination.
/// A destination that does not resolve in time answers <see langword="null"/>.
/// </remarks>
public static class HostResolver
{
    /// <summary>How long to wait for the resolver.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>The first IPv4 address, or the first address of any family if there is none.</summary>
    /// <remarks>An empty answer gives null.</remarks>
    public static IPAddress? PreferIPv4(IPAddress[] addresses)
        => Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork) ?? (addresses.Length == 0 ? null : addresses[0]);

    /// <summary>The destination with an IPv4 address if there is one, or null if it does not resolve in time.</summary>
    public static IPEndPoint? ResolvePreferIPv4(string host, int port)
        => ResolvePreferIPv4(host, port, (h, token) => Dns.GetHostAddressesAsync(h, token), Timeout);

    /// <summary>
    /// The calling thread is blocked for up to the timeout.
    /// </summary>
    internal static IPEndPoint? ResolvePreferIPv4(
        string host,
        int port,
        Func<string, CancellationToken, Task<IPAddress[]>> lookup,
        TimeSpan timeout)
    {
        // Bounded and cancelled: a lookup that outlives the timeout is told to stop.
        using var cancel = new CancellationTokenSource();
        try
        {
            var resolved = PreferIPv4(lookup(host, cancel.Token).WaitAsync(timeout).GetAwaiter().GetResult());
            // An empty answer yields null, not an endpoint.
            return resolved is null ? null : new IPEndPoint(resolved, port);
        }
        catch
        {
            // Timed out or failed: stop the lookup and report no address.
            try
            {
                // WaitAsync only stops waiting; cancelling this token is what tells the lookup
                // itself to stop.
                cancel.Cancel();
            }
            catch (AggregateException)
            {
                // A cancellation callback threw; the answer is still no address.
            }

            return null;
        }
    }
}
