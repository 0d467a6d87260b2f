/*
 * SD9 Genisys: the native run through FeederService (a scripted native decoder in place of the
 * process), the session's rules, the wire form, the Genisys hold and its memory.
 */
using System.Buffers;
using System.IO.Pipelines;
using CYDELIN.Feeder.Core;
using PTC.Worker.Collector;
using Xunit;

namespace CYDELIN.Feeder.Tests;

/// <summary>
/// xUnit builds a new instance for each fact, so every test gets its own temporary folder, and
/// Dispose deletes it recursively with everything the service wrote there.
/// </summary>
public sealed class GenisysTests : IDisposable
{
    /// <summary>
    /// The service is given this value as the expected decoder hash, and every scripted hello
    /// reports it as decoder_sha256, so the two always agree.
    /// </summary>
    const string Hash = "ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12";
    /// <summary>
    /// Every record of a script carries this one run id; a script never switches run partway
    /// through.
    /// </summary>
    const string Run = "0f8e6a52-8a3c-4c1e-9d7f-1a2b3c4d5e6f";
    // An indication from station 5 (CRC A2 E8) as on the wire and as its relay telegram.
    const string Wire = "F2050102A2E8F6";
    /// <summary>
    /// The exact bytes SendUplink should receive when the scripted frame record is accepted.
    /// </summary>
    const string Relay = "6731323334353637383907F2050102A2E8F6";
    /// <summary>
    /// The hold tests rely on this folder being shared by both RunHoldAsync calls in one test, so
    /// the memory file written by the first run is read by the second.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("genisys-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task Sd9RunSendsRelayTelegramsAndEndsWithBye()
    {
        // The script numbers hello 1, status 2 and frame 3, and the bye that CloseStdin prints
        // continues at 4, so the whole sequence has no gap.
        var (status, sent) = await RunNativeAsync(p => [Hello(p, 1), Status(2, 1, 1), Frame(3, Wire, Relay)], 4);
        Assert.Equal(DecoderState.Stopped, status.Decoder!.State);
        Assert.Null(status.Decoder.NativeFault);
        Assert.Equal(Relay, Convert.ToHexString(Assert.Single(sent)));
        // The counter comes from the scripted Counters with datagrams set to 1, which gives
        // accepted_peer 1.
        Assert.Equal(1UL, status.Decoder.NativeStatus!.Counters.Sites["s1"].AcceptedPeer);
        Assert.Equal(1, status.Sent);
    }

    [Fact]
    public async Task Sd9RunFaultsOnSequenceUnknownSiteBadCrcOrSecondBye()
    {
        // Site s9 is not among the launched sites, which only hold s1.
        string Unknown(int seq) => Frame(seq, Wire, Relay).Replace("\"site_id\":\"s1\"", "\"site_id\":\"s9\"");
        // The four scripts, in order: a status numbered 3 right after hello 1, a frame for an
        // unlaunched site, Wire with its last CRC byte changed from E8 to E9, and a second bye;
        // each pairs with the text the fault must contain.
        var faults = new (Func<GenisysLaunchProfile, string[]> Lines, string Why)[]
        {
            (p => [Hello(p, 1), Status(3, 1, 0)], "out of sequence"),
            (p => [Hello(p, 1), Unknown(2)], "not launched"),
            (p => [Hello(p, 1), Frame(2, "F2050102A2E9F6", "67B781ACC25A2FC2F62D65657A248E353629")], "InvalidCrc"),
            (p => [Hello(p, 1), Bye(2, 1), Bye(3, 1)], "after the bye"),
        };
        foreach (var (lines, why) in faults)
        {
            // A null bye sequence adds no bye at stop, and RunNativeAsync then waits for the
            // Failed state instead of for output.
            var (status, sent) = await RunNativeAsync(lines, null);
            Assert.Equal(DecoderState.Failed, status.Decoder!.State);
            Assert.Contains(why, status.Decoder.NativeFault);
            // No script in the list reaches the uplink, so the failure stops output before the
            // faulty record is relayed.
            Assert.Empty(sent);
        }
    }

