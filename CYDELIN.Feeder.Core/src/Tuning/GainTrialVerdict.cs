/*
 * Records describing a receiver gain trial: the acquisition settings it is bound to, its
 * concluding verdict and the trial state, including the base and arm gains in tenths of a dB.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed record GainTrialBinding(string Serial, string? Side, string? Channels, long? FrequencyHz, string? Decoder)
{
    /// <summary>Copies the exact acquisition controls. A pinned frequency takes the
    /// place of the decoder side and channels.</summary>
    public static GainTrialBinding Of(CydelinFeederConfig cfg) => cfg.SdrFrequencyHz is { } frequency
        ? new(cfg.SdrSerial.Trim(), null, null, frequency, null)
        : new(cfg.SdrSerial.Trim(),
            SdrSettings.DecoderSide(cfg.SdrSide),
            string.Join(",", (cfg.SdrChannels ?? []).Order().Select(c => c.ToString(System.Globalization.CultureInfo.InvariantCulture))), null, null);
}
public sealed record GainTrialVerdict(GainTrialOutcome Outcome, string? Reason = null,
    GainTrialDecision? Analysis = null, DateTimeOffset? At = null);
/// <summary>
/// A new trial starts Running with no decision and zero failure and exit counters.
/// </summary>
public sealed record GainTrial(Guid Id, DateTimeOffset Started, DateTimeOffset Ends,
    int BaseTenthDb, IReadOnlyList<int> ArmsTenthDb, string Direction, int Hours,
    GainTrialBinding Binding, IReadOnlyList<string> KnownAtStart,
    GainTrialPhase Phase = GainTrialPhase.Running, DateTimeOffset? TailEnds = null,
    GainTrialVerdict? Decision = null, int CaptureFailures = 0, int StartExits = 0);
