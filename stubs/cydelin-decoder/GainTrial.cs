/*
 * Stand-in decoder: a gain trial (--gain-trial n1,n2… --gain-trial-seconds N with a manual --gain).
 * The schedule is blocks of 600 s, the first 65 s of each settling; block b plays arm
 * (b + seed) mod arms, round b / arms; the seed is CYDELIN_DECODER_SEED where set, else random. The
 * hello announces it, each frame is tagged with its block and whether it falls in the scored part,
 * and a gain_block line follows each block with counts taken from the heard transmissions in it
 * (those failing their checks are its FCS failures). Status lines say "running" with the current
 * block, then "ended" with the final block once its line is out.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace CydelinDecoderStandIn;

public sealed class GainTrial
{
    public const long BlockSeconds = 600;
    public const long SettleSeconds = 65;

    readonly int[] _arms;
    readonly ulong _seed;
    readonly long _seconds;
    readonly int[] _channels;
    long _reported;

    GainTrial(int[] arms, ulong seed, long seconds, int[] channels)
    {
        _arms = arms;
        _seed = seed;
        _seconds = seconds;
        _channels = channels;
    }

    public static GainTrial From(Args args, double? gainDb, int[] channels)
    {
        if (gainDb is not { } gain || gain <= 0)
            throw new UsageException("--gain-trial needs a manual --gain on an RTL-SDR");
        var seconds = args.Long("--gain-trial-seconds", 600, 604800) ?? throw new UsageException("--gain-trial needs --gain-trial-seconds");
        var text = args.Value("--gain-trial") ?? throw new UsageException("--gain-trial-seconds needs --gain-trial");
        var arms = new List<int> { (int)Math.Round(gain * 10) };
        foreach (var part in text.Split(','))
        {
            if (!decimal.TryParse(part, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var db) || db <= 0)
                throw new UsageException($"--gain-trial {text}: {part} is not a gain in dB");
            arms.Add((int)Math.Round(db * 10));
        }
        if (arms.Distinct().Count() != arms.Count) throw new UsageException($"--gain-trial {text} repeats a gain");
        return new GainTrial([.. arms], Program.Seed() ?? (ulong)Random.Shared.NextInt64(long.MaxValue), seconds, channels);
    }

    long Blocks => _seconds / BlockSeconds;

    public JsonObject Announce() => new()
    {
        ["base"] = _arms[0], ["arms"] = new JsonArray([.. _arms.Select(a => (JsonNode)a)]), ["block_seconds"] = BlockSeconds,
        ["settle_seconds"] = SettleSeconds, ["seed"] = _seed, ["seconds"] = _seconds,
    };

    int Arm(long block) => _arms[(int)((ulong)block % (ulong)_arms.Length + _seed % (ulong)_arms.Length) % _arms.Length];

    /// <summary>The tag of a frame starting at this sample: its block and whether it is scored; none after the schedule.</summary>
    public JsonObject Tag(long start, int rate)
    {
        var block = start / (BlockSeconds * rate);
        if (block >= Blocks) return new JsonObject { ["block"] = null, ["score"] = false };
        return new JsonObject { ["block"] = block, ["score"] = start - block * BlockSeconds * rate >= SettleSeconds * rate };
    }

    public JsonObject Status(long samples, int rate)
    {
        // Ended once the final block's line is out; the block named is then that final block.
        if (_reported >= Blocks) return new JsonObject { ["state"] = "ended", ["fault"] = null, ["block"] = Blocks - 1 };
        return new JsonObject { ["state"] = "running", ["fault"] = null, ["block"] = Math.Min(samples / (BlockSeconds * rate), Blocks - 1) };
    }

    /// <summary>Prints a gain_block line for each block whose end the clock has passed.</summary>
    public void Passed(long samples, IReadOnlyList<Heard> heard, int rate)
    {
        var perBlock = BlockSeconds * rate;
        for (; _reported < Blocks && (_reported + 1) * perBlock <= samples; _reported++)
        {
            var b = _reported;
            long start = b * perBlock, scoredFrom = start + SettleSeconds * rate, end = start + perBlock;
            Out.Line(new JsonObject
            {
                ["type"] = "gain_block", ["v"] = 1, ["block"] = b, ["round"] = b / _arms.Length, ["gain_tenth_db"] = Arm(b),
                ["start_sample"] = start, ["scored_from"] = scoredFrom, ["end_sample"] = end, ["scored_samples"] = end - scoredFrom,
                ["clipped_scored"] = 0, ["clipped_block"] = 0, ["worst_second_ppm"] = 0, ["capture_loss"] = false,
                ["void"] = false, ["void_reason"] = null,
                ["lanes"] = new JsonArray([.. _channels.Select(c => (JsonNode)new JsonObject
                {
                    ["channel"] = c, ["measured_samples"] = end - scoredFrom,
                    ["exposure"] = new JsonObject
                    {
                        ["cydelin"] = new JsonObject
                        {
                            ["fcs_failures"] = heard.Count(h => !h.Valid && (h.Channel ?? _channels[0]) == c
                                && h.Seconds * rate >= scoredFrom && h.Seconds * rate < end),
                        },
                    },
                    ["dropped_samples"] = 0, ["unmeasured_segments"] = 0, ["segment_errors"] = 0, ["gate_floor_db"] = null,
                })]),
            });
        }
    }
}
