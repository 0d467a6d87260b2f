/*
 * Judges whether three timed runs form a fair reference–candidate–reference comparison. Each run
 * is first checked by the run validator and input guard. Then the bracket's structure is checked:
 * shared experiment, distinct run ids, the same reference arm and gain on both sides, and windows
 * in order. Last comes the gap between midpoints. Any failing stage returns early with labelled
 * reason codes and no weights. Otherwise it derives interpolation weights from the midpoints and
 * sorts every signal group into usable or unavailable, using the per-protocol capabilities to
 * judge SNR quality.
 */
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning;

public static class ReceptionBracket
{
    public static ReceptionBracketResult Evaluate(
        ReceptionRun before,
        ReceptionRun candidate,
        ReceptionRun after,
        ReceptionProfile expectedProfile,
        IReadOnlyList<ReceptionCapability> capabilities,
        TimeSpan maxGap)
    {
        var reasons = new List<string>();
        Validate("before", before, expectedProfile, capabilities, reasons);
        Validate("candidate", candidate, expectedProfile, capabilities, reasons);
        Validate("after", after, expectedProfile, capabilities, reasons);
        // A zero or negative gap policy is reported together with the run errors rather than on
        // its own.
        if (maxGap <= TimeSpan.Zero) reasons.Add("bracket.gap_policy");
        // Stops here so the structural checks never read fields of runs that failed validation.
        if (reasons.Count > 0) return Fail(reasons);

        if (before.ExperimentId != candidate.ExperimentId || before.ExperimentId != after.ExperimentId)
            reasons.Add("bracket.experiment");
        // Ordinal comparison; any repeated id, such as before and after sharing one, leaves fewer
        // than three.
        if (new[] { before.RunId, candidate.RunId, after.RunId }.Distinct(StringComparer.Ordinal).Count() != 3)
            reasons.Add("bracket.run_ids");
        // Both references must share one arm, and the candidate must be on a different arm.
        if (before.ArmId != after.ArmId || candidate.ArmId == before.ArmId) reasons.Add("bracket.arms");
        if (before.IntendedGainKey != after.IntendedGainKey) reasons.Add("bracket.reference_gain");
        // Adjacent windows may touch, with End equal to the next Start, but must not overlap.
        if (before.Window.End > candidate.Window.Start || candidate.Window.End > after.Window.Start)
            reasons.Add("bracket.order");
        if (reasons.Count > 0) return Fail(reasons);

        var beforeMidpoint = Midpoint(before.Window);
        var candidateMidpoint = Midpoint(candidate.Window);
        // Measured in ticks between the two reference midpoints and compared against maxGap.Ticks.
        var totalGap = Midpoint(after.Window) - beforeMidpoint;
        if (totalGap > maxGap.Ticks) reasons.Add("bracket.gap");
        if (reasons.Count > 0) return Fail(reasons);

        // Fraction of the reference gap elapsed at the candidate midpoint: with midpoints 0, 30
        // and 100 it is 0.3, and the result carries 0.7 then 0.3.
        var candidateWeight = (double)(candidateMidpoint - beforeMidpoint) / totalGap;
        var usable = ImmutableArray.CreateBuilder<ReceptionGroup>();
        var unavailable = ImmutableArray.CreateBuilder<ReceptionUnavailableGroup>();
        // Groups are keyed by record value, so a run listing the same group twice makes
        // ToDictionary throw.
        var beforeGroups = before.Groups.Value.ToDictionary(g => g.Group);
        var candidateGroups = candidate.Groups.Value.ToDictionary(g => g.Group);
        var afterGroups = after.Groups.Value.ToDictionary(g => g.Group);

        // Union over all three runs, so a group absent from any one run still appears, as
        // missing_run.
        foreach (var group in beforeGroups.Keys.Concat(candidateGroups.Keys).Concat(afterGroups.Keys).Distinct())
        {
            var groupReasons = new List<string>();
            beforeGroups.TryGetValue(group, out var left);
            candidateGroups.TryGetValue(group, out var center);
            afterGroups.TryGetValue(group, out var right);
            // Evidence is taken only from the two reference runs.
            var hasEvidence = HasEvidence(left) || HasEvidence(right);
            if (string.IsNullOrWhiteSpace(group.TransmitterId)) groupReasons.Add("group.transmitter_unknown");
            if (left is null || center is null || right is null)
                groupReasons.Add("group.missing_run");
            else
            {
                if (left.IndependentBursts == 0 || center.IndependentBursts == 0 || right.IndependentBursts == 0)
                    groupReasons.Add("group.no_independent_bursts");
                // Single throws if the capability list has no entry for the protocol, or more than
                // one.
                var capability = capabilities.Single(cap => cap.Protocol == group.Protocol);
                if (!capability.Allows(left.BurstSnr) || !capability.Allows(center.BurstSnr) ||
                    !capability.Allows(right.BurstSnr)) groupReasons.Add("group.quality_unqualified");
            }

            if (groupReasons.Count == 0) usable.Add(group);
            else unavailable.Add(new ReceptionUnavailableGroup(group, hasEvidence, groupReasons.ToImmutableArray()));
        }

        if (usable.Count == 0) reasons.Add("bracket.no_usable_groups");
        // A group the references saw but that cannot be compared fails the whole bracket, though
        // both group lists are still returned.
        if (unavailable.Any(g => g.HasBaselineEvidence))
            reasons.Add("bracket.baseline_group_unavailable");

        return new ReceptionBracketResult(
            reasons.Count == 0,
            reasons.ToImmutableArray(),
            1 - candidateWeight,
            candidateWeight,
            usable.ToImmutable(),
            unavailable.ToImmutable());
    }

