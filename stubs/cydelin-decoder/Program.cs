/*
 * Stand-in for the CYDELIN decoder child process, and for the radio, sound card or SD9 link behind
 * it, which cannot be had on this machine. It speaks the decoder's line protocol on stdout (one
 * JSON object per line, protocol version 1) exactly as the feeder's DecoderProtocol,
 * DecoderSupervisor, DecoderDevices and GenisysDecoderProtocol read it, and takes what the radio
 * "hears" from its own input instead of from a receiver.
 *
 * Input: the environment variable CYDELIN_DECODER_INPUT names a folder, inherited from the feeder:
 *   audio/<device name>.txt     what a sound-card input hears (--device <device name>)
 *   sdr/<serial>.txt            what an RTL-SDR with that serial hears (--sdr <serial>, --sdr-index n)
 *   sdr/<radio>/<serial>.txt    the same for --radio airspy, hydrasdr or sdrplay
 *   input/<file name>.txt       what a recording replayed with --input <path>/<file name> holds
 * An --iq-wav file is itself such a text file. Each line is one heard transmission:
 *   <seconds> <hex> [channel] [cydelin|ares|genisys]
 * seconds from the start of the run, the frame's bytes in hex, the SDR channel (default: the first
 * lane) and the protocol (default cydelin). Blank lines and lines starting with # are skipped.
 * A frame is delivered when the run's clock passes its time, and only if it passes the frame
 * checks (CydelinFrame's structure and CRCs; a Genisys wire frame's CRC); the others are dropped
 * and counted. CYDELIN_DECODER_SPEED (default 1) makes the run's clock go that many times faster
 * than the wall clock. CYDELIN_DECODER_SEED (default random) is a gain trial's seed.
 *
 * SD9 (--sd9-config FILE --data DIR [--sd9-replay FILE]): UDP datagrams from each site's peer on
 * loopback, or a replay file of lines "<ms> <peer ip:port> <hex>".
 *
 * Exit codes: 0 done, 1 listing failed, 2 bad arguments, 3 input device not there.
 */
using System.Globalization;

namespace CydelinDecoderStandIn;

public static class Program
{
    public const string InputVariable = "CYDELIN_DECODER_INPUT";
    public const string SpeedVariable = "CYDELIN_DECODER_SPEED";
    public const string SeedVariable = "CYDELIN_DECODER_SEED";

    public static int Main(string[] argv)
    {
        Console.Out.NewLine = "\n";
        Console.Error.NewLine = "\n";
        if (!Args.TryParse(argv, out var args, out var problem))
            return Fail(2, problem);
        try
        {
            if (args.Has("--list-devices")) return Listing.Run(args);
            if (args.Value("--sd9-config") is not null) return Sd9Run.Run(args);
            return FeedRun.Run(args);
        }
        catch (UsageException e)
        {
            return Fail(2, e.Message);
        }
        catch (InputAwayException e)
        {
            return Fail(3, e.Message);
        }
    }

    public static int Fail(int code, string why)
    {
        Console.Error.WriteLine(why);
        Console.Error.Flush();
        return code;
    }

    /// <summary>The input folder, or null where the variable is unset.</summary>
    public static string? InputFolder() =>
        Environment.GetEnvironmentVariable(InputVariable) is { Length: > 0 } folder ? folder : null;

    public static double Speed() =>
        double.TryParse(Environment.GetEnvironmentVariable(SpeedVariable), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0
            ? s : 1;

    /// <summary>The gain trial's seed from CYDELIN_DECODER_SEED, or null where it is unset or not a whole number from 0.</summary>
    public static ulong? Seed() =>
        ulong.TryParse(Environment.GetEnvironmentVariable(SeedVariable), NumberStyles.None, CultureInfo.InvariantCulture, out var s) ? s : null;
}

public sealed class UsageException(string message) : Exception(message);

public sealed class InputAwayException(string message) : Exception(message);

/// <summary>The command line: flags the feeder passes, each with or without a value.</summary>
public sealed class Args
{
    static readonly HashSet<string> Valued =
    [
        "--device", "--sdr", "--sdr-index", "--radio", "--frequency", "--side", "--channels", "--ppm", "--gain",
        "--lna-state", "--if-gain-reduction", "--iq-wav", "--center-frequency", "--input", "--sample-rate", "--data",
        "--archive", "--archive-hours", "--record-lanes", "--record-cap-gb", "--genisys-rfl", "--blank-impulses",
        "--fast-loop", "--fast-loop-lock", "--fast-loop-dev", "--fast-loop-dev2", "--payload-deviation",
        "--gain-trial", "--gain-trial-seconds", "--sd9-config", "--sd9-replay",
    ];

    static readonly HashSet<string> Flags =
    [
        "--list-devices", "--audio-two-pass", "--no-ares", "--ares-grammar", "--ares-hold", "--ares-keep", "--fast",
        "--iq-only", "--park-idle-lanes", "--collision", "--history", "--history-coherent", "--history-data-log",
        "--history-data-send", "--history-wide", "--history-second-look", "--history-keep", "--history-steps-any",
        "--wide-gate", "--channel-1-retry", "--history-deep", "--copy-combine", "--diag-log", "--s0-log", "--s0-send",
        "--gain-control-live",
    ];

    readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    readonly HashSet<string> _flags = new(StringComparer.Ordinal);

    public static bool TryParse(string[] argv, out Args args, out string problem)
    {
        args = new Args();
        problem = "";
        for (var i = 0; i < argv.Length; i++)
        {
            var a = argv[i];
            if (Flags.Contains(a))
            {
                if (!args._flags.Add(a)) { problem = a + " is given twice"; return false; }
            }
            else if (Valued.Contains(a))
            {
                if (i + 1 >= argv.Length) { problem = a + " needs a value"; return false; }
                if (!args._values.TryAdd(a, argv[++i])) { problem = a + " is given twice"; return false; }
            }
            else
            {
                problem = "unknown argument: " + a;
                return false;
            }
        }
        // Exactly one source per run; a listing takes none.
        var sources = new[] { "--device", "--sdr", "--sdr-index", "--iq-wav", "--input", "--sd9-config" }
            .Where(args._values.ContainsKey).ToList();
        if (args.Has("--list-devices"))
        {
            if (sources.Count > 0 || args._values.Keys.Any(k => k != "--radio") || args._flags.Count > 1)
            {
                problem = "--list-devices takes only --radio";
                return false;
            }
            return true;
        }
        if (sources.Count != 1)
        {
            problem = sources.Count == 0 ? "no input: give --device, --sdr, --sdr-index, --iq-wav, --input or --sd9-config"
                : "more than one input: " + string.Join(", ", sources);
            return false;
        }
        return true;
    }

    public bool Has(string flag) => _flags.Contains(flag);
    public string? Value(string name) => _values.GetValueOrDefault(name);

    public long? Long(string name, long min, long max)
    {
        if (Value(name) is not { } text) return null;
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= min && v <= max
            ? v : throw new UsageException($"{name} {text} is not a whole number from {min} to {max}");
    }

    public double? Double(string name)
    {
        if (Value(name) is not { } text) return null;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
            ? v : throw new UsageException($"{name} {text} is not a number");
    }
}
