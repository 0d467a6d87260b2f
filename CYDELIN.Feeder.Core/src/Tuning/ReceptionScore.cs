/*
 * Records for scoring thresholds and for a prepared score's readiness, JSON and reasons.
 */
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning;

public sealed record ReceptionScorePolicy(int MinimumIndependentMeasurements,int MinimumFrames,double MarginalSnrDb);
public sealed record ReceptionScorePreparation(bool Ready,string Json,ImmutableArray<string> Reasons);
