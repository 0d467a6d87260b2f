/*
 * Positional records that carry a gain trial's inputs and results; they hold no logic.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>
/// ExposureLimit defaults to 2.0 when omitted; Rounds nests block counts per round.
/// </summary>
public sealed record GainTrialData(
    ImmutableArray<int> Arms,
    ImmutableArray<ImmutableArray<GainTrialBlockCounts>> Rounds,
    IReadOnlySet<string> KnownAtStart,
    ImmutableArray<GainTrialArmEvidence> Evidence,
    IReadOnlyDictionary<string, double> Multipliers,
    long Seed,
    double ExposureLimit = 2.0);

/// <summary>
/// Ratio and Passes are stored as given, not derived from the failure counts here.
/// </summary>
public sealed record GainTrialFamilyCheck(
    string Family,
    long BaseFailures,
    long CandidateFailures,
    double Ratio,
    bool Passes);

/// <summary>
/// Eligible is stored as given, not computed from the other fields.
/// </summary>
public sealed record GainTrialCandidate(
    int GainTenthDb,
    double Score,
    double Lower,
    double Upper,
    ImmutableArray<string> Vetoes,
    ImmutableArray<GainTrialFamilyCheck> Exposure,
    double ClippingPpm,
    bool ClippingPasses,
    bool ExposureMeasured,
    bool Eligible);

public sealed record GainTrialArmSenders(
    int GainTenthDb,
    int NewSenders,
    int ScarceSenders,
    ImmutableArray<string> NewOnlyHere);
