/*
 * Stand-in decoder: an ordinary receive run. A sound card (--device), a live SDR (--sdr or
 * --sdr-index with --side/--channels or --frequency), an IQ replay (--iq-wav) or a recording
 * replay (--input with --sample-rate). It prints a hello, then a frame line for each valid heard
 * transmission as its clock passes it, status lines every five seconds with its real counters,
 * gain_block lines when a gain trial is asked for, and a bye on stdin EOF or at the end of a
 * replay's input.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;

namespace CydelinDecoderStandIn;

public sealed class FeedRun
{
    const int AudioRate = 44100;
    const double SdrRate = 2_400_000;
    static readonly TimeSpan StatusEvery = TimeSpan.FromSeconds(5);

    enum Kind { Audio, Sdr, IqWav, Input }

    Kind _kind;
    int _rate = AudioRate;
    IReadOnlyList<Heard> _heard = [];
    readonly List<(int Channel, long Hz)> _lanes = [];
    string _side = "";
    bool _iqOnly;
    GainTrial? _trial;
    double? _gainDb;
    int _ppm;
    long? _finalSample;
    readonly string _run = Guid.NewGuid().ToString();
    readonly DateTimeOffset _startUtc = DateTimeOffset.UtcNow;

    // Counters.
    long _frames, _dropped;
    readonly Dictionary<int, long> _laneFrames = [];

    public static int Run(Args args) => new FeedRun().Go(args);

    int Go(Args args)
    {
        var hello = Setup(args);
        if (args.Value("--data") is { } data) Directory.CreateDirectory(data);
        var stdin = new StdinWatch();
        Out.Line(hello);
        var replay = _kind is Kind.IqWav or Kind.Input;
        var fast = args.Has("--fast") || _kind == Kind.Input;
        var speed = Program.Speed();
        var clock = Stopwatch.StartNew();
        var lastStatus = TimeSpan.Zero;
        var next = 0;
        var reason = "stdin closed";
        while (true)
        {
            var seconds = fast ? double.PositiveInfinity : clock.Elapsed.TotalSeconds * speed;
            for (; next < _heard.Count && _heard[next].Seconds <= seconds; next++)
                Deliver(_heard[next]);
            var samples = Samples(seconds, replay && next >= _heard.Count);
            _trial?.Passed(samples, _heard, _rate);
            if (replay && next >= _heard.Count)
            {
                reason = "end of input";
                break;
            }
            if (stdin.Closed.IsCompleted) break;
            // Every 5 s of the run's clock, which CYDELIN_DECODER_SPEED speeds up.
            if (clock.Elapsed - lastStatus >= StatusEvery / speed)
            {
                lastStatus = clock.Elapsed;
                Out.Line(Status("status", samples, null));
            }
            stdin.Closed.Wait(TimeSpan.FromMilliseconds(50));
        }
        var final = Samples(fast ? double.PositiveInfinity : clock.Elapsed.TotalSeconds * speed, replay);
        Out.Line(Status("bye", final, reason));
        if (_dropped > 0) Console.Error.WriteLine($"stand-in: {_dropped} heard frame(s) failed their checks and were dropped");
        return 0;
    }

    /// <summary>The sample clock: elapsed seconds at the rate; a replay that ended stops at its input's end.</summary>
    long Samples(double seconds, bool ended)
    {
        if (_finalSample is { } final) return final;
        if (ended || double.IsInfinity(seconds))
            return _heard.Count == 0 ? 0 : _heard.Max(h => End(h));
        return (long)(seconds * _rate);
    }

    long Start(Heard h) => (long)Math.Round(h.Seconds * _rate);
    long End(Heard h) => Start(h) + Math.Max(1, (long)h.Bytes.Length * 8 * _rate / Heard.BitsPerSecond);

    void Deliver(Heard h)
    {
        var channel = h.Channel ?? (_lanes.Count > 0 ? _lanes[0].Channel : (int?)null);
        // A transmission on a channel the run is not tuned to is not heard at all.
        if (_lanes.Count > 0 && !_lanes.Any(l => l.Channel == channel)) return;
        if (_finalSample is { } final && End(h) > final) return;
        if (!h.Valid)
        {
            _dropped++;
            Console.Error.WriteLine(FormattableString.Invariant($"stand-in: frame at {h.Seconds} s fails its checks; dropped"));
            return;
        }
        _frames++;
        if (channel is { } c) _laneFrames[c] = _laneFrames.GetValueOrDefault(c) + 1;
        var frame = new JsonObject
        {
            ["type"] = "frame", ["v"] = 1, ["hex"] = h.Hex, ["source"] = "raw",
            ["start_sample"] = Start(h), ["end_sample"] = End(h), ["epoch"] = Start(h) / ((long)_rate * 60),
            ["utc"] = Out.Utc(_startUtc.AddSeconds(h.Seconds)), ["corrected_symbols"] = null, ["protocol"] = h.Protocol,
        };
        if (_lanes.Count > 0) frame["channel"] = channel;
        // Decoded from IQ on the coherent path, which a gain trial scores.
        if (_iqOnly) frame["receiver_path"] = "coherent_iq";
        if (_trial is not null) frame["gain_trial"] = _trial.Tag(Start(h), _rate);
        Out.Line(frame);
    }

    JsonObject Setup(Args args)
    {
        _iqOnly = args.Has("--iq-only");
        var input = Program.InputFolder();
        var hello = new JsonObject
        {
            ["type"] = "hello", ["v"] = 1, ["version"] = "stand-in 1", ["exe_sha256"] = Out.OwnSha256(), ["run"] = _run,
        };
        if (args.Value("--device") is { } device)
        {
            _kind = Kind.Audio;
            var file = input is null ? null : Path.Combine(input, "audio", device + ".txt");
            if (file is null || !File.Exists(file)) throw new InputAwayException($"input device {device} not found");
            _heard = Heard.Read(file);
            hello["input"] = new JsonObject { ["device"] = device };
        }
        else if (args.Value("--input") is { } raw)
        {
            _kind = Kind.Input;
            _rate = (int)(args.Long("--sample-rate", 8000, 192000) ?? throw new UsageException("--input needs --sample-rate"));
            if (!File.Exists(raw)) throw new InputAwayException($"input file {raw} not found");
            _finalSample = new FileInfo(raw).Length;
            var file = input is null ? null : Path.Combine(input, "input", Path.GetFileName(raw) + ".txt");
            _heard = file is not null && File.Exists(file) ? Heard.Read(file) : [];
            hello["input"] = new JsonObject { ["file"] = raw };
        }
        else if (args.Value("--iq-wav") is { } iq)
        {
            _kind = Kind.IqWav;
            var center = args.Long("--center-frequency", 1, 6_000_000_000) ?? throw new UsageException("--iq-wav needs --center-frequency");
            var hz = args.Long("--frequency", 1, 6_000_000_000) ?? throw new UsageException("--iq-wav needs --frequency");
            if (!File.Exists(iq)) throw new InputAwayException($"IQ file {iq} not found");
            _heard = Heard.Read(iq);
            var (side, channel) = Bands.Find(hz);
            _side = side;
            _lanes.Add((channel, hz));
            hello["input"] = new JsonObject
            {
                ["iq"] = new JsonObject { ["file"] = iq, ["fast"] = args.Has("--fast"), ["side"] = side, ["center_hz"] = center, ["rate"] = SdrRate },
            };
        }
        else
        {
            _kind = Kind.Sdr;
            hello["input"] = new JsonObject { ["sdr"] = SdrInput(args, input) };
        }
        hello["sample_rate"] = _rate;
        hello["epoch_seconds"] = 60;
        if (_lanes.Count > 0)
        {
            hello["state"] = null;
            hello["lanes"] = new JsonArray([.. _lanes.Select(l => (JsonNode)new JsonObject
            {
                ["channel"] = l.Channel, ["frequency_hz"] = l.Hz,
                ["state"] = new JsonObject { ["loaded"] = "cold", ["checkpoint"] = null, ["files"] = new JsonObject(), ["skipped"] = new JsonArray() },
                ["archive"] = null,
            })]);
        }
        else
            hello["state"] = new JsonObject { ["loaded"] = "cold", ["checkpoint"] = null, ["skipped"] = new JsonArray() };
        hello["archive"] = args.Value("--archive");
        hello["utc"] = Out.Utc(_startUtc);
        if (_iqOnly) hello["iq_only"] = IqOnly(0);
        return hello;
    }

    JsonObject SdrInput(Args args, string? input)
    {
        var radio = args.Value("--radio") ?? "rtlsdr";
        if (!Listing.Radios.Contains(radio)) throw new UsageException("unknown radio " + radio);
        var ppm = _ppm = (int)(args.Long("--ppm", -1000, 1000) ?? 0);
        if (args.Value("--frequency") is not null == (args.Value("--side") is not null || args.Value("--channels") is not null))
            throw new UsageException("give either --frequency or --side with --channels");
        if (args.Long("--frequency", 1, 6_000_000_000) is { } hz)
        {
            var (side, channel) = Bands.Find(hz);
            _side = side;
            _lanes.Add((channel, hz));
        }
        else
        {
            _side = args.Value("--side") ?? "";
            var count = Bands.ChannelCount(_side) ?? throw new UsageException("unknown side " + _side);
            var text = args.Value("--channels") ?? throw new UsageException("--side needs --channels");
            foreach (var part in text.Split(','))
            {
                if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var c) || c < 1 || c > count || _lanes.Any(l => l.Channel == c))
                    throw new UsageException($"--channels {text}: channel {part} is not one of 1..{count} once");
                _lanes.Add((c, Bands.FrequencyHz(_side, c)));
            }
        }
        double? gainDb = null;
        if (radio == "rtlsdr" && args.Value("--gain") is { } gain && gain != "auto")
            gainDb = _gainDb = args.Double("--gain");
        var serials = input is null ? [] : Listing.Serials(input, radio);
        string serial;
        int index;
        if (args.Value("--sdr") is { } wanted)
        {
            index = serials.IndexOf(wanted);
            if (index < 0) throw new InputAwayException($"no {Listing.RadioName(radio)} has serial {wanted}");
            serial = wanted;
        }
        else
        {
            index = (int)args.Long("--sdr-index", 0, 255)!.Value;
            if (index >= serials.Count) throw new InputAwayException($"no {Listing.RadioName(radio)} has index {index}");
            serial = serials[index];
        }
        _heard = Heard.Read(Path.Combine(Listing.SdrFolder(input!, radio), serial + ".txt"));
        var sdr = new JsonObject
        {
            ["index"] = index, ["serial"] = serial, ["name"] = $"Stand-in {Listing.RadioName(radio)} {serial}", ["tuner"] = "stand-in",
            ["side"] = _side, ["center_hz"] = (long)_lanes.Average(l => l.Hz), ["rate"] = SdrRate, ["ppm"] = ppm,
            ["gain_db"] = gainDb, ["radio"] = radio,
        };
        if (args.Value("--gain-trial") is not null || args.Value("--gain-trial-seconds") is not null)
        {
            _trial = GainTrial.From(args, gainDb, [.. _lanes.Select(l => l.Channel)]);
            sdr["gain_trial"] = _trial.Announce();
        }
        return sdr;
    }

    JsonObject IqOnly(long samples) => new()
    {
        ["lanes"] = new JsonArray([.. _lanes.Select(l => (JsonNode)new JsonObject
        {
            ["channel"] = l.Channel, ["state"] = "active", ["reason"] = "", ["frames"] = _laneFrames.GetValueOrDefault(l.Channel),
            ["idles"] = 0, ["lag_seconds"] = 0, ["segments_run"] = samples / _rate, ["segments_skipped"] = 0, ["segment_errors"] = 0,
            ["input_drops"] = 0, ["protocol"] = "cydelin", ["fcs_failed"] = 0, ["input_samples"] = samples, ["processed_samples"] = samples,
        })]),
    };

    static JsonObject Stages() => new() { ["equalizer"] = "off", ["union"] = "off", ["ldx"] = "off" };
    static JsonObject Failures() => new() { ["equalizer"] = 0, ["union"] = 0, ["ldx"] = 0 };
    static JsonObject Frames(long raw) => new() { ["raw"] = raw, ["equalized"] = 0, ["ldx"] = 0 };

    /// <summary>A status or bye line with the run's counters; a bye has a reason and no epoch or stages.</summary>
    JsonObject Status(string type, long samples, string? reason)
    {
        var bye = type == "bye";
        var record = new JsonObject { ["type"] = type, ["v"] = 1, ["utc"] = Out.Utc(DateTimeOffset.UtcNow), ["samples"] = samples };
        if (bye) record["reason"] = reason;
        else record["epoch"] = samples / ((long)_rate * 60);
        record["capture"] = new JsonObject
        {
            ["blocks"] = samples / 1024, ["gaps"] = 0, ["lost_samples"] = 0, ["starved"] = 0, ["queue_drops"] = 0,
            ["queue_peak"] = 0, ["clipped"] = 0, ["max_return_gap_ms"] = 0,
        };
        if (!bye) record["stages"] = Stages();
        record["frames"] = Frames(_frames);
        record["duplicates"] = 0;
        record["idles"] = 0;
        record["stage_failures"] = Failures();
        record["last_save"] = null;
        record["save_error"] = null;
        record["archive_error"] = null;
        record["output_dropped"] = 0;
        record["log_dropped"] = 0;
        if (_lanes.Count > 0)
            record["lanes"] = new JsonArray([.. _lanes.Select(l =>
            {
                var lane = new JsonObject { ["channel"] = l.Channel };
                if (!bye) lane["stages"] = Stages();
                lane["frames"] = Frames(_laneFrames.GetValueOrDefault(l.Channel));
                lane["duplicates"] = 0;
                lane["idles"] = 0;
                lane["stage_failures"] = Failures();
                lane["last_save"] = null;
                lane["save_error"] = null;
                lane["archive_error"] = null;
                lane["offset_hz"] = null;
                lane["snr_db"] = null;
                return (JsonNode)lane;
            })]);
        if (_kind == Kind.Sdr) record["sdr"] = new JsonObject { ["ppm"] = _ppm, ["gain_db"] = _gainDb, ["behind_ms"] = 0, ["dropped"] = 0 };
        if (_iqOnly) record["iq_only"] = IqOnly(samples);
        if (_trial is not null) record["gain_trial"] = _trial.Status(samples, _rate);
        return record;
    }
}

/// <summary>The side/channel frequency table the feeder's SdrSettings.FrequencyHz uses.</summary>
public static class Bands
{
    public static readonly string[] Sides = ["bcp", "mcp", "a-block-bcp", "a-block-mcp"];

    public static int? ChannelCount(string side) => side switch
    {
        "bcp" or "mcp" => 6,
        "a-block-bcp" or "a-block-mcp" => 10,
        _ => null,
    };

    public static long FrequencyHz(string side, int channel)
    {
        long hz = side.StartsWith("a-block", StringComparison.Ordinal)
            ? 935_012_500L + ((long)channel - 1) * 12_500
            : 935_887_500L + ((long)(channel - 1) % 3) * 50_000 + (channel <= 3 ? 0 : 1_000_000L);
        return side is "bcp" or "a-block-bcp" ? hz : hz - 39_000_000L;
    }

    /// <summary>The side and channel a frequency belongs to; a frequency off the table is channel 1 of no side.</summary>
    public static (string Side, int Channel) Find(long hz)
    {
        foreach (var side in Sides)
            for (var c = 1; c <= ChannelCount(side); c++)
                if (FrequencyHz(side, c) == hz) return (side, c);
        return ("none", 1);
    }
}
