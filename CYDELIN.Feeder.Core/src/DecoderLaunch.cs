/*
 * Holds everything needed to start one decoder child: executable path, argument list and optional
 * environment and profile settings. Launch properties such as I/Q-only mode, lane count and radio
 * start-up grace are read back by scanning the argument list for flags. The in-process gain-trial
 * descriptor is kept out of JSON.
 */
namespace CYDELIN.Feeder.Core;

using System.Text.Json.Serialization;

/// <summary>Everything needed to spawn one radio decoder child process.</summary>
public sealed record DecoderLaunch(
    string ExePath,
    IReadOnlyList<string> Arguments)
{
    public IReadOnlyDictionary<string, string>? Environment { get; init; }

    public GenisysLaunchProfile? Genisys { get; init; }

    // The gain-trial descriptor is valid only in this process and must never be
    // part of a child's cross-process launch record.
    [JsonIgnore]
    public GainTrialLaunch? GainTrial { get; init; }

    /// <summary>
    /// Matches only an exact "--iq-only" element. DecoderProcess.MemoryLimitFor uses it to pick the
    /// larger I/Q memory baseline.
    /// </summary>
    public bool IqOnly() => Arguments.Contains("--iq-only");

    /// <summary>True if this decoder captures and uploads baseband I/Q artifacts.</summary>
    public bool RecordsBaseband() => Arguments.Contains("--record-lanes");

    /// <summary>
    /// Channel-lane count the decoder was launched with. The decoder's memory budget
    /// scales with this.
    /// </summary>
    public int Lanes()
    {
        // The bound i + 1 < Count guarantees a value follows the flag, so a trailing "--channels"
        // is ignored and 1 is returned. Only the first occurrence counts. "--channels
        // 118.1,121.5,124.0" yields 3.
        for (var i = 0; i + 1 < Arguments.Count; i++)
            if (Arguments[i] == "--channels")
                return Math.Max(1, Arguments[i + 1].Split(',').Length);
        return 1;
    }

    /// <summary>
    /// Extra start-up grace allowed for the radio named by <c>--radio</c>, sized per
    /// radio; zero for radios that need none.
    /// </summary>
    public TimeSpan RadioStartBudget()
    {
        for (var i = 0; i + 1 < Arguments.Count; i++)
        {
            if (Arguments[i] != "--radio")
                continue;
            // Only the first "--radio" value is used; unrecognised radio names get no extra grace.
            return Arguments[i + 1] switch
            {
                "sdrplay" => TimeSpan.FromSeconds(45),
                "airspy" or "hydrasdr" => TimeSpan.FromSeconds(15),
                _ => TimeSpan.Zero,
            };
        }
        return TimeSpan.Zero;
    }
}
