using System.Collections.Generic;
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>A finished trial's decision and, on ratification, the lifted per-mode multipliers.</summary>
public sealed record GainTrialDecision(GainTrialOutcome Outcome,
                                       int? WinnerTenthDb,
                                       int CompleteRounds,
                                       ImmutableArray<string> Population,
                                       ImmutableArray<GainTrialCandidate> Candidates,
                                       ImmutableArray<GainTrialArmSenders> Arms,
                                       IReadOnlyDictionary<string, double> MultipliersAfter);
