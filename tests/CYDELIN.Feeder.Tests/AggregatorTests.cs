/*
 * Tests of the aggregator source: the feed job through FeederService (frames reach the router,
 * chatter is dropped and counted, the source shows Receiving), and the rules CydelinSourceSession
 * rests on: a refused login is final, silence leads to a new login, an unanswered login is tried
 * again, and cancellation ends RunAsync. The aggregator and router are UDP peers on loopback in
 * the test process (UdpPeer, in UplinkTests.cs).
 */
using System.Collections.Concurrent;
using System.Text;
using CYDELIN.Feeder.Core;
using Xunit;

namespace CYDELIN.Feeder.Tests;

public sealed class AggregatorTests
{
    [Fact]
    public async Task Aggregator_frames_reach_the_router_and_chatter_is_dropped_and_counted()
    {
        // The router peer replies "R1" only to datagrams that begin with "*^". Any other text gets
        // a null reply.
        using var router = new UdpPeer(t => t.StartsWith("*^", StringComparison.Ordinal) ? "R1" : null);
        using var aggregator = new UdpPeer(UdpPeer.Accept);
        // Each run gets its own temporary folder for the service. The finally block deletes it,
        // but only after StopAsync has returned.
        var folder = Directory.CreateTempSubdirectory("aggregator-").FullName;
        var service = new FeederService(UdpPeer.AggregatorConfig(aggregator.Port, router.Port), new FeederServiceOptions { Folder = folder });
        try
        {
            await service.StartAsync();
            // Nothing is sent until the source is Receiving and the first destination is Acked.
            // That way every datagram below meets a logged-in session with a working uplink.
            await UdpPeer.Until(() => service.Snapshot() is { Aggregator: SourceState.Receiving } s && s.Destinations[0].State == UplinkState.Acked);
            // The first datagram the aggregator saw is the login. It carries the same username and
            // client version that the Session helper below uses.
            Assert.StartsWith("*LOGIN|CYDELIN Feeder.Sdr|3.6.1|", Encoding.ASCII.GetString(aggregator.Received.First().Bytes));

            // Seven datagrams go out. Only the raw bytes, "TEXT 1" and "E12345678" reach the
            // router; the other four are dropped.
            foreach (var datagram in new[] { "\u0005\u0001", "*KEEPALIVE", "s:ring ok", "12 frames $ 0", "Rejected", "TEXT 1", "E12345678" })
                await aggregator.SendAsync(datagram);
            // The wait covers both the three forwarded datagrams and the single rejected one, so
            // the snapshot read below has settled.
            await UdpPeer.Until(() => router.Data().Count == 3 && service.Snapshot().Dropped.Rejected == 1);

            // "TEXT 1" reaches the router as "pTEXT 1". The two bytes and "E12345678" arrive
            // unchanged.
            Assert.Equal(new byte[][] { [0x05, 0x01], Encoding.ASCII.GetBytes("pTEXT 1"), Encoding.ASCII.GetBytes("E12345678") }, router.Data());
            var status = service.Snapshot();
            // The login's own *OK is counted with the keep-alives.
            Assert.Equal(new DropCounts(0, 2, 1, 1, 1), status.Dropped);
            // In is 8: the login's *OK plus the seven datagrams sent. Out is the 3 forwarded, so
            // the drop counts above add up to 8 − 3 = 5.
            Assert.Equal((8L, 3L), (status.In, status.Out));
        }
        finally
        {
            await service.StopAsync();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task Refused_login_is_final()
    {
        // This aggregator refuses every datagram it receives.
        using var aggregator = new UdpPeer(t => "*REFUSED no such user");
        var (session, states) = Session(aggregator.Port);
        // RunAsync ends by itself with no cancellation. The 5 s limit turns a session that would
        // try again into a failure.
        await session.RunAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new[] { SourceState.Rejected, SourceState.Stopped }, states);
        // Only one datagram arrived, so no second login followed the refusal.
        Assert.Single(aggregator.Received);
    }

    [Fact]
    public async Task Silence_leads_to_a_new_login_and_datagrams_flow_again()
    {
        using var aggregator = new UdpPeer(UdpPeer.Accept);
        var keepAlives = 0;
        // The keep-alive hook may run on the session's own task, so the count is raised with
        // Interlocked.
        var (session, states) = Session(aggregator.Port, () => Interlocked.Increment(ref keepAlives));
        var raised = new ConcurrentQueue<string>();
        // The raised datagrams include each login's "*OK welcome" reply as well as the frames.
        session.DatagramReceived += d => raised.Enqueue(Encoding.ASCII.GetString(d.Span));
        using var stop = new CancellationTokenSource();
        var run = session.RunAsync(stop.Token);

        await UdpPeer.Until(() => states.Contains(SourceState.Receiving));
        var first = aggregator.Last!;
        await aggregator.SendAsync("frame 1");
        // Keep-alives go out, the hook first, but the aggregator says nothing more.
        await UdpPeer.Until(() => states.Contains(SourceState.OutOfRange));
        Assert.True(keepAlives > 0);
        Assert.Contains(aggregator.Received, d => Encoding.ASCII.GetString(d.Bytes) == "*KEEPALIVE" && d.From.Equals(first));

        // A second Receiving means a new login was sent and answered.
        await UdpPeer.Until(() => states.Count(s => s == SourceState.Receiving) == 2);
        Assert.NotEqual(first, aggregator.Last);
        await aggregator.SendAsync("frame 2");
        await UdpPeer.Until(() => raised.Contains("frame 2"));
        Assert.Equal(new[] { "*OK welcome", "frame 1", "*OK welcome", "frame 2" }, raised.Where(d => d != "*KEEPALIVE"));

        stop.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(5));
        // Cancellation ends the run with Stopped, after exactly one out-of-range spell.
        Assert.Equal(new[] { SourceState.Receiving, SourceState.OutOfRange, SourceState.Receiving, SourceState.Stopped }, states);
    }

