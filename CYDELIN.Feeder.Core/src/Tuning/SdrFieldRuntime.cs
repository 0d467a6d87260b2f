/*
 * Loads and verifies a decoder folder for live gain tuning, then adapts a decoder launch to use
 * it. Load checks that runtime.json lists exactly the decoder and three support libraries and that
 * each file's SHA-256 matches the manifest. The libraries are then checked again against the
 * built-in Hashes. Configure rejects unsuitable receiver settings before sending the launch to
 * this folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CYDELIN.Feeder.Core;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>A hash-checked decoder runtime folder used for live SDR gain tuning.</summary>
public sealed record SdrFieldRuntime(string Folder, string DecoderSha256)
{
    /// <summary>These are the only supporting files; any missing or extra file, or hash change,
    /// rejects the runtime.</summary>
    public static IReadOnlyDictionary<string, string> Hashes { get; } = new[]
    {
        "rtlsdr.dll", "libusb-1.0.dll", "pthreadVC2.dll",
    }.ToDictionary(n => n, n => DecoderRuntime.ExpectedHashes[n]);

    public string DecoderPath => Path.Combine(Folder, "cydelin-decoder.exe");

    public static SdrFieldRuntime Load(string folder)
    {
        var manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(folder, "runtime.json"))) ?? throw new InvalidDataException("Missing field runtime manifest.");
        var names = new[] { "cydelin-decoder.exe" }.Concat(Hashes.Keys).ToArray();
        if (manifest.Count != names.Length || names.Any(n => !manifest.ContainsKey(n)))
            throw new InvalidDataException("Invalid field runtime manifest.");
        // Only the manifest supplies the decoder's expected hash; the comparison ignores hex case.
        foreach (var n in names)
            if (!string.Equals(GatedDecoder.FileSha256(Path.Combine(folder, n)), manifest[n],
                StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Field runtime hash mismatch: " + n);
        // The libraries are also passed to DecoderRuntime.Check with the fixed Hashes, not just
        // the manifest; any problems it reports are joined with semicolons into one error.
        var missing = DecoderRuntime.Check(folder, Hashes);
        if (missing.Count != 0) throw new InvalidDataException(string.Join("; ", missing));
        // Stores the absolute folder, so DecoderPath does not depend on the working directory
        // later.
        return new SdrFieldRuntime(Path.GetFullPath(folder), manifest["cydelin-decoder.exe"]);
    }

    /// <summary>Fails unless a live RTL-SDR receiver is selected by serial with a nonzero manual gain
    /// and no baseband recording; then points the launch at this runtime with live gain control.</summary>
    public DecoderLaunch Configure(CydelinFeederConfig cfg, DecoderLaunch launch)
    {
        // Gain parsing allows only digits and a decimal point, in invariant culture: "29.7"
        // passes, while "0", "-5", " 29" and "1e1" fail.
        if (cfg.Source != SourceKind.Sdr || cfg.SdrRadio != SdrRadio.RtlSdr
            || !string.IsNullOrWhiteSpace(cfg.SdrIqWavFile) || string.IsNullOrWhiteSpace(cfg.SdrSerial)
            || !double.TryParse(cfg.SdrGain, System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var gainDb) || gainDb <= 0)
            throw new InvalidOperationException(
                "SDR field tuning requires a live RTL-SDR receiver selected by serial and a nonzero manual RF gain.");
        if (cfg.RecordBaseband)
            throw new InvalidOperationException("SDR field tuning changes the gain live: turn Record Baseband off.");
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LIBRTLSDR_OPT")))
            throw new InvalidOperationException("Remove LIBRTLSDR_OPT before starting a controlled comparison.");
        return launch with
        {
            ExePath = DecoderPath,
            Arguments = launch.Arguments.Concat(new[] { "--gain-control-live" }).ToArray(),
            Environment = new Dictionary<string, string>
            {
                ["ITCM_RTLSDR_READ_SYNC"] = "0", ["ITCM_RTLSDR_OWN_ASYNC"] = "1",
            },
        };
    }
}
