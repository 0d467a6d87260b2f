/*
 * Immutable records describing a gain-sweep trial: tag, status, setup and per-block results, with
 * the last deriving from DecoderMessage.
 */
namespace CYDELIN.Feeder.Core;

public sealed record GainTrialTag(long? Block, bool Score);

public sealed record GainTrialStatus(string State, string? Fault, long? Block);

public sealed record GainTrialInfo(int BaseTenthDb, IReadOnlyList<int> ArmsTenthDb, long BlockSeconds, long SettleSeconds, ulong Seed, long Seconds);

/// <summary>
/// Record equality compares Lanes, like ArmsTenthDb, by list reference rather than by element
/// contents.
/// </summary>
public sealed record GainBlockMessage(long Block, long Round, int GainTenthDb, long StartSample, long ScoredFrom, long EndSample, long ScoredSamples, long ClippedScored, long ClippedBlock, double WorstSecondPpm, bool CaptureLoss, bool Void, string? VoidReason, IReadOnlyList<GainBlockLane> Lanes) : DecoderMessage;
