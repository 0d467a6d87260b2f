/*
 * Immutable records describing an RTL radio's gain configuration, one step of a gain test with a
 * manual gain in tenths of a dB, and a plan outcome carrying its reasons.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed record RtlGainSnapshot(string RadioSerial, string Tuner,
    System.Collections.Immutable.ImmutableArray<int> SupportedGainsTenthDb, bool ManualGain, bool DigitalAgc,
    int? GainTenthDb);

public sealed record RtlGainStep(string RunId, string ArmId, int Block, bool IsReference, int GainTenthDb)
{
    /// <summary>
    /// A gain of 496 yields "rtl-manual-tenth-db=496;digital-agc=off"; the invariant culture keeps
    /// the digits the same whatever the machine's locale.
    /// </summary>
    public string GainKey => "rtl-manual-tenth-db=" +
                             GainTenthDb.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                             ";digital-agc=off";
}

public sealed record RtlGainPlanResult(bool Ready, RtlGainPlan Plan,
    System.Collections.Immutable.ImmutableArray<string> Reasons);
