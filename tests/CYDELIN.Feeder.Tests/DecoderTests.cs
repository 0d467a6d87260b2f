/*
 * Tests of the decoder child: a sound-card and an SDR run through FeederService deliver the
 * stand-in decoder's heard frames, the device listing names its inputs, and the rules these rest
 * on (frame parsing, the line reader's limits, a refused configuration not restarting). The
 * stand-in (stubs/cydelin-decoder) sits beside the program as GatedDecoder.DefaultPath and reads
 * what it hears from the folder its CYDELIN_DECODER_INPUT variable names.
 */
using System.Text;
using CYDELIN.Feeder.Core;
using Xunit;

namespace CYDELIN.Feeder.Tests;

public sealed class DecoderTests : IDisposable
{
    // Two well-formed frames (header and body CRCs hold) and one whose body CRC fails.
    const string Good1 = "01180253E410203040502966";
    const string Good2 = "0718028A321122334455B28B";
    const string BadCrc = "01180253E41223CB4556832D";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own folder and cleans it up
    /// in Dispose.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("decoder-tests-").FullName;
    readonly string _input;

    public DecoderTests()
    {
        _input = Path.Combine(_folder, "heard");
        Directory.CreateDirectory(Path.Combine(_input, "audio"));
        Directory.CreateDirectory(Path.Combine(_input, "sdr"));
        // The bad-CRC frame sits between the two good ones. The sound-card test proves it is
        // skipped, not that the good frames arrive out of order.
        File.WriteAllText(Path.Combine(_input, "audio", "Line In.txt"), $"0.2 {Good1}\n0.3 {BadCrc}\n0.4 {Good2}\n");
        File.WriteAllText(Path.Combine(_input, "sdr", "00000001.txt"), $"0.2 {Good1} 1\n0.3 {BadCrc} 2\n0.4 {Good2} 2\n0.5 {Good2} 3\n");
    }

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Heard is a new dictionary on each read, so no launch shares another's environment.
    /// </summary>
    Dictionary<string, string> Heard => new() { ["CYDELIN_DECODER_INPUT"] = _input };

    /// <summary>
    /// The environment is set before the test's own adjustment runs, so that change receives a
    /// launch that already points at the heard folder. Without an adjustment the launch passes
    /// through unchanged.
    /// </summary>
    FeederServiceOptions Options(Func<DecoderLaunch, DecoderLaunch>? more = null) => new()
    {
        Folder = Path.Combine(_folder, "feeder"),
        AdjustLaunch = l => (more ?? (x => x))(l with { Environment = Heard }),
        DeviceListingTimeout = TimeSpan.FromSeconds(5),
    };

