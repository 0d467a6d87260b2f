/*
 * Logs in to an aggregator's login (Control) port and hands on every datagram it sends, raw, for
 * DatagramNormalizer to judge. It keeps the login alive, watches for silence, and logs in again
 * by itself after silence, an unanswered login or a socket fault. RunAsync returns only when it
 * is cancelled or when the aggregator refuses the login, which is final.
 *
 * Wire contract (the same text heads stubs/aggregator/Program.cs; UDP, every control datagram
 * ASCII):
 *   1. The client sends, from one UDP socket to Host:ControlPort, the login
 *        *LOGIN|<Username>|<ClientVersion>|<ComputerId>
 *   2. The server answers from that port, within the client's HandshakeTimeout, with
 *        *OK <text>        accepted: the server then streams datagrams to the client's endpoint
 *        *REFUSED <text>   refused, finally: the client does not log in again
 *   3. After *OK every datagram from the server is raised raw: frames (binary or text), its
 *      keep-alives ("*..."), status ("s:..."), stats ("<digit>...$...") and "Rejected"
 *      (frames the ring refused). The feeder's DatagramNormalizer sorts them.
 *   4. The client sends *KEEPALIVE to Host:ControlPort from the same socket every
 *      KeepAliveInterval.
 *   5. A client that hears nothing for a whole SilenceCheckInterval drops its socket and logs in
 *      again (1) from a fresh one; the server starts a new stream for that login.
 *
 * States: Receiving once a login is accepted; OutOfRange while the aggregator does not answer a
 * login or has gone silent; Failed after a socket or name fault, retried after one
 * SilenceCheckInterval; Rejected on a refusal; Stopped when RunAsync returns.
 */
using System.Net.Sockets;
using System.Text;

namespace CYDELIN.Feeder.Core;

/// <summary>One feeder's login to an aggregator, and the datagrams it streams back.</summary>
public sealed class CydelinSourceSession
{
    private const string LoginVerb = "*LOGIN|";
    private const string Accepted = "*OK";
    private const string Refused = "*REFUSED";
    private const string KeepAlive = "*KEEPALIVE";

    private readonly CydelinSourceOptions _options;
    private readonly TimeProvider _time;
    private SourceState _state;

    public CydelinSourceSession(CydelinSourceOptions options, TimeProvider time)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _time = time;
    }

    /// <summary>A line for the feeder's log.</summary>
    public event Action<string>? Log;

    /// <summary>Raised on every change of state.</summary>
    public event Action<SourceState>? StateChanged;

    /// <summary>Every datagram the aggregator sends, as it arrived.</summary>
    public event Action<ReadOnlyMemory<byte>>? DatagramReceived;

    private string Where => $"{_options.Host}:{_options.ControlPort}";

    /// <summary>
    /// Log in, receive, and log in again whenever the aggregator goes quiet or a fault ends the
    /// login, until <paramref name="ct"/> is cancelled or the login is refused.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (await LoginAndReceiveAsync(ct).ConfigureAwait(false))
                        return;
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
                {
                    Set(SourceState.Failed, $"Aggregator {Where}: {ex.Message}. Logging in again in {_options.SilenceCheckInterval.TotalSeconds:0} s.");
                    await Task.Delay(_options.SilenceCheckInterval, _time, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            Set(SourceState.Stopped, null);
        }
    }

    /// <summary>
    /// One login on a fresh socket. Returns true when the login was refused, false when the
    /// aggregator did not answer or went silent, so the caller logs in again.
    /// </summary>
    private async Task<bool> LoginAndReceiveAsync(CancellationToken ct)
    {
        var endpoint = HostResolver.ResolvePreferIPv4(_options.Host, _options.ControlPort)
            ?? throw new InvalidOperationException($"cannot resolve '{_options.Host}'");
        using var client = new UdpClient(endpoint.AddressFamily);
        // Connected, so only the aggregator's datagrams arrive and a closed port surfaces as a
        // socket fault.
        client.Connect(endpoint);
        await client.SendAsync(Encoding.ASCII.GetBytes($"{LoginVerb}{_options.Username}|{_options.ClientVersion}|{_options.ComputerId}"), ct).ConfigureAwait(false);

        // The answer: every datagram is raised, and the first *OK or *REFUSED decides.
        var asked = _time.GetTimestamp();
        string answer;
        while (true)
        {
            var left = _options.HandshakeTimeout - _time.GetElapsedTime(asked);
            UdpReceiveResult result;
            try
            {
                result = await client.ReceiveAsync(ct).AsTask().WaitAsync(left > TimeSpan.Zero ? left : TimeSpan.Zero, _time, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                Set(SourceState.OutOfRange, $"Aggregator {Where} did not answer the login within {_options.HandshakeTimeout.TotalSeconds:0} s; logging in again.");
                return false;
            }
            DatagramReceived?.Invoke(result.Buffer);
            answer = Encoding.ASCII.GetString(result.Buffer).Trim();
            if (answer.StartsWith(Refused, StringComparison.Ordinal))
            {
                Set(SourceState.Rejected, $"Aggregator {Where} refused the login as {_options.Username} ({answer[Refused.Length..].Trim()}); not logging in again.");
                return true;
            }
            if (answer.StartsWith(Accepted, StringComparison.Ordinal))
                break;
        }
        Set(SourceState.Receiving, $"Logged in to aggregator {Where} as {_options.Username} ({answer[Accepted.Length..].Trim()}).");

        using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var heard = 0;
        var receive = ReceiveAsync(client, () => Volatile.Write(ref heard, 1), session.Token);
        var keepAlive = KeepAliveAsync(client, session.Token);
        var silence = SilenceAsync(() => Interlocked.Exchange(ref heard, 0) == 1, session.Token);
        var first = await Task.WhenAny(receive, keepAlive, silence).ConfigureAwait(false);
        await session.CancelAsync().ConfigureAwait(false);
        // The run's cancellation, or a fault of the receive or keep-alive loop, goes to the
        // caller; only the silence check ends a login quietly.
        ct.ThrowIfCancellationRequested();
        if (first != silence)
            await first.ConfigureAwait(false);
        Set(SourceState.OutOfRange, $"Aggregator {Where} sent nothing for {_options.SilenceCheckInterval.TotalSeconds:0} s; logging in again.");
        return false;
    }

    private async Task ReceiveAsync(UdpClient client, Action heard, CancellationToken ct)
    {
        while (true)
        {
            var result = await client.ReceiveAsync(ct).ConfigureAwait(false);
            heard();
            DatagramReceived?.Invoke(result.Buffer);
        }
    }

    private async Task KeepAliveAsync(UdpClient client, CancellationToken ct)
    {
        var bytes = Encoding.ASCII.GetBytes(KeepAlive);
        while (true)
        {
            await Task.Delay(_options.KeepAliveInterval, _time, ct).ConfigureAwait(false);
            _options.BeforeKeepAlive?.Invoke();
            await client.SendAsync(bytes, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Completes when a whole check interval passed with nothing heard.</summary>
    private async Task SilenceAsync(Func<bool> heardSinceLastCheck, CancellationToken ct)
    {
        do
            await Task.Delay(_options.SilenceCheckInterval, _time, ct).ConfigureAwait(false);
        while (heardSinceLastCheck());
    }

    /// <summary>A new state is raised and its line logged; a repeated state stays quiet.</summary>
    private void Set(SourceState state, string? line)
    {
        if (state == _state) return;
        _state = state;
        if (line is not null) Log?.Invoke(line);
        StateChanged?.Invoke(state);
    }
}
