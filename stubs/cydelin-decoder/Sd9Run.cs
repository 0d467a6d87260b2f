/*
 * Stand-in decoder: the SD9 Genisys native run (--sd9-config FILE --data DIR [--sd9-replay FILE]).
 * It reads and hashes the site manifest, binds a UDP socket per site on loopback (or reads the
 * replay file, lines "<ms> <peer ip:port> <hex>"), splits each datagram into Genisys wire frames,
 * checks their CRC, builds each relay telegram with the site's relay address, and prints
 * genisys_hello, genisys_frame and genisys_status records with its real counters. On stdin EOF it
 * prints genisys_bye, writes <data>/<run>/result.json and exits 0.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CydelinDecoderStandIn;

/// <summary>
/// Runs a UDP or replay Genisys session, driven by Go: it parses the sites from the manifest bytes,
/// opens input.log under a new per-run folder below --data, and either binds one loopback socket
/// per site (each drained by its own ReceiveAsync task) or feeds the replay file's lines through
/// before the status loop starts. Every datagram, live or replayed, goes through Datagram under the
/// shared _gate lock, which logs it and then counts it against its site. Datagram splits each
/// datagram into candidate frames, which run from F1..F3 to the next F6, checks them with
/// Genisys.Problem, and emits a genisys_frame record for each one that passes. Emit numbers each
/// record with the run-wide sequence under the same lock, so records keep their order across the
/// receive tasks. A genisys_status record goes out every five seconds until stdin closes; then the
/// sockets are closed, the tasks are awaited, and genisys_bye and result.json get the same final
/// counters.
/// </summary>
public sealed class Sd9Run
{
    sealed record Site(string Id, string DisplayName, string Relay, string Bind, int LocalPort, string Peer, int PeerPort)
    {
        public string LocalIp => Bind == "0.0.0.0" ? "127.0.0.1" : Bind;
    }

    sealed class Counters
    {
        public ulong Datagrams, Bytes, AcceptedPeer, ForeignPeer, Oversize, Truncated, Acks, Indications, Checkbacks, Noise;
        public long? LastReceiveMs;
        public string? LastMessageUtc;
        public readonly SortedDictionary<string, ulong> Rejections = new(StringComparer.Ordinal);
    }

    const int MaxDatagram = 512;
    readonly object _gate = new();
    readonly string _run = Guid.NewGuid().ToString("D");
    ulong _sequence, _progress, _logRecords, _logBytes;
    List<Site> _sites = [];
    readonly Dictionary<string, Counters> _counters = new(StringComparer.Ordinal);
    StreamWriter? _log;

    public static int Run(Args args) => new Sd9Run().Go(args);

    int Go(Args args)
    {
        var config = args.Value("--sd9-config")!;
        var data = args.Value("--data") ?? throw new UsageException("--sd9-config needs --data");
        var replay = args.Value("--sd9-replay");
        if (!File.Exists(config)) throw new UsageException("no SD9 manifest at " + config);
        var manifest = File.ReadAllBytes(config);
        _sites = ReadSites(manifest);
        foreach (var site in _sites) _counters[site.Id] = new Counters();
        if (replay is not null && !File.Exists(replay)) throw new InputAwayException("SD9 replay file " + replay + " not found");
        var folder = Path.Combine(data, _run);
        Directory.CreateDirectory(folder);
        _log = new StreamWriter(Path.Combine(folder, "input.log")) { AutoFlush = true, NewLine = "\n" };

        var sockets = new List<UdpClient>();
        if (replay is null)
        {
            foreach (var site in _sites)
            {
                try { sockets.Add(new UdpClient(new IPEndPoint(IPAddress.Parse(site.LocalIp), site.LocalPort))); }
                catch (SocketException e) { throw new InputAwayException($"SD9 site {site.Id} cannot bind {site.LocalIp}:{site.LocalPort}: {e.Message}"); }
            }
        }
        var stdin = new StdinWatch();
        Emit("genisys_hello", new JsonObject
        {
            ["decoder_version"] = "stand-in 1", ["decoder_sha256"] = Out.OwnSha256() ?? new string('0', 64),
            ["config_sha256"] = Convert.ToHexStringLower(SHA256.HashData(manifest)),
            ["input_kind"] = replay is null ? "sd9-udp" : "sd9-replay",
            ["time_basis"] = replay is null ? "host-receive" : "captured-replay", ["relay_profile"] = "observed-texas",
            ["sites"] = new JsonArray([.. _sites.Select(s => (JsonNode)new JsonObject
            {
                ["site_id"] = s.Id, ["display_name"] = s.DisplayName, ["relay_address"] = s.Relay, ["bind_address"] = s.Bind,
                ["local_port"] = s.LocalPort, ["peer_address"] = s.Peer, ["peer_port"] = s.PeerPort,
            })]),
        });

        using var stop = new CancellationTokenSource();
        var receivers = sockets.Select((socket, i) => Task.Run(() => ReceiveAsync(_sites[i], socket, stop.Token))).ToList();
        if (replay is not null) Replay(replay);
        while (!stdin.Closed.Wait(TimeSpan.FromSeconds(5)))
        {
            lock (_gate) _progress++;
            Emit("genisys_status", new JsonObject { ["counters"] = CountersJson(false) });
        }
        stop.Cancel();
        foreach (var socket in sockets) socket.Dispose();
        try { Task.WaitAll([.. receivers]); } catch (AggregateException) { }
        JsonObject final;
        lock (_gate)
        {
            _progress++;
            final = CountersJson(true);
        }
        Emit("genisys_bye", new JsonObject { ["reason"] = "stdin closed", ["counters"] = final, ["drained"] = true });
        _log.Dispose();
        File.WriteAllText(Path.Combine(folder, "result.json"),
            new JsonObject { ["run"] = _run, ["output_complete"] = true, ["counters"] = final.DeepClone() }.ToJsonString());
        return 0;
    }

    static List<Site> ReadSites(byte[] manifest)
    {
        try
        {
            using var document = JsonDocument.Parse(manifest);
            var sites = document.RootElement.GetProperty("sites").EnumerateArray().Select(s => new Site(
                s.GetProperty("siteId").GetString()!, s.GetProperty("displayName").GetString()!, s.GetProperty("relayAddress").GetString()!,
                s.GetProperty("bindAddress").GetString()!, s.GetProperty("localPort").GetInt32(), s.GetProperty("peerAddress").GetString()!,
                s.GetProperty("peerPort").GetInt32())).ToList();
            return sites.Count > 0 ? sites : throw new UsageException("the SD9 manifest names no site");
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new UsageException("the SD9 manifest cannot be read: " + e.Message);
        }
    }

    async Task ReceiveAsync(Site site, UdpClient socket, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await socket.ReceiveAsync(stop); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            Datagram(site, received.RemoteEndPoint.Address.ToString(), received.RemoteEndPoint.Port, received.Buffer, DateTimeOffset.UtcNow);
        }
    }

    void Replay(string path)
    {
        var start = DateTimeOffset.UtcNow;
        foreach (var (number, parts) in Heard.Fields(path))
        {
            if (parts.Length != 3 || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var ms)
                || !IPEndPoint.TryParse(parts[1], out var peer) || parts[2].Length % 2 != 0 || !parts[2].All(char.IsAsciiHexDigit))
            {
                Console.Error.WriteLine($"stand-in: {path}:{number}: not '<ms> <peer ip:port> <hex>'; skipped");
                continue;
            }
            // A datagram goes to the site whose peer sent it; one from no site's peer counts as foreign at the first.
            var site = _sites.FirstOrDefault(s => s.Peer == peer.Address.ToString() && s.PeerPort == peer.Port) ?? _sites[0];
            Datagram(site, peer.Address.ToString(), peer.Port, Convert.FromHexString(parts[2]), start.AddMilliseconds(ms));
        }
    }

    void Datagram(Site site, string peerIp, int peerPort, byte[] datagram, DateTimeOffset at)
    {
        lock (_gate)
        {
            var c = _counters[site.Id];
            c.Datagrams++;
            c.Bytes += (ulong)datagram.Length;
            c.LastReceiveMs = at.ToUnixTimeMilliseconds();
            _progress++;
            var logLine = $"{Out.Utc(at)} {site.Id} {peerIp}:{peerPort} {Convert.ToHexString(datagram)}";
            _log!.WriteLine(logLine);
            _logRecords++;
            _logBytes += (ulong)Encoding.UTF8.GetByteCount(logLine) + 1;
            if (peerIp != site.Peer || peerPort != site.PeerPort)
            {
                c.ForeignPeer++;
                return;
            }
            c.AcceptedPeer++;
            if (datagram.Length > MaxDatagram)
            {
                c.Oversize++;
                return;
            }
            var ordinal = c.AcceptedPeer;
            var candidate = 0;
            var i = 0;
            while (i < datagram.Length)
            {
                if (datagram[i] is < 0xF1 or > 0xF3) { c.Noise++; i++; continue; }
                var end = Array.IndexOf(datagram, (byte)0xF6, i + 1);
                if (end < 0)
                {
                    // A frame cut off by the datagram's end.
                    c.Truncated++;
                    c.Noise += (ulong)(datagram.Length - i);
                    break;
                }
                var wire = datagram[i..(end + 1)];
                i = end + 1;
                if (Genisys.Problem(wire) is { } problem)
                {
                    c.Rejections[problem] = c.Rejections.GetValueOrDefault(problem) + 1;
                    continue;
                }
                if (candidate > 63)
                {
                    c.Rejections["candidates"] = c.Rejections.GetValueOrDefault("candidates") + 1;
                    continue;
                }
                var frame = Genisys.Unescape(wire)!;
                var kind = wire[0] switch { 0xF1 => "acknowledgement", 0xF2 => "indication", _ => "checkback" };
                if (wire[0] == 0xF1) c.Acks++; else if (wire[0] == 0xF2) c.Indications++; else c.Checkbacks++;
                c.LastMessageUtc = Out.Utc(at);
                Emit("genisys_frame", new JsonObject
                {
                    ["site_id"] = site.Id, ["relay_address"] = site.Relay, ["peer_ip"] = peerIp, ["peer_port"] = peerPort,
                    ["local_ip"] = site.LocalIp, ["local_port"] = site.LocalPort,
                    ["datagram_ordinal"] = ordinal.ToString(CultureInfo.InvariantCulture), ["candidate_index"] = candidate++,
                    ["station"] = frame[1], ["kind"] = kind, ["checksum"] = wire[0] == 0xF1 ? "not-present" : "valid",
                    ["wire_hex"] = Convert.ToHexString(wire), ["relay_hex"] = Convert.ToHexString(Relay(site.Relay, frame)),
                }, at);
            }
        }
    }

    /// <summary>'g', the nine-digit relay address, the count of bytes after it, then the unescaped frame with a checkback's F3 written FC.</summary>
    static byte[] Relay(string address, byte[] frame)
    {
        var relay = new List<byte> { (byte)'g' };
        relay.AddRange(Encoding.ASCII.GetBytes(address));
        relay.Add((byte)frame.Length);
        relay.Add(frame[0] == 0xF3 ? (byte)0xFC : frame[0]);
        relay.AddRange(frame[1..]);
        return [.. relay];
    }

    JsonObject CountersJson(bool drained)
    {
        var sites = new JsonObject();
        foreach (var site in _sites)
        {
            var c = _counters[site.Id];
            var rejections = new JsonObject();
            foreach (var (reason, count) in c.Rejections) rejections[reason] = count;
            sites[site.Id] = new JsonObject
            {
                ["datagrams"] = c.Datagrams, ["bytes"] = c.Bytes, ["accepted_peer"] = c.AcceptedPeer, ["foreign_peer"] = c.ForeignPeer,
                ["oversize"] = c.Oversize, ["truncated"] = c.Truncated, ["last_receive_ms"] = c.LastReceiveMs,
                ["acknowledgements"] = c.Acks, ["indications"] = c.Indications, ["checkbacks"] = c.Checkbacks,
                ["noise_bytes"] = c.Noise, ["rejections"] = rejections, ["last_message_utc"] = c.LastMessageUtc,
            };
        }
        return new JsonObject
        {
            ["progress"] = _progress, ["sites"] = sites, ["queued_output"] = 0, ["dropped_output"] = 0,
            ["input_log"] = new JsonObject
            {
                ["complete"] = true, ["bytes"] = _logBytes, ["records"] = _logRecords, ["dropped"] = 0,
                ["limit_reached"] = false, ["error"] = null, ["drained"] = drained,
            },
        };
    }

    /// <summary>One native record: the common envelope (type, v, protocol, run, sequence, utc) and the type's own keys.</summary>
    void Emit(string type, JsonObject body, DateTimeOffset? at = null)
    {
        lock (_gate)
        {
            var record = new JsonObject
            {
                ["type"] = type, ["v"] = 1, ["protocol"] = "genisys", ["run"] = _run,
                ["sequence"] = (++_sequence).ToString(CultureInfo.InvariantCulture), ["utc"] = Out.Utc(at ?? DateTimeOffset.UtcNow),
            };
            foreach (var (key, value) in body.ToList())
            {
                body.Remove(key);
                record[key] = value;
            }
            Out.Line(record);
        }
    }
}