    /// <summary>
    /// Until polls the probe every 100 ms for up to 15 s of wall time. It returns the first
    /// non-null result; on timeout it throws an exception naming what it waited for.
    /// </summary>
    static async Task<T> Until<T>(Func<T?> probe, string what) where T : class
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            if (probe() is { } found) return found;
            await Task.Delay(100, TestContext.Current.CancellationToken);
        }
        throw new TimeoutException("Waited in vain for " + what);
    }

    /// <summary>
    /// Packet files are opened with ReadWrite and Delete sharing so the running service can keep
    /// writing them. The result is empty until the packets folder exists. Empty entries are
    /// dropped, so a trailing newline adds no line.
    /// </summary>
    string[] PacketLines()
    {
        var packets = Path.Combine(_folder, "feeder", "packets");
        return Directory.Exists(packets)
            ? [.. Directory.GetFiles(packets).SelectMany(f => { using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); return new StreamReader(s).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries); })]
            : [];
    }

    /// <summary>
    /// Once enough packets are seen, the service must still show rising samples before it is
    /// stopped. The finally block stops the service even when a wait throws.
    /// </summary>
    async Task<(string[] Packets, FeederStatus Running, FeederStatus Stopped)> RunAsync(CydelinFeederConfig cfg, int expected)
    {
        var service = new FeederService(cfg, Options());
        await service.StartAsync(TestContext.Current.CancellationToken);
        try
        {
            // At least the expected number of lines must be present. Any extra lines are returned
            // too and would fail an exact comparison.
            var packets = await Until(() => PacketLines() is { } l && l.Length >= expected ? l : null, expected + " packets");
            // Still running, unkilled, with its samples rising: the watchdog keeps a healthy child.
            var first = service.Snapshot().Decoder.Status?.Samples ?? 0;
            // A missing status counts as 0 samples, so any sample count above 0 satisfies the
            // wait.
            var running = await Until(() => service.Snapshot() is { Decoder.Status.Samples: var s } now && s > first ? now : null, "rising samples");
            return (packets, running, await StopAsync(service));
        }
        finally
        {
            await service.StopAsync();
        }
    }

    /// <summary>
    /// The snapshot is taken after the stop, so it holds the decoder's final exit code.
    /// </summary>
    static async Task<FeederStatus> StopAsync(FeederService service)
    {
        await service.StopAsync();
        return service.Snapshot();
    }

    /// <summary>
    /// Each packet line is a JSON object, and only its "hex" field is compared.
    /// </summary>
    static string Hex(string packet) => System.Text.Json.JsonDocument.Parse(packet).RootElement.GetProperty("hex").GetString()!;

    [Fact]
    public async Task SoundCardRunDeliversTheHeardFramesButNotABadCrc()
    {
        var cfg = new CydelinFeederConfig { Source = SourceKind.Decoder, DeviceName = "Line In" };
        var (packets, running, stopped) = await RunAsync(cfg, 2);

        // Only the two good frames arrive, in order. The bad-CRC frame heard at 0.3 is missing.
        Assert.Equal([Good1, Good2], packets.Select(Hex));
        Assert.Equal(DecoderState.Running, running.Decoder.State);
        Assert.Equal(0, running.Decoder.Restarts);
        Assert.Equal("device Line In", running.Decoder.Hello!.Input);
        Assert.Equal(0, stopped.Decoder.LastExitCode);
    }

    [Fact]
    public async Task SdrRunDeliversTheFramesOfItsChannels()
    {
        var cfg = new CydelinFeederConfig
        {
            Source = SourceKind.Sdr, SdrSerial = "00000001", SdrSide = SdrSide.Bcp, SdrChannels = [1, 2], SdrGain = "32.8",
        };
        var (packets, running, _) = await RunAsync(cfg, 2);

        // Channel 3 is not tuned, and the bad CRC on channel 2 never leaves the decoder.
        Assert.Equal([Good1, Good2], packets.Select(Hex));
        // Each packet's meta names the channel its frame was heard on.
        Assert.Equal(["channel=1", "channel=2"], packets.Select(p => System.Text.Json.JsonDocument.Parse(p).RootElement.GetProperty("meta").GetString()));
        Assert.Equal("00000001", running.Decoder.Hello!.Sdr!.Serial);
        Assert.Equal([1, 2], running.Decoder.Hello.Lanes!.Select(l => l.Channel));
        Assert.Equal(0, running.Decoder.Restarts);
    }

    [Fact]
    public async Task ListingNamesTheHeardDevices()
    {
        // The listing launch has no arguments and hears the same input folder as the runs.
        var launch = new DecoderLaunch(GatedDecoder.DefaultPath, []) { Environment = Heard };

        // ListInputsAsync returns both audio inputs and SDRs. ListAsync, below, returns the audio
        // inputs alone.
        var inventory = await DecoderDevices.ListInputsAsync(launch, TimeSpan.FromSeconds(10));

        Assert.Equal("Line In", Assert.Single(inventory.Audio).Name);
        Assert.Equal("00000001", Assert.Single(inventory.Sdr).Serial);
        Assert.Equal("Line In", Assert.Single(await DecoderDevices.ListAsync(launch, TimeSpan.FromSeconds(10))).Name);
    }

    [Fact]
    public async Task RefusedConfigurationFailsWithoutRestart()
    {
        var cfg = new CydelinFeederConfig { Source = SourceKind.Decoder, DeviceName = "Line In" };
        var service = new FeederService(cfg, Options(l => l with { Arguments = [.. l.Arguments, "--no-such-flag"] }));
        await service.StartAsync(TestContext.Current.CancellationToken);
        try
        {
            var failed = await Until(() => service.Snapshot() is { Decoder.State: DecoderState.Failed } s ? s : null, "the decoder to fail");
            Assert.Equal(2, failed.Decoder.LastExitCode);
            Assert.Equal(0, failed.Decoder.Restarts);
        }
        finally
        {
            await service.StopAsync();
        }
    }

    [Fact]
    public void FrameLinesParseStrictlyWithLenientQuality()
    {
        // The head holds every required field except hex and ends without a closing brace. Each
        // case below completes it.
        const string head = "{\"type\":\"frame\",\"v\":1,\"source\":\"raw\",\"start_sample\":10,\"end_sample\":20,\"epoch\":0,\"utc\":\"2026-01-01T00:00:00.000Z\",\"corrected_symbols\":null";
        // The hex is kept in its mixed case, and the absent protocol reads as "cydelin".
        var good = DecoderProtocol.Parse(head + ",\"hex\":\"0a1B\",\"channel\":2,\"receiver_path\":\"iq_2\",\"gain_trial\":{\"block\":3,\"score\":true},\"quality\":{}}", out var error);
        var frame = Assert.IsType<FrameMessage>(good);
        Assert.Null(error);
        Assert.Equal(("0a1B", "cydelin", 2, "iq_2", new GainTrialTag(3, true)), (frame.Hex, frame.Protocol, frame.Channel, frame.ReceiverPath, frame.GainTrial));
        // A quality block that cannot be read keeps the frame and says why.
        Assert.NotNull(frame.QualityError);
        Assert.Null(frame.Quality);

        // The six cases are: an odd-length hex, an empty hex, channel 11, receiver path "Rx-2", a
        // gain trial without a score, and protocol "other". Each one yields null with an error.
        foreach (var bad in new[]
        {
            ",\"hex\":\"abc\"}", ",\"hex\":\"\"}", ",\"hex\":\"0a\",\"channel\":11}", ",\"hex\":\"0a\",\"receiver_path\":\"Rx-2\"}",
            ",\"hex\":\"0a\",\"gain_trial\":{\"block\":2}}", ",\"hex\":\"0a\",\"protocol\":\"other\"}",
        })
        {
            Assert.Null(DecoderProtocol.Parse(head + bad, out error));
            Assert.NotNull(error);
        }
        // Dropping epoch alone is enough to refuse the frame.
        Assert.Null(DecoderProtocol.Parse(head.Replace(",\"epoch\":0", "") + ",\"hex\":\"0a\"}", out error));
    }

    [Fact]
    public async Task LineReaderDropsOverlongLinesAndCountsTheFinalFragment()
    {
        // "one" loses its CR and is kept. The eleven x's exceed the 10-byte limit and are dropped.
        // "0123456789", at exactly 10 bytes, is kept. "frag" has no newline and is never yielded.
        var text = "one\r\n" + new string('x', 11) + "\n" + "0123456789\n" + "two\n" + "frag";
        var reader = new LineReader(new MemoryStream(Encoding.UTF8.GetBytes(text)), 10);
        var lines = new List<string>();

        await foreach (var line in reader.ReadLinesAsync(TestContext.Current.CancellationToken)) lines.Add(line);

        Assert.Equal(["one", "0123456789", "two"], lines);
        Assert.Equal(1, reader.OversizeLines);
        // The four bytes of "frag" are counted as incomplete rather than returned as a line.
        Assert.Equal(4, reader.IncompleteBytes);
    }
}
