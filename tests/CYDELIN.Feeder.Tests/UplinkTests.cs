/*
 * Tests of forwarding to Pitch routers: the forwarding job through FeederService with two
 * destinations, and the rules it rests on in PitchUplink (the handshake, DISCONNECT, Down and the
 * heal) and in the service's resend queue (its age and size limits). Routers and the aggregator
 * feeding the service are UDP peers on loopback inside the test process.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CYDELIN.Feeder.Core;
using Xunit;

namespace CYDELIN.Feeder.Tests;

public sealed class UplinkTests
{
    static string? Router(string name, string text) => text.StartsWith("*^", StringComparison.Ordinal) ? $"{name} for {text[2..]}" : null;

    [Fact]
    public async Task Forwards_every_packet_to_both_routers_and_resends_what_waited_while_one_was_down()
    {
        using var r1 = new UdpPeer(t => Router("R1", t));
        using var r2 = new UdpPeer(t => Router("R2", t));
        using var source = new UdpPeer(UdpPeer.Accept);
        var folder = Directory.CreateTempSubdirectory("uplink-").FullName;
        var service = new FeederService(UdpPeer.AggregatorConfig(source.Port, r1.Port, r2.Port), new FeederServiceOptions { Folder = folder });
        try
        {
            await service.StartAsync();
            await UdpPeer.Until(() => service.Snapshot() is { Aggregator: SourceState.Receiving } s && s.Destinations.All(d => d.State == UplinkState.Acked));

            // A frame goes as its bytes, text as the ASCII of the whole payload, 'p' included.
            byte[][] first = [[0x05, 0x01, 0xA0], [0x23, 0xFF], Encoding.ASCII.GetBytes("HELLO")];
            byte[][] expected = [[0x05, 0x01, 0xA0], [0x23, 0xFF], Encoding.ASCII.GetBytes("pHELLO")];
            foreach (var datagram in first) await source.SendAsync(datagram);
            await UdpPeer.Until(() => r1.Data().Count == 3 && r2.Data().Count == 3);
            Assert.Equal(expected, r1.Data());
            Assert.Equal(expected, r2.Data());

            // R1 says DISCONNECT and ignores the heal's handshakes for a while: its packets wait.
            r1.Answer = null;
            await r1.SendAsync("DISCONNECT");
            await UdpPeer.Until(() => service.Snapshot().Destinations[0].State == UplinkState.Down);
            await source.SendAsync([0x23, 0x01]);
            await source.SendAsync([0x23, 0x02]);
            await UdpPeer.Until(() => r2.Data().Count == 5 && service.Snapshot().Destinations[0].Queued == 2);
            Assert.Equal(3, r1.Data().Count);

            // Once R1 answers a heal handshake, the link is Acked and the waiting packets follow in order.
            r1.Answer = t => Router("R1", t);
            await UdpPeer.Until(() => r1.Data().Count == 5, seconds: 40);
            Assert.Equal(new byte[][] { [0x23, 0x01], [0x23, 0x02] }, r1.Data().Skip(3));
            var after = service.Snapshot();
            Assert.Equal(UplinkState.Acked, after.Destinations[0].State);
            Assert.Equal(2, after.Resent);
        }
        finally
        {
            await service.StopAsync();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task Handshake_DISCONNECT_down_and_heal_on_a_fresh_socket()
    {
        using var router = new UdpPeer(null);
        var uplink = new PitchUplink(new IPEndPoint(IPAddress.Loopback, router.Port), "F1", "2.0.3", jitter: _ => TimeSpan.FromSeconds(1));
        try
        {
            // No connection yet: nothing can be sent, and the link goes Down.
            await using (var unconnected = new PitchUplink(new IPEndPoint(IPAddress.Loopback, 9), "F1", "2.0.3"))
            {
                Assert.False(await unconnected.SendAsync(Encoding.ASCII.GetBytes("early")));
                Assert.Equal(UplinkState.Down, unconnected.State);
            }

            await uplink.ConnectAsync();
            await UdpPeer.Until(() => router.Received.Count == 2);
            var handshake = router.Received.ToArray();
            Assert.Equal(new[] { "*^F1", "*&P 2.0.3" }, handshake.Select(d => Encoding.ASCII.GetString(d.Bytes)));
            Assert.Equal(handshake[0].From, handshake[1].From);
            // Unanswered, the link has no verdict yet, and sends still go out.
            Assert.Equal(default(UplinkState), uplink.State);
            Assert.True(await uplink.SendAsync(new byte[] { 0x23, 0x00 }));

            await router.SendAsync("R1 for F1");
            await UdpPeer.Until(() => uplink.State == UplinkState.Acked);
            Assert.Equal("R1 for F1", uplink.Status);

            // DISCONNECT: Down, and sends fail until a handshake is answered again.
            await router.SendAsync("DISCONNECT");
            await UdpPeer.Until(() => uplink.State == UplinkState.Down);
            Assert.False(await uplink.SendAsync(new byte[] { 0x23, 0x01 }));
            await UdpPeer.Until(() => router.Received.Any(d => d.From.Port != handshake[0].From.Port));
            var healed = router.Received.Last(d => d.From.Port != handshake[0].From.Port).From;
            await router.SendAsync("R1 for F1", healed);
            await UdpPeer.Until(() => uplink.State == UplinkState.Acked);
            Assert.True(await uplink.SendAsync(new byte[] { 0x23, 0x02 }));
            await UdpPeer.Until(() => router.Data().Count == 2);
            Assert.Equal(new byte[][] { [0x23, 0x00], [0x23, 0x02] }, router.Data());
            Assert.Equal(healed, router.Received.Last().From);
        }
        finally
        {
            await uplink.DisposeAsync();
        }
    }

    [Fact]
    public async Task Resend_queue_keeps_at_most_4096_packets_and_drops_those_over_two_minutes_old()
    {
        using var source = new UdpPeer(UdpPeer.Accept);
        var folder = Directory.CreateTempSubdirectory("uplink-").FullName;
        var clock = new JumpingClock();
        var sending = false;
        var service = new FeederService(UdpPeer.AggregatorConfig(source.Port, 9), new FeederServiceOptions
        {
            Folder = folder,
            Time = clock,
            ConnectUplink = (_, _) => Task.CompletedTask,
            SendUplink = (_, _) => Task.FromResult(Volatile.Read(ref sending)),
        });
        try
        {
            await service.StartAsync();
            await UdpPeer.Until(() => service.Snapshot().Aggregator == SourceState.Receiving);
            for (var i = 0; i < 4100; i++)
            {
                await source.SendAsync([0x23, (byte)(i >> 8), (byte)i]);
                if (i % 100 == 99) await UdpPeer.Until(() => service.Snapshot().In >= i - 1);
            }
            await UdpPeer.Until(() => service.Snapshot().Out == 4100 && service.Snapshot().ResendDropped == 4);
            Assert.Equal(4096, service.Snapshot().Destinations[0].Queued);

            // Two minutes on, the next resend pass drops every waiting packet as too old.
            clock.Jump(TimeSpan.FromMinutes(2.1));
            await UdpPeer.Until(() => service.Snapshot().Destinations[0].Queued == 0);
            Assert.Equal(4100, service.Snapshot().ResendDropped);
            Assert.Equal(0, service.Snapshot().Resent);
        }
        finally
        {
            await service.StopAsync();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>The system clock with timestamps that can be moved forward; timers stay real.</summary>
    sealed class JumpingClock : TimeProvider
    {
        long _offset;
        public void Jump(TimeSpan by) => Interlocked.Add(ref _offset, (long)(by.TotalSeconds * TimestampFrequency));
        public override long GetTimestamp() => base.GetTimestamp() + Interlocked.Read(ref _offset);
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + TimeSpan.FromSeconds(Interlocked.Read(ref _offset) / (double)TimestampFrequency);
    }
}

/// <summary>
/// A UDP peer on loopback for the uplink and aggregator tests: it records every datagram it
/// receives and answers each by the rule the test sets.
/// </summary>
internal sealed class UdpPeer : IDisposable
{
    readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));

    public UdpPeer(Func<string, string?>? answer)
    {
        Answer = answer;
        _ = Task.Run(LoopAsync);
    }

    /// <summary>Accepts an aggregator login.</summary>
    public static string? Accept(string text) => text.StartsWith("*LOGIN|", StringComparison.Ordinal) ? "*OK welcome" : null;

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    public Func<string, string?>? Answer { get; set; }
    public ConcurrentQueue<(IPEndPoint From, byte[] Bytes)> Received { get; } = new();
    public IPEndPoint? Last { get; private set; }

    /// <summary>What arrived other than handshakes, logins and keep-alives.</summary>
    public List<byte[]> Data() => Received.Select(d => d.Bytes).Where(b => b.Length == 0 || b[0] != (byte)'*').ToList();

    public Task SendAsync(byte[] bytes, IPEndPoint? to = null) => _udp.SendAsync(bytes, to ?? Last!).AsTask();
    public Task SendAsync(string text, IPEndPoint? to = null) => SendAsync(Encoding.ASCII.GetBytes(text), to);

    async Task LoopAsync()
    {
        while (true)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            Last = r.RemoteEndPoint;
            Received.Enqueue((r.RemoteEndPoint, r.Buffer));
            if (Answer?.Invoke(Encoding.ASCII.GetString(r.Buffer)) is { } reply)
                await _udp.SendAsync(Encoding.ASCII.GetBytes(reply), r.RemoteEndPoint);
        }
    }

    public void Dispose() => _udp.Dispose();

    /// <summary>An aggregator source on loopback, sending to a router on each of the ports.</summary>
    public static CydelinFeederConfig AggregatorConfig(int sourcePort, params int[] routers) => new()
    {
        Source = SourceKind.Aggregator,
        SourceHost = "127.0.0.1",
        SourceControlPort = sourcePort,
        Sending = true,
        Destinations = [.. routers.Select((port, i) => new PitchDestination { Host = "127.0.0.1", Port = port, Id = $"F{i + 1}" })],
    };

    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("the condition did not hold in time");
            await Task.Delay(20);
        }
    }
}
