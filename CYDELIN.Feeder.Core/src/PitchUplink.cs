/*
 * Keeps one UDP socket generation at a time talking to the router and moves the link between Acked
 * and Down. ConnectAsync runs under _gate: it builds a client, sends the handshake, swaps the
 * client in through DisconnectInternalAsync and starts ReceiveLoopAsync on it. Each reply goes to
 * MarkAcked; a DISCONNECT, failed send or idle timeout goes to OnLinkFault, which raises a
 * throttled ConnectionLost and calls MarkDown. MarkDown starts HealLoopAsync, which calls
 * ReconnectAsync with growing delays until a reply arrives. The host calls CheckIdle periodically.
 * CheckIdle picks between a quiet refresh and a fault, and _stateGate guards the shared health
 * fields.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// One rhPitch uplink connection to a router, which a host or a desktop feeder
/// connects to as a <b>pitch</b>.
/// </summary>
/// <remarks>
/// <para>
/// The handshake sends <c>*^&lt;pitch name&gt;</c> (an ENTER), then <c>*&amp;P &lt;version&gt;</c>.
/// The link tracks the router's replies, which tell it the aggregator assignment.
/// </para>
/// <para>
/// The link is UDP and <b>acknowledgement-first</b> (<see cref="UplinkState"/>). UDP has no
/// connection, so the closest thing to a link indicator is whether the router is answering.
/// The link refreshes the handshake on its own when the inbound path stays silent
/// (see <see cref="CheckIdle"/>). It rebuilds the socket so its NAT mapping is fresh before
/// it asks again. While the router stays silent, it backs off toward <see cref="SelfHealMaxDelay"/>
/// (see <see cref="StartHealLoop"/>).
/// </para>
/// <para>
/// This type never marshals onto a main thread. <see cref="ConnectAsync"/> and
/// <see cref="SendAsync(string,CancellationToken)"/> run their continuations with
/// <c>ConfigureAwait(false)</c>.
/// </para>
/// </remarks>
public sealed partial class PitchUplink : IAsyncDisposable
{
    /// <summary>
    /// How long the inbound path may stay silent before <see cref="CheckIdle"/> considers the
    /// link deaf and refreshes the handshake. The refresh rebuilds the socket so its NAT
    /// mapping is fresh before it asks again.
    /// </summary>
    public static readonly TimeSpan ReconnectIdleThreshold = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Beyond this time since the last acknowledgement, the quiet refresh steps aside
    /// (<see cref="StartQuietRefresh"/>). <see cref="CheckIdle"/> then reports a link fault,
    /// and the <see cref="StartHealLoop"/> backoff takes over.
    /// </summary>
    public static readonly TimeSpan QuietRefreshMaxDuration = TimeSpan.FromMinutes(4);

    /// <summary>
    /// Minimum spacing between <see cref="ConnectionLost"/> notifications on this link.
    /// A wedged inbound stream would otherwise hand the host a notification per event.
    /// It is measured on the injected <see cref="TimeProvider"/>'s timestamps.
    /// </summary>
    public static readonly TimeSpan ConnectionLostNotifyInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long <see cref="ConnectAsync"/> waits for the handshake sends to complete before
    /// it gives up with a <see cref="TimeoutException"/>.
    /// </summary>
    internal static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Number of send attempts allowed for one send.
    /// </summary>
    internal const int MaxSendAttempts = 4;

    /// <summary>
    /// Base delay of the exponential self-heal ladder while the link is
    /// <see cref="UplinkState.Down"/>.
    /// </summary>
    private static readonly TimeSpan SelfHealBaseDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Ceiling of that ladder: the steady-state interval while the router stays silent.
    /// </summary>
    private static readonly TimeSpan SelfHealMaxDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long <see cref="DisposeAsync"/> waits for the gate held by an in-flight
    /// <see cref="ConnectAsync"/>. If the gate is still held at the deadline, the socket is
    /// closed without it.
    /// </summary>
    internal static readonly TimeSpan DisposeWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Winsock <c>SIO_UDP_CONNRESET</c> (<c>WSAIOW(IOC_VENDOR, 12)</c>).
    /// </summary>
    private const int SioUdpConnReset = unchecked((int)0x9800_000C);

    /// <summary>
    /// One generation of the socket: the client and the endpoint it was bound to, paired
    /// so that a send never goes out on a fresh client toward the previous endpoint.
    /// </summary>
    private sealed record Connection(UdpClient Client, IPEndPoint Endpoint);

    /// <summary>
    /// Replaced on each ConnectAsync when the resolver returns non-null. Otherwise the previous
    /// value is kept.
    /// </summary>
    private IPEndPoint? _endpoint;
    private readonly string? _host;
    /// <summary>
    /// Called once per ConnectAsync, inside the gate.
    /// </summary>
    private readonly Func<IPEndPoint> _resolveEndpoint;
    private readonly string _pitchName;
    private readonly string _version;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Volatile because the receive, heal and refresh workers read it without a lock. It is set
    /// only in DisposeAsync.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// The current generation. ConnectAsync and DisposeAsync swap it through
    /// DisconnectInternalAsync. It is null before the first connect and after a gated dispose.
    /// CheckIdle, SendKeepaliveAsync and Current read it without a lock.
    /// </summary>
    private volatile Connection? _connection;
    /// <summary>
    /// This token source and the loop task belong to the current generation and are replaced only
    /// while _gate is held.
    /// </summary>
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveLoop;
    /// <summary>
    /// Raw TimeProvider timestamp of the last successful handshake or non-DISCONNECT reply.
    /// CheckIdle measures silence from it with GetElapsedTime.
    /// </summary>
    private long _lastInboundTs;
    /// <summary>
    /// Null until the first ConnectionLost has fired. After that it holds the timestamp of the last
    /// notification that actually fired.
    /// </summary>
    private long? _lastLostNotifyTs;
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
    private readonly Func<TimeSpan, TimeSpan> _jitter;
    private UplinkState _state;
    /// <summary>
    /// Wall-clock time, exposed as LastAckAt. The monotonic _lastAckTs below is the value CheckIdle
    /// compares against, so clock adjustments do not affect the idle decisions.
    /// </summary>
    private DateTimeOffset? _lastAckAt;
    private long? _lastAckTs;
    private DateTimeOffset? _downSince;
    private TimeSpan? _nextRetryIn;
    private string? _lastAggregator;
    /// <summary>
    /// Reset to 0 on every Down or Acked edge. It is pre-incremented before each delay, so the
    /// first delay uses exponent 1.
    /// </summary>
    private int _backoffExponent;
    private Task? _healLoop;
    private CancellationTokenSource? _healCts;
    /// <summary>
    /// Set while a StartQuietRefresh worker runs and cleared in that worker's finally, so repeated
    /// CheckIdle calls do not stack connects.
    /// </summary>
    private volatile bool _quietRefreshInFlight;
    /// <summary>
    /// Incremented in ReconnectAsync and zeroed by every reply. It is accessed only through
    /// Interlocked and Volatile.
    /// </summary>
    private int _retryCount;

    /// <summary>
    /// Serializes <see cref="ConnectAsync"/> / <see cref="DisposeAsync"/>. It is task-aware
    /// rather than a blocking lock, because these methods await while holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Guards <c>_lastLostNotifyTs</c> for the <see cref="ConnectionLost"/> throttle.
    /// </summary>
    private readonly object _lostNotifyGate = new();

    /// <summary>
    /// Lock for the state transitions. It guards <c>_state</c>, <c>_lastAckAt</c>,
    /// <c>_lastAckTs</c>, <c>_downSince</c>, <c>_nextRetryIn</c>, <c>_lastAggregator</c>,
    /// <c>_backoffExponent</c>, <c>_healLoop</c> and <c>_healCts</c>. It is kept separate from
    /// <see cref="_gate"/>. Values are captured under the lock and used outside it, so no
    /// <c>await</c> runs inside.
    /// </summary>
    private readonly object _stateGate = new();

    /// <summary>
    /// The router's last reply text, recorded by <see cref="ReceiveLoopAsync"/>.
    /// It is <c>"blind"</c> until a reply arrives or after <see cref="ReconnectAsync"/>.
    /// </summary>
    public string Status
    {
        get;
        private set;
    } = "blind";

    /// <param name="endpoint">Resolved <c>host:port</c> of the router.</param>
    /// <param name="pitchName">This pitch's name, sent as the ENTER batch (<c>*^</c> + name).</param>
    /// <param name="version">Pitch version reported to the router (<c>*&amp;P</c>); defaults to <c>"0.0"</c>.</param>
    /// <param name="timeProvider">Injected time source; defaults to <see cref="TimeProvider.System"/>.</param>
    /// <param name="resolveEndpoint">
    /// Re-resolves the endpoint for the fresh socket each connect opens.
    /// Defaults to returning <paramref name="endpoint"/>.
    /// </param>
    /// <param name="delayAsync">
    /// Delay awaited between self-heal attempts. Defaults to <c>Task.Delay</c>.
    /// </param>
    /// <param name="jitter">
    /// Maps the backoff ladder's nominal delay to the delay actually awaited. Defaults to
    /// full jitter (a uniform draw in <c>[0, nominal]</c>).
    /// </param>
    /// <param name="host">Hostname the router was specified by, for diagnostics.</param>
    public PitchUplink(
        IPEndPoint endpoint,
        string pitchName,
        string version,
        TimeProvider? timeProvider = null,
        Func<IPEndPoint>? resolveEndpoint = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        Func<TimeSpan, TimeSpan>? jitter = null,
        string? host = null)
    {
        _endpoint = endpoint;
        _host = host;
        // A null pitch name throws here. A null version falls back to "0.0".
        _pitchName = pitchName ?? throw new ArgumentNullException(nameof(pitchName));
        _version = version ?? "0.0";
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The default resolver captures the constructor's endpoint, so every reconnect targets the
        // same address.
        _resolveEndpoint = resolveEndpoint ?? (() => endpoint);
        // The default waits on the system timer, not on _timeProvider. A fake TimeProvider
        // therefore does not shorten the heal delays unless delayAsync is also supplied.
        _delayAsync = delayAsync ?? ((d, ct) => Task.Delay(d, ct));
        _jitter = jitter ?? FullJitter;
    }

    // ------------------------------------------------------------------
    //  Host-visible diagnostic state. It is set and read under _stateGate.
    //  Transitions run through MarkDown and MarkAcked.
    // ------------------------------------------------------------------

    /// <summary>
    /// Most recent link-state verdict.
    /// </summary>
    public UplinkState State
    {
        get
        {
            // These getters read under _stateGate, so they see values written by MarkDown and
            // MarkAcked only after those methods release the lock.
            lock (_stateGate)
                return _state;
        }
    }

    /// <summary>
    /// Time of the most recent router reply, or <c>null</c> if none has been observed
    /// yet on this link. The value comes from the injected <see cref="TimeProvider"/>.
    /// </summary>
    public DateTimeOffset? LastAckAt
    {
        get
        {
            lock (_stateGate)
                return _lastAckAt;
        }
    }

    /// <summary>
    /// When the link transitioned into <see cref="UplinkState.Down"/>; null once acked.
    /// </summary>
    public DateTimeOffset? DownSince
    {
        get
        {
            lock (_stateGate)
                return _downSince;
        }
    }

    /// <summary>
    /// Delay before the next self-heal attempt while the link is <see cref="UplinkState.Down"/>;
    /// null otherwise.
    /// </summary>
    public TimeSpan? NextRetryIn
    {
        get
        {
            lock (_stateGate)
                return _nextRetryIn;
        }
    }

    /// <summary>
    /// Last reply text carried by an ack; null until one exists.
    /// </summary>
    public string? LastAggregator
    {
        get
        {
            lock (_stateGate)
                return _lastAggregator;
        }
    }

    /// <summary>
    /// Raised when the router's reply changes <see cref="Status"/>, and when
    /// <see cref="ReconnectAsync"/> resets it to <c>"blind"</c>. The argument is the new status.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Raised when the link enters <see cref="UplinkState.Down"/> or
    /// <see cref="UplinkState.Acked"/>, and whenever the self-heal loop schedules its next
    /// attempt (<see cref="NextRetryIn"/>).
    /// </summary>
    /// <remarks>
    /// It runs on whichever worker fires the transition. Handlers must marshal onto a UI
    /// thread themselves.
    /// </remarks>
    public event Action? HealthChanged;

    /// <summary>
    /// How many reconnects have been started since the last router reply reset it to zero.
    /// </summary>
    public int RetryCount => Volatile.Read(ref _retryCount);

    /// <summary>
    /// Raised for every router reply other than DISCONNECT, with its text.
    /// </summary>
    public event Action<string>? RouterReplyReceived;

    /// <summary>
    /// Raised when the link has lost its connection, with the reason. This happens when a
    /// send fails, the inbound path stops, the router sends DISCONNECT, or no ack arrives.
    /// It fires at most once per <see cref="ConnectionLostNotifyInterval"/>.
    /// </summary>
    public event Action<string>? ConnectionLost;

    /// <summary>
    /// Connect, or reconnect, to the router. The method resolves the endpoint, opens a fresh
    /// socket, and sends the ENTER handshake (<c>*^</c> + name) and the version (<c>*&amp;P</c>
    /// + version). It then swaps the new socket in and starts its receive loop.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Waiting honours ct. A cancellation here throws before anything has changed.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A disposed link returns quietly. A heal attempt or quiet refresh that races disposal
            // just stops without an exception.
            if (_disposed) return;

            // The CancellationToken is re-checked inside the gate so a Cancel
            // that lands while we were queued on the semaphore still raises here.
            ct.ThrowIfCancellationRequested();

            // Fresh resolution per generation of the socket. A null result keeps the
            // previous endpoint.
            var resolved = _resolveEndpoint();
            // For example, if the resolver returns null and no endpoint was ever stored, the throw
            // below names the host or "(unknown host)".
            if (resolved is not null)
                _endpoint = resolved;
            if (_endpoint is null)
                throw new InvalidOperationException($"cannot resolve destination '{_host ?? "(unknown host)"}'");

            // Capture the endpoint once so the new client and its endpoint are paired.
            var endpoint = _endpoint;
            // A new client per generation gets a new local port. Its address family follows the
            // endpoint, so an IPv6 endpoint gets an IPv6 socket.
            var client = new UdpClient(endpoint.AddressFamily);
            SuppressUdpConnectionReset(client);

            try
            {
                // Only HandshakeTimeout, measured on _timeProvider, bounds this wait.
                // AnnounceAsync's own sends use CancellationToken.None, and the caller's ct is not
                // passed in.
                await AnnounceAsync(client, endpoint).WaitAsync(HandshakeTimeout, _timeProvider).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // On any failure, only the new client is thrown away. _connection and the running
                // receive loop are left untouched.
                client.Dispose();
                // A timeout is rethrown with a readable message. Other exceptions are rethrown as
                // they were.
                if (ex is TimeoutException)
                    throw new TimeoutException($"the handshake did not complete within {HandshakeTimeout.TotalSeconds} s");
                throw;
            }

            // The link just announced itself, so the idle clock starts from here.
            _lastInboundTs = _timeProvider.GetTimestamp();

            // The new connection is installed first. The old receive loop is then stopped and the
            // old client disposed, so _connection never points at a disposed client that is still
            // being replaced.
            await DisconnectInternalAsync(new Connection(client, endpoint)).ConfigureAwait(false);

            // The loop is handed the captured client rather than reading _connection, so a later
            // swap cannot redirect it to another socket.
            var receiveCts = new CancellationTokenSource();
            _receiveCts = receiveCts;
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(client, receiveCts.Token));

            // A concurrent DisposeAsync that could not take the gate must not leave the
            // loop just started running.
            Interlocked.MemoryBarrier();
            // This pairs with the barrier in DisposeAsync's timed-out path. That path disposes
            // only the client it saw, so a loop started here after _disposed was set is torn down
            // by this check.
            if (_disposed)
                await DisconnectInternalAsync().ConfigureAwait(false);
        }
        finally
        {
            // The gate is released in finally, so a failed resolve, handshake or swap does not
            // block later connects or disposal.
            _gate.Release();
        }
    }

    /// <summary>
    /// Send one payload. Returns <c>true</c> if the send completed. A socket,
    /// disposal or state fault is reported as a link fault and returns <c>false</c>.
    /// </summary>
    public async Task<bool> SendAsync(string payload, CancellationToken ct = default)
    {
        // Only the listed exception types become a link fault and false. An
        // OperationCanceledException from ct, or any other type, propagates to the caller.
        try
        {
            await SendRawAsync(payload, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException or NullReferenceException)
        {
            // This raises a throttled ConnectionLost. On the first fault it also moves the link to
            // Down and starts the heal loop.
            OnLinkFault("send failed: " + ex.Message);
            return false;
        }
    }

    /// <inheritdoc cref="SendAsync(string,CancellationToken)"/>
    /// <remarks>
    /// This byte-level overload is for payloads that are already ASCII bytes.
    /// </remarks>
    public async Task<bool> SendAsync(ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        try
        {
            // Same contract as the string overload, but the bytes are passed through without ASCII
            // encoding.
            await SendRawAsync(payload, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException or NullReferenceException)
        {
            // The same fault path as the string overload.
            OnLinkFault("send failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Periodic health check. A Down link makes sure its self-heal loop runs.
    /// A connected link that has heard nothing for <see cref="ReconnectIdleThreshold"/>
    /// first tries a quiet refresh. If it has never been acked, or was last acked more than
    /// <see cref="QuietRefreshMaxDuration"/> ago, it reports a link fault instead.
    /// </summary>
    public void CheckIdle()
    {
        // A Down link skips the idle math. StartHealLoop does nothing if a loop is already
        // running, so this only revives a loop that has ended.
        if (State == UplinkState.Down)
        {
            StartHealLoop();
            return;
        }

        // Before the first connect there is nothing to measure.
        if (_connection is null) return;

        // Silence counts from the last reply, or from the last handshake if that came later. For
        // example, a handshake at 0 s with no reply gives silence of 95 s at 95 s.
        var silence = _timeProvider.GetElapsedTime(_lastInboundTs);
        if (silence < ReconnectIdleThreshold) return;

        long? lastAckTs;
        lock (_stateGate)
            lastAckTs = _lastAckTs;

        // With frequent calls and replies stopping at 0 s, the link refreshes at 90 s, which
        // resets the silence clock, and again at 180 s. At 270 s the last ack is 4.5 minutes old,
        // which is at least QuietRefreshMaxDuration, so the link faults. A link never acked faults
        // on its first silent threshold.
        if (lastAckTs is not { } ackTs || _timeProvider.GetElapsedTime(ackTs) >= QuietRefreshMaxDuration)
        {
            OnLinkFault($"no ack in {silence.TotalSeconds:F0}s");
            return;
        }

        // The refresh runs in the background. This method never blocks on it.
        StartQuietRefresh();
    }

    /// <summary>
    /// Report a fault from outside the link. It marks the link Down, and the self-heal loop
    /// takes over.
    /// </summary>
    public void FaultAndSelfHeal(string reason)
    {
        // If the link is already Down, MarkDown does nothing, and only the throttled
        // ConnectionLost fires.
        OnLinkFault(reason);
    }

    /// <summary>
    /// Re-send the handshake on the current socket as a keepalive. It does nothing when
    /// no socket is connected. Send faults are ignored; the idle check handles a dead link.
    /// </summary>
    public async Task SendKeepaliveAsync(CancellationToken ct = default)
    {
        if (_connection is null) return;

        try
        {
            // Sends the same two strings as AnnounceAsync, in the same order, through the shared
            // send path.
            await SendRawAsync("*^" + _pitchName, ct).ConfigureAwait(false);
            await SendRawAsync("*&P " + _version, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException or NullReferenceException)
        {
        }
    }

    /// <summary>
    /// Reset <see cref="Status"/> to <c>"blind"</c>, count the retry, and connect again.
    /// </summary>
    public Task ReconnectAsync(CancellationToken ct = default)
    {
        // The reset and the event happen before the connect, even if the connect then fails or the
        // link is disposed.
        Status = "blind";
        StatusChanged?.Invoke(Status);
        // This counts attempts, not successes. Each heal iteration adds one until a reply zeroes
        // it.
        Interlocked.Increment(ref _retryCount);
        return ConnectAsync(ct);
    }

    /// <summary>
    /// Stop the self-heal loop, close the socket and stop the receive loop. The method waits
    /// up to <see cref="DisposeWait"/> for the gate. If the gate is still held then, the
    /// socket is closed without it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The heal loop is cancelled before waiting on the gate. A heal attempt queued on
        // _gate.WaitAsync with this token then leaves the queue instead of delaying disposal.
        CancellationTokenSource? healCts;
        lock (_stateGate)
            healCts = _healCts;
        try
        {
            // StartHealLoop may already have disposed this source after replacing it, hence the
            // ObjectDisposedException catch.
            healCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // The deadline runs on _timeProvider, so a fake time source controls the DisposeWait
        // timeout.
        using var waitCts = new CancellationTokenSource(DisposeWait, _timeProvider);
        var gateHeld = true;
        try
        {
            await _gate.WaitAsync(waitCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The gate was not acquired. The fallback path below must not call
            // DisconnectInternalAsync or release the gate.
            gateHeld = false;
        }

        try
        {
            // A second dispose returns here. The finally still releases the gate if this call
            // acquired it.
            if (_disposed) return;
            // This is set before the re-read below. Any StartHealLoop that takes _stateGate
            // afterwards sees it and starts no new loop.
            _disposed = true;

            // A loop started between the first read and here is cancelled too.
            CancellationTokenSource? currentHealCts;
            lock (_stateGate)
                currentHealCts = _healCts;
            try
            {
                currentHealCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            if (gateHeld)
            {
                // Full teardown: clears _connection, cancels and awaits the receive loop, and
                // disposes the client.
                await DisconnectInternalAsync().ConfigureAwait(false);
            }
            else
            {
                // Only the client seen is disposed. The connect that still holds the gate sees
                // _disposed at its own re-check. The receive loop's ObjectDisposedException is
                // then silenced by ReportUnbiddenExit.
                Interlocked.MemoryBarrier();
                _connection?.Client.Dispose();
            }
        }
        finally
        {
            // Releasing without having acquired would let another caller in beside the connect
            // still holding the gate.
            if (gateHeld)
                _gate.Release();
        }
    }

    /// <summary>
    /// Send the handshake announcement to <paramref name="endpoint"/>: the ENTER batch
    /// (<c>*^</c> + pitch name), then the pitch version batch (<c>*&amp;P</c> + version).
    /// </summary>
    /// <remarks>
    /// Every send names its destination rather than using a connected UDP socket.
    /// </remarks>
    private async Task AnnounceAsync(UdpClient client, IPEndPoint endpoint)
    {
        // The hook runs inside ConnectAsync's handshake timeout, so a slow hook makes the connect
        // time out.
        if (BeforeHandshake is { } hook)
            await hook().ConfigureAwait(false);
        // ENTER goes before the version. Encoding.ASCII replaces characters outside ASCII with
        // '?'.
        await client.SendAsync(Encoding.ASCII.GetBytes("*^" + _pitchName), endpoint, CancellationToken.None).ConfigureAwait(false);
        await client.SendAsync(Encoding.ASCII.GetBytes("*&P " + _version), endpoint, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Encodes as ASCII and delegates to the byte overload.
    /// </summary>
    private Task SendRawAsync(string payload, CancellationToken ct)
        => SendRawAsync(Encoding.ASCII.GetBytes(payload), ct);

    /// <summary>
    /// Receive replies on <paramref name="client"/> until cancelled or the socket fails.
    /// DISCONNECT is a link fault. Any other reply is an acknowledgement and becomes
    /// the new <see cref="Status"/>.
    /// </summary>
    private async Task ReceiveLoopAsync(UdpClient client, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                // The cancellation from DisconnectInternalAsync surfaces here as
                // OperationCanceledException and ends the loop.
                result = await client.ReceiveAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
            {
                // A reset comes from an earlier send that was refused. The loop keeps receiving,
                // which covers non-Windows systems and a failed suppression.
                continue;
            }
            catch (SocketException ex)
            {
                // Any other socket error ends the loop. The link's State is not changed here; only
                // a throttled notice is raised.
                ReportUnbiddenExit(ct, ex.SocketErrorCode.ToString());
                break;
            }
            catch (ObjectDisposedException)
            {
                ReportUnbiddenExit(ct, "socket closed");
                break;
            }

            // A DISCONNECT does not refresh _lastInboundTs or Status, and the loop keeps receiving
            // afterwards.
            if (IsDisconnect(result.Buffer))
            {
                OnLinkFault("router sent DISCONNECT");
            }
            else
            {
                // Both clocks are read once per reply: wall time for LastAckAt, and a timestamp
                // for CheckIdle's elapsed checks.
                var now = _timeProvider.GetUtcNow();
                var timestamp = _timeProvider.GetTimestamp();
                _lastInboundTs = timestamp;
                var reply = Encoding.ASCII.GetString(result.Buffer);
                var previous = Status;
                Status = reply;
                // The link is marked Acked before the events fire, so handlers already see State
                // as Acked.
                MarkAcked(now, timestamp, reply);
                // For example, two identical replies raise StatusChanged once but
                // RouterReplyReceived twice.
                if (previous != reply)
                    StatusChanged?.Invoke(reply);
                RouterReplyReceived?.Invoke(reply);
            }
        }
    }

    /// <summary>
    /// On Windows, stop ICMP port-unreachable replies from surfacing as
    /// <see cref="SocketError.ConnectionReset"/> on the receive path.
    /// </summary>
    private static void SuppressUdpConnectionReset(UdpClient client)
    {
        // This is a no-op on other platforms.
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            // Failures are swallowed. Resets that still arrive are skipped by the receive loop.
            client.Client.IOControl(SioUdpConnReset, new byte[4], null);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// The receive loop stopped without being asked to. This is reported unless the link is
    /// being torn down anyway.
    /// </summary>
    private void ReportUnbiddenExit(CancellationToken ct, string detail)
    {
        // Exits that were asked for, through cancellation or disposal, stay silent.
        if (ct.IsCancellationRequested || _disposed) return;

        // This only notifies and does not call MarkDown. Recovery relies on CheckIdle's silence
        // threshold.
        RaiseConnectionLost("inbound stopped (" + detail + "); deaf until the idle check rebuilds this socket");
    }

    /// <summary>
    /// Raise <see cref="ConnectionLost"/>, at most once per <see cref="ConnectionLostNotifyInterval"/>.
    /// </summary>
    private void RaiseConnectionLost(string reason)
    {
        // The timestamp is taken before the lock, so it marks when the fault was seen.
        var now = _timeProvider.GetTimestamp();
        lock (_lostNotifyGate)
        {
            // For example, with a notice at 0 s, one at 10 s is dropped and one at 31 s fires.
            // Dropped notices are not queued.
            if (_lastLostNotifyTs is { } last && _timeProvider.GetElapsedTime(last, now) < ConnectionLostNotifyInterval)
                return;
            _lastLostNotifyTs = now;
        }

        // The handler is invoked outside the lock, so a slow handler does not hold up other
        // threads' throttle checks.
        ConnectionLost?.Invoke(reason);
    }

    private void OnLinkFault(string reason)
    {
        // The notice fires before MarkDown, so ConnectionLost handlers still see the previous
        // State.
        RaiseConnectionLost(reason);
        MarkDown(_timeProvider.GetUtcNow());
    }

    /// <summary>
    /// Enter <see cref="UplinkState.Down"/>. On the edge, the method resets the backoff, raises
    /// <see cref="HealthChanged"/> and starts the self-heal loop.
    /// </summary>
    private void MarkDown(DateTimeOffset now)
    {
        bool changed;
        lock (_stateGate)
        {
            // This runs only on the edge. Repeated faults while Down keep _downSince and the
            // backoff exponent, so a ladder in progress keeps climbing.
            changed = _state != UplinkState.Down;
            if (changed)
            {
                _state = UplinkState.Down;
                _downSince = now;
                _backoffExponent = 0;
                _nextRetryIn = null;
            }
        }

        if (changed)
        {
            // The event and the loop start run outside _stateGate, so handlers and Task.Run never
            // execute under the lock.
            HealthChanged?.Invoke();
            StartHealLoop();
        }
    }

    /// <summary>
    /// Record a router reply and zero <see cref="RetryCount"/>. On the edge into
    /// <see cref="UplinkState.Acked"/>, the method cancels the self-heal loop and raises
    /// <see cref="HealthChanged"/>.
    /// </summary>
    private void MarkAcked(DateTimeOffset now, long timestamp, string aggregator)
    {
        bool changed;
        CancellationTokenSource? healCts = null;
        lock (_stateGate)
        {
            // These three fields are updated on every reply, not only on the edge into Acked.
            _lastAckAt = now;
            _lastAckTs = timestamp;
            _lastAggregator = aggregator;
            changed = _state != UplinkState.Acked;
            if (changed)
            {
                _state = UplinkState.Acked;
                _downSince = null;
                _nextRetryIn = null;
                _backoffExponent = 0;
                // The source is captured under the lock and cancelled outside it.
                healCts = _healCts;
            }
        }

        // The retry count is zeroed on every reply.
        Volatile.Write(ref _retryCount, 0);

        if (changed)
        {
            try
            {
                // Cancelling ends the heal loop's pending delay, or stops the loop at its next
                // check.
                healCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            HealthChanged?.Invoke();
        }
    }

    /// <summary>
    /// Start the self-heal loop on the thread pool, unless the link is disposed or a loop is
    /// already running.
    /// </summary>
    private void StartHealLoop()
    {
        lock (_stateGate)
        {
            // A fault while a loop is running starts no second loop. A completed loop is replaced.
            if (_disposed || (_healLoop is not null && !_healLoop.IsCompleted))
                return;

            // The old source is disposed here, which is why DisposeAsync and MarkAcked catch
            // ObjectDisposedException when they cancel a source they captured earlier.
            _healCts?.Dispose();
            _healCts = new CancellationTokenSource();
            // The task is stored so the IsCompleted check above can tell whether a loop is still
            // running.
            _healLoop = Task.Run(() => HealLoopAsync(_healCts.Token));
        }
    }

    /// <summary>
    /// Run one <see cref="ConnectAsync"/> on a thread-pool worker without blocking the
    /// caller, at most one at a time. A refresh that fails is reported through
    /// <see cref="FaultAndSelfHeal"/>.
    /// </summary>
#pragma warning disable CA1031 // Worker surfaces every failure as a link fault, never a raw throw.
    private void StartQuietRefresh()
    {
        // Returns at once while a refresh is running or after disposal.
        if (_quietRefreshInFlight || _disposed) return;
        _quietRefreshInFlight = true;

        _ = Task.Run(async () =>
        {
            try
            {
                // No token is passed, so only HandshakeTimeout bounds the handshake part of this
                // connect.
                await ConnectAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A refresh that faults outright must tear the link down, or the
                // deaf connection it was meant to revive stays in place.
                if (!_disposed)
                    FaultAndSelfHeal("quiet refresh failed: " + ex.Message);
            }
            finally
            {
                // The flag is cleared whether the refresh succeeded or faulted, so the next silent
                // threshold can refresh again.
                _quietRefreshInFlight = false;
            }
        });
    }
#pragma warning restore CA1031

    /// <summary>
    /// A quiet refresh's handshake is in flight.
    /// </summary>
    internal bool QuietRefreshInFlight => _quietRefreshInFlight;

    /// <summary>
    /// The live socket this uplink owns and its receive task. The client is <c>null</c>
    /// when none is connected; the task is <c>null</c> until a connect has started a
    /// receive loop.
    /// </summary>
    internal (UdpClient? Client, Task? ReceiveLoop) Current => new(_connection?.Client, _receiveLoop);

    /// <summary>
    /// Test-only hook consulted by <see cref="SendRawAsync(ReadOnlyMemory{byte},CancellationToken)"/>
    /// with a send attempt's index. It is <c>null</c> in production.
    /// </summary>
    internal Func<int, Task>? BeforeSendAttempt { get; set; }

    /// <summary>
    /// Test-only hook awaited by <see cref="AnnounceAsync"/> before the handshake is sent.
    /// It is <c>null</c> in production.
    /// </summary>
    internal Func<Task>? BeforeHandshake { get; set; }

    /// <summary>
    /// Retry the connection while the link is Down. The delays follow exponential backoff:
    /// 2 s, 4 s, 8 s, … capped at <see cref="SelfHealMaxDelay"/>, with jitter.
    /// <see cref="MarkAcked"/> cancels the loop on the next reply.
    /// </summary>
    private async Task HealLoopAsync(CancellationToken ct)
    {
        try
        {
            // Each pass re-checks cancellation, disposal and Down, so an ack or a dispose ends the
            // loop at its next turn.
            while (!ct.IsCancellationRequested && !_disposed && State == UplinkState.Down)
            {
                try
                {
                    // Cancellation while queued on the gate returns. Any other failure falls
                    // through to the delay.
                    await ReconnectAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
#pragma warning disable CA1031 // Background loop: a failed attempt is followed by the next one.
                catch
                {
                }
#pragma warning restore CA1031

                // A successful handshake alone does not leave Down; only a reply through MarkAcked
                // does. After a handshake with no answer, the loop still waits and retries.
                if (ct.IsCancellationRequested || State != UplinkState.Down) return;

                // For example, exponent 1 gives a nominal 2 s, and a jitter draw of 0.4 gives 0.8
                // s actually awaited.
                int exp;
                lock (_stateGate)
                    exp = ++_backoffExponent;
                var actual = _jitter(BackoffFor(exp));
                // NextRetryIn is published before HealthChanged, so handlers read the new value.
                lock (_stateGate)
                    _nextRetryIn = actual;
                HealthChanged?.Invoke();
                try
                {
                    // MarkAcked or DisposeAsync cancels this delay, which returns.
                    await _delayAsync(actual, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
#pragma warning disable CA1031 // Background loop: failures are not rethrown from here.
        catch
        {
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// Nominal self-heal delay for a given 1-based backoff exponent: 2 s, 4 s, 8 s, 16 s,
    /// then <see cref="SelfHealMaxDelay"/> flat.
    /// </summary>
    private static TimeSpan BackoffFor(int exponent)
    {
        // The shift is capped at 30 so the multiply cannot overflow: 20,000,000 ticks × 2^30 is
        // about 2.1e16, well below the long limit.
        var shift = Math.Min(exponent - 1, 30);
        var delay = SelfHealBaseDelay.Ticks * (1L << shift);
        // For example, exponent 4 gives 16 s, and exponent 5 gives 32 s, capped to 30 s.
        return TimeSpan.FromTicks(Math.Min(SelfHealMaxDelay.Ticks, delay));
    }

    /// <summary>
    /// Full jitter for the self-heal ladder: a uniform draw in <c>[0, nominal]</c>.
    /// </summary>
    private static TimeSpan FullJitter(TimeSpan d)
        => TimeSpan.FromTicks((long)(d.Ticks * Random.Shared.NextDouble()));

    /// <summary>
    /// Callers hold _gate. A null next means plain teardown with no replacement.
    /// </summary>
    private async Task DisconnectInternalAsync(Connection? next = null)
    {
        // The swap comes first, so nothing reads the old client from _connection while it is being
        // torn down.
        var old = _connection;
        _connection = next;

        // Signal the receive task, then await its stop before disposing its token source.
        if (_receiveCts is not null)
            await _receiveCts.CancelAsync().ConfigureAwait(false);

        // The old loop's outcome, including a fault, is ignored. It is awaited only so it has
        // stopped before its token source is disposed.
        if (_receiveLoop is not null)
        {
#pragma warning disable CA1031 // The old loop's outcome does not matter here.
            try
            {
                await _receiveLoop.ConfigureAwait(false);
            }
            catch
            {
            }
#pragma warning restore CA1031
            // Cleared so a later call does not await a finished loop again.
            _receiveLoop = null;
        }

        // Disposed only after the loop has finished, so the loop never sees a disposed token
        // source.
        _receiveCts?.Dispose();
        _receiveCts = null;

        // Dispose the old socket regardless of whether the receive task faulted.
        old?.Client.Dispose();
    }
}
