/*
 * Builds a scoring request for a gain plan in three gated stages, and refuses with a sorted reason
 * list if any stage records a problem. Each run is first checked on its own: validity, freshness,
 * identity, window, ordering and count ranges. Next, every baseline group must have enough
 * evidence in every run, and each block of runs must pass the bracketing check. Only then are
 * channels numbered and the indented JSON request built and size-checked.
 */
using System.Text;
using System.Text.Json;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>Produces the exact versioned request frozen by upstream revision e55f57.</summary>
public static class ReceptionScoreBridge
{
    /// <summary>
    /// Written verbatim into the request as upstream_revision.
    /// </summary>
    public const string UpstreamRevision = "e55f57201d2eefaf585fa973a616f23441cb88a4";
    public const string Format = "pitch-reception-score/1";
    /// <summary>
    /// Limit on the UTF-8 byte count of the indented JSON, which is 4 MiB.
    /// </summary>
    public const int MaximumBytes = 4 * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static ReceptionScorePreparation Prepare(RtlGainPlan plan, IReadOnlyList<ReceptionRun> runs,
        IReadOnlyList<ReceptionCapability> capabilities, ReceptionScorePolicy policy)
    {
        if (plan == null) return Fail("score.plan_missing");
        // The policy's counts must be 1..1,000,000, and the SNR margin must be finite with
        // magnitude at most 300 dB.
        if (policy is null || policy.MinimumIndependentMeasurements <= 0 || policy.MinimumIndependentMeasurements > 1_000_000
            || policy.MinimumFrames <= 0 || policy.MinimumFrames > 1_000_000 || !double.IsFinite(policy.MarginalSnrDb)
            || Math.Abs(policy.MarginalSnrDb) > 300d) return Fail("score.policy_invalid");
        // Ordinal sorting keeps the refusal order deterministic, and the set drops duplicate
        // reasons.
        var reasons = new SortedSet<string>(StringComparer.Ordinal);
        // Runs are matched to plan steps by position, so there must be exactly one non-null run
        // per step.
        if (runs is null || runs.Count != plan.Steps.Length || runs.Any(r => r is null)) return Fail("score.planned_runs_missing");
        for (var index = 0; index < runs.Count; index++)
        {
            var run = runs[index]; var expected = plan.Steps[index];
            var validation = ReceptionRunValidator.Validate(run, plan.Profile, capabilities);
            // Reasons carry the planned run id rather than the run's own, so they stay
            // attributable even when the run's identity is wrong.
            foreach (var reason in validation.Reasons) reasons.Add(expected.RunId + ":" + reason);
            if (!validation.Valid) continue;
            var freshness = ReceptionInputGuard.Evaluate(run.Health);
            if (freshness is not null && !freshness.Passed) { reasons.Add(expected.RunId + ":" + freshness.Code); continue; }
            if (run.ExperimentId != plan.ExperimentId || run.RunId != expected.RunId || run.ArmId != expected.ArmId || run.IntendedGainKey != expected.GainKey)
                reasons.Add(expected.RunId + ":score.planned_identity");
            // The window must last exactly plan.Scored and must end within one day.
            if (run.Window.End - run.Window.Start != plan.Scored || run.Window.End > TimeSpan.FromDays(1))
                reasons.Add(expected.RunId + ":score.planned_window");
            // Decimal holds the long.MaxValue sentinel for a missing previous window, which forces
            // a negative gap and hence a reason.
            var previous = index == 0 ? 0L : (runs[index - 1].Window == null ? (decimal)long.MaxValue : runs[index - 1].Window.End.Ticks);
            // Example: the previous run ends at 10 s, this one starts at 11 s and settling is 2 s;
            // the 1 s gap is under 2 s, so a reason is added.
            if ((decimal)run.Window.Start.Ticks - previous < plan.Settling.Ticks)
                reasons.Add(expected.RunId + ":score.settling_or_order");
            // Counts must fit in uint because the request later casts them.
            if (run.Groups.Value.Any(g => g.ValidFrames > uint.MaxValue || g.BurstSnr?.IndependentSamples > uint.MaxValue))
                reasons.Add(expected.RunId + ":score.count_range");
            foreach (var group in run.Groups.Value.Where(g => (g.ValidFrames > 0 || g.IndependentBursts > 0) && string.IsNullOrWhiteSpace(g.Group.TransmitterId)))
                reasons.Add(expected.RunId + ":score.unidentified_group_not_comparable:" + JsonSerializer.Serialize(group.Group));
        }
        // Stopping here means the baseline and bracket stages only see runs that passed every
        // per-run check.
        if (reasons.Count != 0) return RefuseAll();

        // The baseline is every group with any frames or bursts in a reference step.
        var baseline = runs.Where((_, i) => plan.Steps[i].IsReference).SelectMany(r => r.Groups.Value)
            .Where(g => g.ValidFrames > 0 || g.IndependentBursts > 0).Select(g => g.Group).ToHashSet();
        if (baseline.Count == 0) reasons.Add("score.no_baseline_evidence");
        foreach (var run in runs)
        {
            // ToDictionary throws if a run lists the same group twice.
            var groups = run.Groups.Value.ToDictionary(g => g.Group);
            foreach (var group in baseline)
                if (!groups.TryGetValue(group, out var evidence) || string.IsNullOrWhiteSpace(group.TransmitterId)
                    || evidence.ValidFrames < policy.MinimumFrames
                    || !QualityReady(evidence, capabilities, policy.MinimumIndependentMeasurements))
                    reasons.Add(run.RunId + ":score.baseline_group_insufficient:" + JsonSerializer.Serialize(group));
        }
        // A block is one opening run, one run per candidate, and one closing run. With 3
        // candidates, runs 0 and 4 bracket runs 1 to 3.
        var blockSize = plan.CandidatesTenthDb.Length + 2;
        for (var start = 0; start < runs.Count; start += blockSize)
        {
            var begin = runs[start]; var end = runs[start + blockSize - 1];
            for (var middle = 1; middle < blockSize - 1; middle++)
                foreach (var reason in ReceptionBracket.Evaluate(begin, runs[start + middle], end, plan.Profile, capabilities, plan.MaxReferenceGap).Reasons)
                    reasons.Add(runs[start + middle].RunId + ":" + reason);
        }
        if (reasons.Count != 0) return RefuseAll();

        var targets = plan.Profile.Targets.Value.OrderBy(t => t.Protocol).ThenBy(t => t.FrequencyHz).ToArray();
        var channels = targets.Select((t, i) => (Target: t, Channel: i + 1)).ToDictionary(t => t.Target, t => t.Channel);
        // Local functions may be called before this point. RefuseAll reads the shared reasons set
        // when it is called.
        ReceptionScorePreparation Refuse(string reason) => new(false, null, [reason]);
        ReceptionScorePreparation RefuseAll() => new(false, null, [.. reasons]);
        var request = new {
            format = Format, upstream_revision = UpstreamRevision, experiment_id = plan.ExperimentId,
            config = new { reference_arm = "reference", estimator = new { kind = "interpolated", max_gap_ns = checked(plan.MaxReferenceGap.Ticks * 100L) },
                min_packets = policy.MinimumFrames, marginal_snr_db = policy.MarginalSnrDb },
            minimum_independent_measurements = policy.MinimumIndependentMeasurements,
            channels = targets.Select(t => new { ch = channels[t], protocol = t.Protocol.ToString(), frequency_hz = t.FrequencyHz }),
            runs = runs.Select((run, i) => new { name = run.RunId, arm = run.ArmId, cycle = plan.Steps[i].Block,
                t0_ns = checked(run.Window.Start.Ticks * 100L), t1_ns = checked(run.Window.End.Ticks * 100L),
                stations = run.Groups.Value.Where(g => !string.IsNullOrWhiteSpace(g.Group.TransmitterId)).Select(g => new { ch = channels[new(g.Group.Protocol, g.Group.FrequencyHz)],
                    k = JsonSerializer.Serialize(g.Group.TransmissionClass), s = g.Group.TransmitterId, n = (uint)g.ValidFrames, sn = QualityReady(g, capabilities, policy.MinimumIndependentMeasurements) ? (uint)g.BurstSnr!.IndependentSamples!.Value : 0u, snr = QualityReady(g, capabilities, policy.MinimumIndependentMeasurements) ? g.BurstSnr!.ValueDb : (double?)null, rssi = (double?)null, nf = (double?)null })
                    .OrderBy(g => g.ch).ThenBy(g => g.k, StringComparer.Ordinal).ThenBy(g => g.s, StringComparer.Ordinal) }) };
        var json = JsonSerializer.Serialize(request, JsonOptions);
        // The size is measured in UTF-8 bytes rather than in characters.
        return Encoding.UTF8.GetByteCount(json) <= MaximumBytes ? new(true, json, []) : Refuse("score.request_size");
    }
    /// <summary>
    /// Single throws unless exactly one capability matches the protocol. Otherwise the result is
    /// true only for mean-aggregated SNR whose independent sample count meets the minimum.
    /// </summary>
    private static bool QualityReady(ReceptionGroupEvidence evidence, IReadOnlyList<ReceptionCapability> capabilities, int minimum)
        => capabilities.Single(c => c.Protocol == evidence.Group.Protocol).Allows(evidence.BurstSnr)
            && evidence.BurstSnr is { Aggregation: ReceptionMetricAggregation.Mean, IndependentSamples: { } independent }
            && independent >= minimum;
    internal static ReceptionScorePreparation Fail(string reason) => new(false, null, [reason]);
}

/// <summary>Capacity bounds for an RF observation session.</summary>
public sealed record RfObservationOptions(int InputCapacity = 256, int ResultCapacity = 128, int AssociationCapacity = 128)
{
    /// <summary>
    /// Each capacity must be in 1..4096 inclusive. The defaults of 256 and 128 fall in that range.
    /// </summary>
    internal void Validate()
    {
        if (InputCapacity is < 1 or > 4096 || ResultCapacity is < 1 or > 4096
            || AssociationCapacity is < 1 or > 4096)
            throw new ArgumentOutOfRangeException(nameof(InputCapacity), "RF observation capacities must be 1..4096.");
    }
}

/// <summary>Immutable RF output and its accepted observation watermark.</summary>
public sealed record RfObservationResult(Guid SessionId, int Channel, double Watermark, RfAssociationBatch Batch);