    private static long Midpoint(ReceptionWindow window)
    {
        // Integer division truncates, so an odd-length window's midpoint falls half a tick early.
        return window.Start.Ticks + ((window.End.Ticks - window.Start.Ticks) / 2);
    }

    private static bool HasEvidence(ReceptionGroupEvidence? evidence)
    {
        return evidence is not null && (evidence.IndependentBursts > 0 || evidence.ValidFrames > 0);
    }

    private static void Validate(
        string label,
        ReceptionRun run,
        ReceptionProfile expectedProfile,
        IReadOnlyList<ReceptionCapability> capabilities,
        List<string> reasons)
    {
        var validation = ReceptionRunValidator.Validate(run, expectedProfile, capabilities);
        reasons.AddRange(validation.Reasons.Select(reason => label + "." + reason));
        // The input guard is consulted only for runs the validator accepted, and a null guard
        // result counts as passing.
        if (!validation.Valid) return;
        var guard = ReceptionInputGuard.Evaluate(run.Health);
        if (guard is not null && !guard.Passed) reasons.Add(label + "." + guard.Code);
    }

    /// <summary>
    /// Failure carries no weights and empty group lists, so callers must check the reasons before
    /// using them.
    /// </summary>
    private static ReceptionBracketResult Fail(List<string> reasons)
    {
        return new ReceptionBracketResult(
            false,
            reasons.ToImmutableArray(),
            null,
            null,
            ImmutableArray<ReceptionGroup>.Empty,
            ImmutableArray<ReceptionUnavailableGroup>.Empty);
    }
}

public sealed record ReceptionCapability(
    ReceptionProtocol Protocol,
    bool RadioPathQualified,
    string? QualifiedBurstSnrEstimator)
{
    /// <summary>
    /// Requires a qualified radio path, a named estimator, and a Qualified metric with a finite
    /// value within ±300 dB whose estimator matches the name ordinally.
    /// </summary>
    public bool Allows(ReceptionMetric metric)
    {
        return RadioPathQualified &&
               !string.IsNullOrWhiteSpace(QualifiedBurstSnrEstimator) &&
               metric is
               {
                   Qualification: ReceptionMetricQualification.Qualified,
                   ValueDb: { } value
               } &&
               double.IsFinite(value) &&
               Math.Abs(value) <= 300 &&
               string.Equals(
                   metric.Estimator,
                   QualifiedBurstSnrEstimator,
                   StringComparison.Ordinal);
    }
}

public static class ReceptionCapabilities
{
    /// <summary>
    /// Capability table for Evaluate; with RadioPathQualified false, Genisys groups are always
    /// marked quality_unqualified.
    /// </summary>
    public static ImmutableArray<ReceptionCapability> Current { get; } =
        [
            new(ReceptionProtocol.Cydelin,
                RadioPathQualified: true,
                QualifiedBurstSnrEstimator: null),
            new(ReceptionProtocol.Ares,
                RadioPathQualified: true,
                QualifiedBurstSnrEstimator: null),
            new(ReceptionProtocol.Genisys,
                RadioPathQualified: false,
                QualifiedBurstSnrEstimator: null)
        ];
}

public sealed record ReceptionTarget(
    ReceptionProtocol Protocol,
    long FrequencyHz);

public sealed record ReceptionGroup(
    ReceptionProtocol Protocol,
    long FrequencyHz,
    string TransmitterId,
    string TransmissionClass);

/// <summary>
/// IndependentSamples and Aggregation are optional and default to null.
/// </summary>
public sealed record ReceptionMetric(
    double? ValueDb,
    string? Estimator,
    ReceptionMetricQualification Qualification,
    long? IndependentSamples = null,
    ReceptionMetricAggregation? Aggregation = null);
