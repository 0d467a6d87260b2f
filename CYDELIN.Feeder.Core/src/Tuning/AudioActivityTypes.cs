namespace CYDELIN.Feeder.Core.Tuning;

/// Configuration for audio activity analysis.
public sealed record AudioActivityOptions(
    /// Analysis window over the source signal.
    int WindowMs = 10,
    /// Reference interval for relative (dB) thresholds.
    int ReferenceMs = 1_000,
    /// Minimum continuous duration for a transmission interval.
    int MinimumMs = 30,
    /// Release time for an interval.
    int ReleaseMs = 30,
    /// Upper bound on an interval's duration.
    int MaximumMs = 10_000,
    /// dB above the reference an interval must exceed to open.
    double StartDb = 6,
    /// dB above the reference a window must stay within to keep an interval open.
    double ReleaseDb = 3,
    /// Lower bound on the reference power.
    double ReferencePowerFloor = 1e-8,
    /// Limit for intervals found before stopping.
    int MaximumEvents = 1_024);

/// Source-sample interval over which transmission posture held above noise.
public sealed record AudioActivityInterval(long StartSample, long EndSample, string Direction, string EndReason);