    [Fact]
    public async Task Unanswered_login_is_tried_again_until_cancelled()
    {
        // This aggregator never answers a login.
        using var aggregator = new UdpPeer(null);
        var (session, states) = Session(aggregator.Port);
        using var stop = new CancellationTokenSource();
        var run = session.RunAsync(stop.Token);
        // With a 300 ms handshake timeout, two logins arrive in well under a second.
        await UdpPeer.Until(() => aggregator.Received.Count >= 2);
        Assert.All(aggregator.Received, d => Assert.StartsWith("*LOGIN|", Encoding.ASCII.GetString(d.Bytes)));
        // Unanswered logins raise OutOfRange once and never reach Receiving.
        Assert.Equal(new[] { SourceState.OutOfRange }, states);

        stop.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(SourceState.Stopped, states.Last());
    }

    /// <summary>A session on loopback with short timings, and the states it raises.</summary>
    static (CydelinSourceSession, ConcurrentQueue<SourceState>) Session(int port, Action? beforeKeepAlive = null)
    {
        // The short timings let the silence and retry paths run within a few seconds on the real
        // clock.
        var session = new CydelinSourceSession(new CydelinSourceOptions
        {
            Host = "127.0.0.1",
            ControlPort = port,
            Username = "CYDELIN Feeder.Sdr",
            ClientVersion = "3.6.1",
            ComputerId = "NA",
            HandshakeTimeout = TimeSpan.FromMilliseconds(300),
            SilenceCheckInterval = TimeSpan.FromSeconds(1),
            KeepAliveInterval = TimeSpan.FromMilliseconds(100),
            BeforeKeepAlive = beforeKeepAlive,
        }, TimeProvider.System);
        // States are queued in a ConcurrentQueue because the session raises them from its own task
        // while the test reads them.
        var states = new ConcurrentQueue<SourceState>();
        session.StateChanged += states.Enqueue;
        return (session, states);
    }
}
