/*
 * The site rules, the site records they read and the site-memory merge from packet logs. Frames
 * are built here as CydelinFrame checks them: header with its CRC, address lengths and digits,
 * LCN, facilities, message and the closing CRC.
 */
using System.IO.Pipelines;
using System.Text.Json;
using CYDELIN.Feeder.Core;
using Xunit;

namespace CYDELIN.Feeder.Tests;

/// <summary>
/// Builds CYDELIN frames byte by byte and drives SiteRules, SiteRecord and SiteMemory with them,
/// through fixed clock times so every hold and release can be predicted exactly.
/// </summary>
public sealed class SiteRulesTests
{
    /// <summary>
    /// Fourteen address digits; with the six digits of Office they fill 20 nibbles, so the packed
    /// addresses take 10 bytes with no padding nibble.
    /// </summary>
    const string Wiu = "762AA1AA12A1A1";
    const string Office = "2A1A11";
    /// <summary>
    /// A fixed start time, so each offer's time is T0 plus whole seconds and reasons such as
    /// released_after=4s come out exact.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>A well-formed frame from the sender; with a destination it carries the message.</summary>
    static string Frame(string sender, string? destination = null, int lcn = 0x123, string message = "9A01000111223344", int facilities = 0)
    {
        // Sender and destination digits are packed together as nibbles; an odd total gets a
        // trailing zero nibble, so the 13-digit sender used later packs into 7 bytes.
        var digits = sender + (destination ?? "");
        // The sender's digit count goes in the high nibble and the destination's in the low one:
        // Wiu with Office gives 14<<4|6 = 0xE6, and Wiu alone gives 0xE0. Counts above 15 would
        // spill out of their nibble.
        var body = new List<byte> { (byte)(sender.Length << 4 | (destination?.Length ?? 0)) };
        body.AddRange(Convert.FromHexString(digits.Length % 2 == 0 ? digits : digits + "0"));
        // Only a frame with a destination gets an LCN, facilities and a message; a sender-only
        // frame ends after its address bytes.
        if (destination is not null)
        {
            // The 12-bit LCN is split with 0x10 set above its top nibble, so 0x123 becomes 0x11
            // 0x23. The facilities byte gives a length, and that many zero bytes follow it.
            body.AddRange([(byte)(0x10 | lcn >> 8), (byte)lcn, (byte)facilities]);
            body.AddRange(new byte[facilities]);
            body.AddRange(Convert.FromHexString(message));
        }
        // The length adds the 5 header bytes (3 plus their CRC) and the body's 2 CRC bytes. For
        // Wiu to Office with no facilities: body 1+10+3+8 = 22, so 29 bytes.
        var length = 5 + body.Count + 2;
        // Rounds the bit count up to whole 60-bit blocks: 29 bytes are 232 bits, (232+59)/60 = 4
        // blocks, 240 bits.
        var blocks = (length * 8 + 59) / 60;
        // The second header byte holds the spare bits in the last block (240−232 = 8 in the
        // example above). Header and body each carry their own CRC, and the whole frame goes out
        // as uppercase hex.
        return Convert.ToHexString([.. WithCrc([0x41, (byte)(blocks * 60 - length * 8), (byte)blocks]), .. WithCrc([.. body])]);
    }

    /// <summary>
    /// Appends a reflected CRC-16 (polynomial 0x8408, start value 0xFFFF, result inverted) low byte
    /// first. CydelinFrame rejects any frame whose check does not match.
    /// </summary>
    static byte[] WithCrc(byte[] data)
    {
        // Starts with all ones, so leading zero bytes still change the result.
        var crc = 0xffff;
        foreach (var b in data)
        {
            crc ^= b;
            // Shifts right one bit at a time, least significant bit first, folding in the
            // polynomial whenever a 1 bit falls out.
            for (var i = 0; i < 8; ++i) crc = (crc & 1) != 0 ? crc >> 1 ^ 0x8408 : crc >> 1;
        }
        // Inverts the result and masks it back to 16 bits, because ~ on an int also sets the upper
        // bits.
        crc = ~crc & 0xffff;
        // Stores the check low byte first, after the data it covers.
        return [.. data, (byte)crc, (byte)(crc >> 8)];
    }