    /// <summary>
    /// Feeds a real decoder binary with live UDP datagrams and checks the result file the field
    /// host writes, including the hash it reports for status.json.
    /// </summary>
    [Fact]
    public async Task FieldHostCollectsFromTheStandInDecoderAndHashesItsReport()
    {
        // The stand-in decoder the app build puts beside it; its site listens on a free port.
        var decoder = GatedDecoder.DefaultPath;
        // The peer socket is bound to a port the system picks, and that port becomes peerPort in
        // the request so the site can match the sender.
        using var peer = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        int local;
        // This socket exists only to learn a free loopback port; leaving the using block closes it
        // and releases the port for the site's localPort.
        using (var free = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            local = ((System.Net.IPEndPoint)free.Client.LocalEndPoint!).Port;
        var output = Path.Combine(_folder, "field");
        var request = Path.Combine(_folder, "request.json");
        // The request names the decoder file together with its SHA-256, taken from the same file
        // just before the run.
        File.WriteAllText(request, System.Text.Json.JsonSerializer.Serialize(new
        {
            schemaVersion = 1, durationSeconds = 300, sending = false, autoStart = false,
            decoderPath = decoder, decoderSha256 = GatedDecoder.FileSha256(decoder),
            outputDirectory = output, abortFile = Path.Combine(_folder, "abort"),
            site = new { siteId = "s1", displayName = "Site 1", relayAddress = "123456789", bindAddress = "127.0.0.1",
                localPort = local, peerAddress = "127.0.0.1", peerPort = ((System.Net.IPEndPoint)peer.Client.LocalEndPoint!).Port },
        }));
        using var sending = new CancellationTokenSource();
        // The loop sends Wire to the site's port every 100 ms until it is cancelled, so datagrams
        // are still arriving whenever the decoder starts listening.
        var datagrams = Task.Run(async () =>
        {
            while (!sending.IsCancellationRequested)
            {
                await peer.SendAsync(Convert.FromHexString(Wire), new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, local));
                await Task.Delay(100);
            }
        });
        // The sender is cancelled only after the host returns, so datagrams keep coming for the
        // whole run.
        var code = await Sd9FieldHost.RunForTestAsync(request, CancellationToken.None, TimeSpan.FromSeconds(3));
        sending.Cancel();
        // The send loop is awaited before the peer socket is disposed by its using.
        await datagrams;
        using var result = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(Path.Combine(output, "result.json")));
        Assert.Equal(0, code);
        Assert.Equal("COLLECTION_COMPLETE", result.RootElement.GetProperty("status").GetString());
        // Only "more than zero" is checked, because how many datagrams arrive depends on timing.
        Assert.True(result.RootElement.GetProperty("acceptedDatagrams").GetUInt64() > 0);
        Assert.Contains(result.RootElement.GetProperty("files").EnumerateArray(), f => f.GetProperty("name").GetString() == "status.json"
            && f.GetProperty("sha256").GetString() == GatedDecoder.FileSha256(Path.Combine(output, "status.json")));
    }

    [Fact]
    public void WireFormUnescapesItsBodyAndChecksTheCrc()
    {
        // Station 6, pair (F5, 01): F5 travels as F0 05.
        Assert.True(GenisysMessageParser.TryParseWire(Convert.FromHexString("F206F0050154" + "29F6"), out var frame, out _));
        Assert.Equal((byte)6, frame!.Station);
        Assert.Equal(new GenisysPair(0xF5, 0x01), Assert.Single(frame.Pairs));
        Assert.Equal(GenisysChecksumStatus.Verified, frame.Checksum);
        // NormalizedMessage holds the unescaped bytes, so F0 05 has turned back into F5 and the
        // eight wire bytes have become seven.
        Assert.Equal("F206F50154" + "29F6", Convert.ToHexString(frame.NormalizedMessage.AsSpan()));
        Assert.True(GenisysMessageParser.TryParseWire(Convert.FromHexString("F105F6"), out var ack, out _));
        Assert.Equal(GenisysMessageKind.Acknowledgement, ack!.Kind);
        // This is Wire with its last CRC byte changed from E8 to E9.
        Assert.False(GenisysMessageParser.TryParseWire(Convert.FromHexString("F2050102A2E9F6"), out _, out var crc));
        Assert.Equal(GenisysParseError.InvalidCrc, crc);
        // This is Wire without its final F6.
        Assert.False(GenisysMessageParser.TryParseWire(Convert.FromHexString("F2050102A2E8"), out _, out var open));
        Assert.Equal(GenisysParseError.MissingTerminator, open);
        // This is Wire with FC in place of the header F2.
        Assert.False(GenisysMessageParser.TryParseWire(Convert.FromHexString("FC050102A2E8F6"), out _, out var header));
        Assert.Equal(GenisysParseError.UnsupportedHeader, header);
        // The first byte of these 513 zero bytes is not a valid header either, so the size error
        // takes precedence over the header check.
        Assert.False(GenisysMessageParser.TryParseWire(new byte[513], out _, out var large));
        Assert.Equal(GenisysParseError.FrameTooLarge, large);
    }

    [Fact]
    public async Task HoldKeepsUnknownStationsUntilHeardAgainAndRemembersThem()
    {
        // Station 5 twice and station 7 once; on the next start station 5 is already known.
        const string five = "F2050102A2E8F6", seven = "F2070304824AF6";
        // The first station 5 is held until 5 is heard again, and then both are sent; station 7,
        // heard once, stays held and is logged as held_at_stop.
        var first = await RunHoldAsync(five, seven, five);
        Assert.Equal(["5", "5"], first.Sent);
        Assert.Contains(first.Log, l => l.Contains("held_at_stop") && l.Contains(seven));
        Assert.Contains("\"Station\": 5", File.ReadAllText(Path.Combine(_folder, GenisysMemory.FileName)));
        // The second run loads the memory file in the same folder, so station 5 is sent at once,
        // while 7 is held again.
        var second = await RunHoldAsync(five, seven);
        Assert.Equal(["5"], second.Sent);
        Assert.Contains(second.Log, l => l.Contains("1 stations remembered"));
    }

    [Fact]
    public void MemoryLoadReadsWhatSnapshotWrites()
    {
        var path = Path.Combine(_folder, GenisysMemory.FileName);
        var now = DateTimeOffset.Parse("2026-12-01T00:00:00Z");
        // When the file is absent, Load returns null and also reports no error.
        Assert.Null(GenisysMemory.Load(path, now, out var none));
        Assert.Null(none);
        var memory = new GenisysMemory();
        memory.Learn(null, 5, now);
        // This pair is learned exactly Forget before now, and by the load one day later it is
        // older than Forget and gets dropped.
        memory.Learn(2, 7, now - SiteMemory.Forget);
        File.WriteAllBytes(path, memory.Snapshot(now));
        var loaded = GenisysMemory.Load(path, now + TimeSpan.FromDays(1), out var error);
        Assert.Null(error);
        // The pair at the edge of Forget went stale while the file sat.
        Assert.True(loaded!.Knows(null, 5));
        Assert.False(loaded.Knows(2, 7));
        // Newest is the latest learn time among the pairs, and here that is now.
        Assert.Equal(now, loaded.Newest);
        // A version the loader does not accept gives a null result together with an error.
        File.WriteAllText(path, "{\"Version\":2,\"Stations\":[]}");
        Assert.Null(GenisysMemory.Load(path, now, out error));
        Assert.NotNull(error);
    }

    /// <summary>Runs one SD9 site through FeederService with a scripted native decoder.</summary>
    async Task<(FeederStatus Status, List<byte[]> Sent)> RunNativeAsync(
        Func<GenisysLaunchProfile, string[]> lines, int? byeSequence)
    {
        var sent = new List<byte[]>();
        // Sending is on so relayed frames reach SendUplink; the ports are fixed because the
        // scripted decoder binds nothing.
        var cfg = new CydelinFeederConfig
        {
            Source = SourceKind.Sd9Genisys,
            Sd9Sites = [new Sd9SiteSettings { SiteId = "s1", DisplayName = "Site 1", RelayAddress = "123456789",
                BindAddress = "127.0.0.1", LocalPort = 50101, PeerAddress = "127.0.0.1", PeerPort = 50102 }],
            Sending = true,
            AutoStart = false,
            Destinations = [new PitchDestination { Host = "127.0.0.1", Port = 50103, Id = "t" }],
        };
        // The decoder is built from the launch's Genisys profile, so the hello echoes the config
        // hash and sites the service actually launched; a bye is queued for CloseStdin only when
        // byeSequence is given.
        await using var service = new FeederService(cfg, new FeederServiceOptions
        {
            Folder = Directory.CreateDirectory(Path.Combine(_folder, Guid.NewGuid().ToString("N"))).FullName,
            NativeDecoderSha256 = Hash,
            StartDecoder = launch => new ScriptedDecoder(lines(launch.Genisys!),
                byeSequence is { } n ? [Bye(n, 1)] : []),
            ConnectUplink = (_, _) => Task.CompletedTask,
            SendUplink = (_, bytes) => { lock (sent) sent.Add(bytes.ToArray()); return Task.FromResult(true); },
        });
        await service.StartAsync(CancellationToken.None);
        // For fault scripts the test waits for the Failed state; otherwise it waits until
        // something has gone out, and the bye is printed only when the decoder's CloseStdin runs.
        await WaitAsync(() => byeSequence is null ? service.Snapshot().Decoder?.State is DecoderState.Failed : service.Snapshot().Out > 0);
        await service.StopAsync();
        return (service.Snapshot(), sent);
    }

    /// <summary>
    /// Runs a sound-card decoder that hears the given Genisys frames, with the hold on, in the
    /// shared folder; returns the stations sent (from the relays) and the service log.
    /// </summary>
    async Task<(List<string> Sent, List<string> Log)> RunHoldAsync(params string[] frames)
    {
        var sent = new List<string>();
        var log = new List<string>();
        // A sound-card decoder source with the BCP Genisys profile and the hold applied per
        // station.
        var cfg = new CydelinFeederConfig
        {
            Source = SourceKind.Decoder,
            DeviceName = "line",
            Genisys = GenisysProfile.Bcp,
            GenisysRelayAddress = "123456789",
            GenisysHold = GenisysHoldRule.Station,
            Sending = true,
            AutoStart = false,
            Destinations = [new PitchDestination { Host = "127.0.0.1", Port = 50103, Id = "t" }],
        };
        // Every frame record has the same shape, differing only in its hex; the sent station is
        // read from byte 12 of each relay, which for these frames is the station byte.
        await using var service = new FeederService(cfg, new FeederServiceOptions
        {
            Folder = _folder,
            StartDecoder = _ => new ScriptedDecoder(frames.Select(hex =>
                $"{{\"type\":\"frame\",\"v\":1,\"hex\":\"{hex}\",\"source\":\"raw\",\"start_sample\":0,\"end_sample\":1," +
                "\"epoch\":0,\"utc\":\"2026-12-01T00:00:00.000Z\",\"corrected_symbols\":null,\"protocol\":\"genisys\"}"), []),
            ConnectUplink = (_, _) => Task.CompletedTask,
            SendUplink = (_, bytes) => { lock (sent) sent.Add(bytes.Span[12].ToString()); return Task.FromResult(true); },
        });
        // The handler is attached before StartAsync so that start lines such as the
        // remembered-station count are captured.
        service.Log += line => { lock (log) log.Add(line); };
        await service.StartAsync(CancellationToken.None);
        // In counts every frame heard, held or not, so the wait does not depend on what was sent.
        await WaitAsync(() => service.Snapshot().In == frames.Length);
        await service.StopAsync();
        return (sent, log);
    }

    /// <summary>
    /// The method polls up to 100 times at 50 ms, about five seconds, and on timeout it simply
    /// returns, leaving the failure to the assertions that follow.
    /// </summary>
    static async Task WaitAsync(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
    }

    /// <summary>
    /// Each record is one JSON line; the sequence is written as a string, and the body is spliced
    /// in as extra properties.
    /// </summary>
    static string Record(string type, int sequence, string body) =>
        $"{{\"type\":\"genisys_{type}\",\"v\":1,\"protocol\":\"genisys\",\"run\":\"{Run}\",\"sequence\":\"{sequence}\"," +
        $"\"utc\":\"2026-12-01T00:00:00.000Z\",{body}}}";

    static string Hello(GenisysLaunchProfile p, int sequence) => Record("hello", sequence,
        $"\"decoder_version\":\"test\",\"decoder_sha256\":\"{Hash}\",\"config_sha256\":\"{p.ConfigSha256}\"," +
        "\"input_kind\":\"sd9-udp\",\"time_basis\":\"host-receive\",\"relay_profile\":\"observed-texas\",\"sites\":[" +
        string.Join(",", p.Sites.Select(s => $"{{\"site_id\":\"{s.SiteId}\",\"display_name\":\"{s.DisplayName}\"," +
            $"\"relay_address\":\"{s.RelayAddress}\",\"bind_address\":\"{s.BindAddress}\",\"local_port\":{s.LocalPort}," +
            $"\"peer_address\":\"{s.PeerAddress}\",\"peer_port\":{s.PeerPort}}}")) + "]");

    /// <summary>
    /// The byte count is seven times the datagram count because each scripted datagram is the
    /// seven-byte Wire.
    /// </summary>
    static string Counters(int progress, int datagrams) =>
        $"\"counters\":{{\"progress\":{progress},\"sites\":{{\"s1\":{{\"datagrams\":{datagrams},\"bytes\":{7 * datagrams}," +
        $"\"accepted_peer\":{datagrams},\"foreign_peer\":0,\"oversize\":0,\"truncated\":0,\"last_receive_ms\":null," +
        $"\"acknowledgements\":0,\"indications\":{datagrams},\"checkbacks\":0,\"noise_bytes\":0,\"rejections\":{{}},\"last_message_utc\":null}}}}," +
        "\"queued_output\":0,\"dropped_output\":0,\"input_log\":{\"complete\":true,\"bytes\":0,\"records\":0,\"dropped\":0," +
        "\"limit_reached\":false,\"error\":null,\"drained\":true}}";

    static string Status(int sequence, int progress, int datagrams) => Record("status", sequence, Counters(progress, datagrams));

    /// <summary>
    /// A bye passes its own sequence as the progress counter.
    /// </summary>
    static string Bye(int sequence, int datagrams) =>
        Record("bye", sequence, $"\"reason\":\"stdin closed\",{Counters(sequence, datagrams)},\"drained\":true");

    static string Frame(int sequence, string wire, string relay) => Record("frame", sequence,
        "\"site_id\":\"s1\",\"relay_address\":\"123456789\",\"peer_ip\":\"127.0.0.1\",\"peer_port\":50102," +
        "\"local_ip\":\"127.0.0.1\",\"local_port\":50101,\"datagram_ordinal\":\"1\",\"candidate_index\":0,\"station\":5," +
        $"\"kind\":\"indication\",\"checksum\":\"valid\",\"wire_hex\":\"{wire}\",\"relay_hex\":\"{relay}\"");

    /// <summary>A decoder process that prints its lines at once and its last ones when stdin closes.</summary>
    sealed class ScriptedDecoder : IDecoderProcess
    {
        /// <summary>
        /// A pause threshold of zero turns off back pressure, so the blocking flush in Print cannot
        /// wait for a reader.
        /// </summary>
        readonly Pipe _out = new(new PipeOptions(pauseWriterThreshold: 0));
        readonly Pipe _err = new();
        /// <summary>
        /// Continuations run asynchronously so that awaiters of Exited do not run inline while End
        /// holds its lock.
        /// </summary>
        readonly TaskCompletionSource<int> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly string[] _atStop;

        public ScriptedDecoder(IEnumerable<string> lines, string[] atStop)
        {
            _atStop = atStop;
            Stdout = _out.Reader.AsStream();
            Stderr = _err.Reader.AsStream();
            // Lines are buffered in the pipe before the service starts reading them.
            Print(lines);
        }

        public int Id => 1;
        public Stream Stdout { get; }
        public Stream Stderr { get; }
        public Task<int> Exited => _exited.Task;
        public long? PeakMemoryBytes => null;
        public void CloseStdin() { Print(_atStop); End(0); }
        /// <summary>
        /// Kill ends the process without printing the lines kept for stop.
        /// </summary>
        public void Kill() => End(DecoderProcess.KilledExitCode);
        public void Dispose() { }

        void Print(IEnumerable<string> lines)
        {
            foreach (var line in lines) _out.Writer.Write(System.Text.Encoding.UTF8.GetBytes(line + "\n"));
            _out.Writer.FlushAsync().AsTask().Wait();
        }

        void End(int code)
        {
            // Only the first of CloseStdin and Kill takes effect; completing both writers gives
            // the readers end of stream before Exited completes.
            lock (_exited)
            {
                if (_exited.Task.IsCompleted) return;
                _out.Writer.Complete();
                _err.Writer.Complete();
                _exited.TrySetResult(code);
            }
        }
    }
}