    /// <summary>
    /// Every rule set built here holds for 10 s. The fourth and sixth flags stay false, and a fresh
    /// memory is used unless one is shared in.
    /// </summary>
    static SiteRules<string> Rules(SiteMemory? memory = null, bool twoRow = false, bool counterHold = false) =>
        new(memory ?? new SiteMemory(), TimeSpan.FromSeconds(10), twoRow, false, counterHold, false);

    [Fact]
    public void MergeLearnsTaughtFramesFromPacketLogsAndMergesAgain()
    {
        // A private temporary folder, deleted in finally even if an assertion fails.
        var folder = Directory.CreateTempSubdirectory("site-merge-").FullName;
        try
        {
            var path = Path.Combine(folder, SiteMemory.FileName);
            var logs = Path.Combine(folder, "packets");
            var now = DateTimeOffset.UtcNow;
            // The packets folder does not exist yet, so the merge reports nothing saved.
            Assert.False(SiteMemory.MergeLogs(path, logs, now).Saved);
            Directory.CreateDirectory(logs);
            // No memory file yet: nothing is merged.
            Assert.False(SiteMemory.MergeLogs(path, logs, now).Saved);
            // Save returns null here, and the empty memory file it writes gives the later merges
            // something to merge into.
            Assert.Null(new SiteMemory().Save(path, now));
            using (var log = new PacketLog(logs))
            {
                // An FM frame with no trial or rule marks is learned, which adds Wiu and its one
                // stream to Office.
                log.Write("sdr", Frame(Wiu, Office), false, meta: "channel=1,path=fm", protocol: "cydelin");
                // Marked untaught=1, so its sender is not learned (checked below).
                log.Write("sdr", Frame("762AA1AA13A1A1", Office), false, meta: "path=fm,trial=-/-,clean=0,score=0,untaught=1", protocol: "cydelin");
                // Dropped by the rules, so its sender is not learned.
                log.Write("sdr", Frame("762AA1AA14A1A1"), false, meta: "path=iq,rule=dropped_sender", protocol: "cydelin");
                // Held and then released, so its sender is learned even though it has no
                // destination. That makes the second sender but adds no stream.
                log.Write("sdr", Frame("762AA1AA15A1A1"), true, meta: "path=iq,rule=held_sender,released_after=3s", protocol: "cydelin");
                // A genisys line is not a CYDELIN frame and adds nothing to the counts.
                log.Write("sdr", "0102", true, protocol: "genisys");
            }

            var (saved, message) = SiteMemory.MergeLogs(path, logs, now);
            Assert.True(saved, message);
            // Two senders (Wiu and …15A1A1); only Wiu's frame has a destination, which gives the
            // single stream and the single message type.
            Assert.Contains("merged 2 senders, 1 streams and 1 message types", message);
            var memory = SiteMemory.Load(path, now, out var error)!;
            Assert.Null(error);
            Assert.True(memory.Knows(Wiu) && memory.Knows("762AA1AA15A1A1"));
            Assert.False(memory.Knows("762AA1AA13A1A1") || memory.Knows("762AA1AA14A1A1"));
            // A second run merges again, with nothing new to add.
            (saved, message) = SiteMemory.MergeLogs(path, logs, now);
            Assert.True(saved, message);
            // The same logs again add no sender, yet the merge still reports the memory as saved.
            Assert.Contains("merged 0 senders", message);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task LiveFeedSendsFittingFramesAndHoldsNewOnesUntilCorroborated()
    {
        var folder = Directory.CreateTempSubdirectory("site-live-").FullName;
        // Fitting has a sender the FM copy teaches, novel gets a second copy from another path,
        // and lone gets no other copy at all.
        string fitting = Frame(Wiu, Office), novel = Frame("762AA1AA55A1A1", Office), lone = Frame("762AA1AA66A1A1", Office);
        var sent = new List<string>();
        var decoder = new FakeDecoder(async output =>
        {
            // FM teaches the fitting frame; IQ copies are checked.
            foreach (var (hex, path) in new[] { (fitting, "fm"), (fitting, "iq"), (novel, "iq"), (novel, "history_1"), (lone, "iq") })
                await output(hex, path);
            // Waits well past the 300 ms hold set below, so lone's hold has run out before the
            // last fitting copy arrives.
            await Task.Delay(800);
            await output(fitting, "iq");
        });
        // Sends to a placeholder destination. Connecting does nothing, and each uplink send only
        // records the bytes as hex under a lock, because sends can come from another thread.
        var service = new FeederService(new CydelinFeederConfig
        {
            Source = SourceKind.Sdr, SdrIndex = 0, SdrFrequencyHz = 935_500_000, SdrIqDecoding = true, SiteRules = true, Sending = true,
            Destinations = [new PitchDestination { Host = "127.0.0.1", Port = 9, Id = "T1" }],
        }, new FeederServiceOptions
        {
            Folder = folder, StartDecoder = _ => decoder.Start(), SiteRulesHold = TimeSpan.FromMilliseconds(300),
            ConnectUplink = (_, _) => Task.CompletedTask,
            SendUplink = (_, bytes) => { lock (sent) sent.Add(Convert.ToHexString(bytes.Span)); return Task.FromResult(true); },
        });
        try
        {
            await service.StartAsync(TestContext.Current.CancellationToken);
            // Polls for up to about 5 s (100 × 50 ms) until one frame has been dropped and none is
            // still held.
            for (var i = 0; i < 100 && service.Snapshot().SiteRules is not { Dropped: 1, Held: 0 }; i++) await Task.Delay(50);
            var status = Path.Combine(folder, "status.json");
            // Writes the status file so the site-rules counts can be read back from its JSON.
            StatusFile.Write(status, service.Snapshot(), true, DateTimeOffset.UtcNow);
            // Stops before checking what was sent; the call in finally covers the case where
            // something above threw first.
            await service.StopAsync();
            // The fitting frame at once; the novel one held, then released with its second copy;
            // the lone one dropped once its hold ran out.
            lock (sent) Assert.Equal([fitting, novel, novel, fitting], sent);
            var rules = JsonDocument.Parse(File.ReadAllText(status)).RootElement.GetProperty("counts").GetProperty("site_rules");
            // Read as held, released and dropped: nothing still held, novel released once, lone
            // dropped once.
            Assert.Equal((0, 1, 1), (rules.GetProperty("held").GetInt32(), rules.GetProperty("released").GetInt32(), rules.GetProperty("dropped").GetInt32()));
            var senders = service.Senders();
            // Wiu was offered three copies (one FM, two IQ) and shows 2 packets.
            Assert.Equal(2, senders.Single(s => s.Address == Wiu).Packets);
            // The lone sender is still listed, with its one drop.
            Assert.Equal(1, senders.Single(s => s.Address == "762AA1AA66A1A1").Dropped);
            // Two units are counted: Wiu and the novel sender.
            Assert.Equal(2, service.Wius());
        }
        finally
        {
            await service.StopAsync();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>A decoder child that prints the frames its script gives, then waits to be stopped.</summary>
    sealed class FakeDecoder(Func<Func<string, string, Task>, Task> script) : IDecoderProcess
    {
        /// <summary>
        /// The script writes into this pipe, and the feeder reads the other end as the child's
        /// stdout.
        /// </summary>
        readonly Pipe _out = new();
        /// <summary>
        /// Continuations run asynchronously, so code awaiting Exited does not run inline inside
        /// Kill.
        /// </summary>
        readonly TaskCompletionSource<int> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set to 1 by the first Start; Interlocked makes a second start see 1 even if both race.
        /// </summary>
        int _started;

        public int Id => 4242;
        public Stream Stdout => _out.Reader.AsStream();
        public Stream Stderr { get; } = new MemoryStream();
        public Task<int> Exited => _exited.Task;
        /// <summary>
        /// No memory figure is reported for the fake child.
        /// </summary>
        public long? PeakMemoryBytes => null;

        /// <summary>
        /// Returns itself with the script running in the background, so the caller can read Stdout
        /// at once.
        /// </summary>
        public IDecoderProcess Start()
        {
            // Only the first launch has frames; a restart would be a quiet one.
            if (Interlocked.Exchange(ref _started, 1) == 1) return new FakeDecoder(_ => Task.CompletedTask).Start();
            var output = _out.Writer.AsStream();
            // Each frame starts 1000 samples after the previous one and ends 500 samples after its
            // start: the first spans 1000–1500, the second 2000–2500.
            var sample = 0;
            _ = Task.Run(() => script(async (hex, path) =>
            {
                // Builds one newline-ended JSON object per frame, tagged cydelin on channel 1,
                // with the receiver path the script gives.
                var line = JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["type"] = "frame", ["v"] = 1, ["hex"] = hex, ["source"] = "raw", ["start_sample"] = sample += 1000, ["end_sample"] = sample + 500,
                    ["epoch"] = 0, ["utc"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"), ["corrected_symbols"] = null,
                    ["protocol"] = "cydelin", ["channel"] = 1, ["receiver_path"] = path,
                }) + "\n";
                await output.WriteAsync(System.Text.Encoding.UTF8.GetBytes(line));
                // Flushes after each line so the reader sees every frame as soon as it is written.
                await output.FlushAsync();
            }));
            return this;
        }

        /// <summary>
        /// Closing stdin ends the fake child the same way a kill does.
        /// </summary>
        public void CloseStdin() => Kill();
        public void Kill()
        {
            // Completing the writer ends the stdout stream for the reader, and Exited then
            // finishes with code 0.
            _out.Writer.Complete();
            _exited.TrySetResult(0);
        }
        public void Dispose() { }
    }

    [Fact]
    public void ReadParsesFramesWithAndWithoutMessage()
    {
        // Two facility bytes push the message start to byte 21.
        var record = SiteRecord.Read(Frame(Wiu, Office, 0x2B7, "9A01000111223344", facilities: 2))!;
        var stream = new SiteStream(Wiu, Office, 0x2B7);
        // Header 5, lengths 1, 20 digits in 10 bytes, LCN 2, facilities length 1 and 2 bytes.
        Assert.Equal(new SiteRecord(Wiu, stream, 21, new SiteType(stream, 8, "9A01"), "9A01000111223344"), record);
        Assert.Equal("7.620.01.0012.01.01", CydelinAddress.Dotted(record.Sender));

        // Thirteen digits with no destination: the odd nibble is padded, and the stream, offset,
        // type and message all come back null.
        var bare = SiteRecord.Read(Frame("762AA1AA12A1A"))!;
        Assert.Equal(new SiteRecord("762AA1AA12A1A", null, null, null, null), bare);

        var good = Frame(Wiu, Office);
        // Changes the second-to-last hex digit, which sits in the closing CRC, so the body no
        // longer matches its check.
        Assert.Null(SiteRecord.Read(good[..^2] + (good[^2] == '0' ? "1" : "0") + good[^1]));   // CRC broken
        // Dropping the last character leaves an odd number of hex digits.
        Assert.Null(SiteRecord.Read(good[..^1]));                                               // not hex bytes
        // A correctly framed 7-byte frame (4 × 60 − 7 × 8 = 184 = 0xB8 spare bits) with an empty
        // body, so there is no lengths byte and no sender.
        Assert.Null(SiteRecord.Read(Convert.ToHexString([.. WithCrc([0, 0xb8, 4]), .. WithCrc([])])));    // no sender
    }

    [Fact]
    public void FittingFrameIsSentAtOnce()
    {
        var rules = Rules();
        var frame = Frame(Wiu, Office);
        // Teaching returns an outcome for the FM copy itself; it is not sent.
        var taught = rules.Teach("fm", frame, T0, null, false, null);
        Assert.Equal([new SiteOutcome<string>("fm", false, null)], taught);
        // The sender is now known, so the IQ copy is sent at once with no rule reason.
        Assert.Equal([new SiteOutcome<string>("iq", true, null)], rules.Offer("iq", frame, "iq", T0.AddSeconds(1), null, false, null));
        // A degraded FM copy teaches nothing: a frame of its unknown sender is held.
        rules.Teach("fm2", Frame("762AA1AA99A1A1"), T0, null, true, null);
        // The degraded flag is set on the teaching call above, so this sender stays unknown and
        // its IQ frame is held.
        Assert.Empty(rules.Offer("iq2", Frame("762AA1AA99A1A1"), "iq", T0.AddSeconds(2), null, false, null));
        // Counts read held, released, dropped: the one frame still waiting.
        Assert.Equal(new SiteRulesCounts(1, 0, 0), rules.Counts);
    }

    [Fact]
    public void NovelFrameIsHeldUntilASecondCopyOrAnFmCopyCorroboratesIt()
    {
        var rules = Rules();
        var frame = Frame(Wiu, Office);
        // Nothing is known yet, so the first IQ copy is held.
        Assert.Empty(rules.Offer("first", frame, "iq", T0, null, false, null));
        Assert.Equal(new SiteRulesCounts(1, 0, 0), rules.Counts);
        // A copy from a different receiver path four seconds later releases the held one, with its
        // wait in the reason, and is itself sent.
        var outcomes = rules.Offer("second", frame, "history_1", T0.AddSeconds(4), null, false, null);
        Assert.Equal([new SiteOutcome<string>("first", true, "held_sender,released_after=4s"), new SiteOutcome<string>("second", true, null)], outcomes);
        Assert.True(rules.Memory.Knows(Wiu));

        // An FM copy taught releases a held frame too.
        var other = Frame("762AA1AA55A1A1", Office);
        // A new sender arrives over IQ at 5 s and is held.
        Assert.Empty(rules.Offer("iq", other, "iq", T0.AddSeconds(5), null, false, null));
        // The FM copy taught at 7 s releases it after 2 s. The FM outcome itself is listed last
        // and is not sent.
        Assert.Equal([new SiteOutcome<string>("iq", true, "held_sender,released_after=2s"), new SiteOutcome<string>("fm", false, null)],
            rules.Teach("fm", other, T0.AddSeconds(7), null, false, null));
        // Held counts only frames still waiting, so both releases have taken it back to 0.
        Assert.Equal(new SiteRulesCounts(0, 2, 0), rules.Counts);
    }

    [Fact]
    public void HeldFrameIsDroppedWhenTheHoldRunsOut()
    {
        var rules = Rules();
        var frame = Frame(Wiu, Office);
        Assert.Empty(rules.Offer("first", frame, "iq", T0, null, false, null));
        // Exactly the hold still waits; past it the frame is dropped, first in the list.
        Assert.Empty(rules.Offer("x", Frame("762AA1AA33A1A1"), "iq", T0.AddSeconds(10), null, false, null));
        // At 11 s the first frame is past its hold, and its drop is the only outcome of this call.
        var outcomes = rules.Offer("y", Frame("762AA1AA44A1A1"), "iq", T0.AddSeconds(11), null, false, null);
        Assert.Equal(new SiteOutcome<string>("first", false, "dropped_sender"), Assert.Single(outcomes));
        // x and y are still held, and the first frame is counted as dropped.
        Assert.Equal(new SiteRulesCounts(2, 0, 1), rules.Counts);
        // Its sighting stays in the memory: a later copy is sent at once.
        Assert.Equal(new SiteOutcome<string>("again", true, null), rules.Offer("again", frame, "iq", T0.AddSeconds(30), null, false, null)[^1]);
    }

    [Fact]
    public void TwoInARowOnOneKeyReleaseOnlyWhenSendTwoRowIsOn()
    {
        var frame = Frame(Wiu, Office);
        var off = Rules();
        // Both copies come over the iq path; with the two-in-a-row flag off that is no
        // corroboration, unlike the history_1 copy used earlier.
        Assert.Empty(off.Offer("a", frame, "iq", T0, null, false, null));
        Assert.Empty(off.Offer("b", frame, "iq", T0.AddSeconds(1), null, false, null));
        Assert.Equal(2, off.Counts.Held);

        var on = Rules(twoRow: true);
        var span = new SiteSpan(1, 100, 900);
        Assert.Empty(on.Offer("a", frame, "iq", T0, span, false, null));
        // The same transmission decoded again is no second copy.
        Assert.Empty(on.Offer("b", frame, "iq", T0, span, false, null));
        // A copy with a new span completes the row. Three outcomes come back, and the released
        // count of 2 below shows both held copies going out along with c.
        Assert.Equal(3, on.Offer("c", frame, "iq", T0.AddSeconds(2), new SiteSpan(1, 5000, 5800), false, null).Count);
        // Another frame between two copies breaks the row.
        var other = Frame("762AA1AA55A1A1");
        // Held, and it starts a row on its own key.
        on.Offer("d", other, "iq", T0.AddSeconds(3), null, false, null);
        // A different sender in between, also held.
        on.Offer("e", Frame("762AA1AA66A1A1"), "iq", T0.AddSeconds(4), null, false, null);
        // The earlier other copy is no longer the last frame seen, so this copy is held too.
        Assert.Empty(on.Offer("f", other, "iq", T0.AddSeconds(5), null, false, null));
        // d, e and f are still held; a and b were released.
        Assert.Equal(new SiteRulesCounts(3, 2, 0), on.Counts);
    }

    [Fact]
    public void StopHandsBackEveryHeldFrameUnsent()
    {
        var rules = Rules();
        rules.Offer("a", Frame(Wiu), "iq", T0, null, false, null);
        // Even a frame too short to read is held, and it is handed back at stop.
        rules.Offer("b", "00", "iq", T0, null, false, null);
        Assert.Equal([new SiteOutcome<string>("a", false, "held_at_stop"), new SiteOutcome<string>("b", false, "held_at_stop")], rules.Stop());
        // Every frame handed back at stop counts as dropped.
        Assert.Equal(new SiteRulesCounts(0, 0, 2), rules.Counts);
    }

    [Fact]
    public void DeviationsInCounterOrDataBytesFollowTheHoldFlags()
    {
        var memory = new SiteMemory();
        var teacher = Rules(memory);
        // Five identical taught frames into the shared memory give its byte history for this
        // stream.
        for (var i = 0; i < 5; i++) teacher.Teach("fm", Frame(Wiu, Office), T0, null, false, null);
        // This message differs from the taught one only in its third byte, and the data variant
        // below only in its last byte.
        var counter = Frame(Wiu, Office, message: "9A01FF0111223344");
        var data = Frame(Wiu, Office, message: "9A010001112233FF");
        // With counterHold on, the changed third byte keeps the frame held.
        Assert.Empty(Rules(memory, counterHold: true).Offer("c", counter, "iq", T0, null, false, null));
        // A null hold time and the sixth flag on: the changed last byte keeps the frame held.
        Assert.Empty(new SiteRules<string>(memory, null, false, false, false, true).Offer("d", data, "iq", T0, null, false, null));
        // Counters not held are sent, and their bytes stop counting.
        Assert.True(Rules(memory).Offer("c", counter, "iq", T0, null, false, null)[^1].Send);
        // Once the FF value has been sent, a third value in the same byte still fits the memory.
        Assert.True(memory.FitsSoFar(SiteRecord.Read(Frame(Wiu, Office, message: "9A01AB0111223344"))!));
        // Data with dataHold off is sent.
        Assert.True(new SiteRules<string>(memory, null, false, false, false, false).Offer("d", data, "iq", T0, null, false, null)[^1].Send);
    }
}
