/*
 * Scores a gain trial in which a base arm and one or two candidate arms are run in paired rounds,
 * and decides whether to adopt a candidate. Per-sender message counts from each round are reduced
 * to a time-normalised mean log ratio against the base, and whole rounds are resampled with a
 * seeded generator to give an interval and per-sender vetoes. Each candidate must also pass checks
 * on failure rates per family, on clipping and on measured time. The winner's failure rates then
 * update the per-family multipliers that the next trial starts from. Validate runs first in both
 * public entry points, and Heard and Population shape every later step.
 */
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>
/// A gain trial of a base gain against one or two other gains.  Every round
/// holds one block per arm, and the score is the mean over the known population
/// of per-sender log message ratios normalised to common scored time.
/// </summary>
public static class GainTrialAnalysis
{
    public const int Resamples = 4_000;
    public const int MinimumRounds = 72;
    public const int MinimumPopulation = 5;
    public const int PopulationMessages = 40;
    public const int ExposureFailures = 10;
    public const double DefaultExposureLimit = 2;
    public const double ClippingLimitPpm = 10;
    public const double PseudoCount = 0.5;
    /// <summary>
    /// A sender is vetoed when even its optimistic bound shows the candidate hearing it at under
    /// half the base rate.
    /// </summary>
    private static readonly double VetoLogRatio = Math.Log(0.5);

    /// <summary>
    /// These families are always revisited when multipliers are updated, even when no arm counted a
    /// failure for them.
    /// </summary>
    public static readonly ImmutableArray<string> DefinedFamilies =
    [
        "coherent", "adaptive", "nc_hard", "soft", "bootstrap", "two_row",
        "coherent_fixed_dev", "coherent_fast_loop", "coherent_fast_dev",
        "collision", "history", "history_header", "history_coherent", "history_pilot",
        "copy", "history_data", "history_data_pilot", "history_wide", "history_wide_counter",
        "history_second", "history_second_pilot",
    ];

    /// <summary>
    /// Resamples defaults to 4,000, and a given Seed always yields the same intervals and vetoes.
    /// </summary>
    public static GainTrialDecision Decide(GainTrialData data, int resamples = Resamples)
    {
        Validate(data, resamples);
        var arms = data.Arms.Length;
        var rounds = data.Rounds.Length;
        var heard = Heard(data);
        // Population is sorted ordinally, so sender indices, and with them the resampled results,
        // are reproducible.
        var population = Population(data, heard);
        var p = population.Length;
        // Counts are flattened arm-major per round, so arm k's sender c sits at k*p+c, the same
        // layout that totals and Accumulate use.
        var counts = new int[rounds][];
        var seconds = new double[rounds][];
        for (var i = 0; i < rounds; i++)
        {
            counts[i] = new int[arms * p];
            seconds[i] = new double[arms];
            for (var k = 0; k < arms; k++)
            {
                seconds[i][k] = data.Rounds[i][k].ScoredSeconds;
                for (var c = 0; c < p; c++)
                    counts[i][k * p + c] = data.Rounds[i][k].Counts.GetValueOrDefault(population[c]);
            }
        }

        // totals, time, terms and scores are shared buffers that every Accumulate call overwrites,
        // so results must be copied out before the next call.
        var totals = new long[arms * p];
        var time = new double[arms];
        var terms = new double[(arms - 1) * p];
        var scores = new double[arms - 1];
        // Accumulate sums whole rounds chosen by the round mapping, so a round's arms always stay
        // paired when it is resampled.
        void Accumulate(Func<int, int> round)
        {
            Array.Clear(totals);
            Array.Clear(time);
            for (var i = 0; i < rounds; i++)
            {
                var source = round(i);
                var rowCounts = counts[source];
                for (var j = 0; j < rowCounts.Length; j++)
                    totals[j] += rowCounts[j];
                for (var k = 0; k < arms; k++)
                    time[k] += seconds[source][k];
            }
            for (var candidate = 1; candidate < arms; candidate++)
            {
                // This offset corrects for unequal exposure. For example, a candidate with 75
                // messages in 1800 s against base 100 in 3600 s scores log(75.5/100.5)+log 2 ≈
                // 0.407, close to a fair doubling.
                var offset = Math.Log(time[0] / time[candidate]);
                var accumulated = 0.0;
                for (var sender = 0; sender < p; sender++)
                {
                    // PseudoCount keeps the log finite when either arm heard a sender zero times.
                    var value = Math.Log((totals[candidate * p + sender] + PseudoCount)
                        / (totals[sender] + PseudoCount)) + offset;
                    terms[(candidate - 1) * p + sender] = value;
                    accumulated += value;
                }
                // With p at zero this is 0/0, giving NaN, which later fails the lower > 0 test.
                scores[candidate - 1] = accumulated / p;
            }
        }

        // The identity mapping gives the point estimate over all rounds as actually observed.
        Accumulate(static i => i);
        // The point scores are cloned here because the resampling below overwrites the shared
        // scores buffer.
        var score = (double[])scores.Clone();
        // Bounds stay NaN when there is no population, and NaN never passes the eligibility test.
        var lower = Enumerable.Repeat(double.NaN, arms - 1).ToArray();
        var upper = (double[])lower.Clone();
        var vetoes = Enumerable.Range(0, arms - 1).Select(_ => ImmutableArray.CreateBuilder<string>()).ToArray();
        if (p > 0)
        {
            var scoreSamples = Enumerable.Range(0, arms - 1).Select(_ => new double[resamples]).ToArray();
            var termSamples = Enumerable.Range(0, (arms - 1) * p).Select(_ => new double[resamples]).ToArray();
            // The seed is multiplied by a fixed constant and its upper 32 bits are kept as the
            // generator seed.
            var random = new Random(unchecked((int)(data.Seed * unchecked((long)0x9E3779B97F4A7C15) >>> 32)));
            for (var repeat = 0; repeat < resamples; repeat++)
            {
                // Each resample draws rounds times with replacement from the observed rounds.
                Accumulate(_ => random.Next(rounds));
                for (var candidate = 0; candidate < arms - 1; candidate++)
                {
                    scoreSamples[candidate][repeat] = scores[candidate];
                    for (var sender = 0; sender < p; sender++)
                        termSamples[candidate * p + sender][repeat] = terms[candidate * p + sender];
                }
            }
            // With 4,000 resamples these are indices 99 and 3,899 of the sorted samples, the 2.5%
            // and 97.5% points.
            var low = Index(resamples, 25);
            var high = Index(resamples, 975);
            for (var candidate = 0; candidate < arms - 1; candidate++)
            {
                Array.Sort(scoreSamples[candidate]);
                (lower[candidate], upper[candidate]) = (scoreSamples[candidate][low], scoreSamples[candidate][high]);
                for (var sender = 0; sender < p; sender++)
                {
                    var values = termSamples[candidate * p + sender];
                    Array.Sort(values);
                    if (values[high] < VetoLogRatio)
                        vetoes[candidate].Add(population[sender]);
                }
            }
        }

        // Stored multipliers below 1 are raised to 1, and a family absent from the map counts as 1
        // below.
        var before = data.Multipliers.ToImmutableDictionary(m => m.Key, m => Math.Max(1, m.Value), StringComparer.Ordinal);
        ImmutableArray<GainTrialCandidate> candidates = [.. Enumerable.Range(1, arms - 1).Select(a =>
        {
            var baseArm = data.Evidence[0];
            var candidateArm = data.Evidence[a];
            // A family passes when both arms saw fewer than 10 failures, or when its stored
            // multiplier times the candidate-to-base rate per lane hour stays within
            // ExposureLimit.
            var checks = ImmutableArray.ToImmutableArray(from family in Enumerable.Union(baseArm.FcsFailures.Keys, candidateArm.FcsFailures.Keys).Order(StringComparer.Ordinal)
                let bf = baseArm.FcsFailures.GetValueOrDefault(family)
                let cf = candidateArm.FcsFailures.GetValueOrDefault(family)
                let rate = cf / candidateArm.MeasuredLaneHours / (bf / baseArm.MeasuredLaneHours)
                select new GainTrialFamilyCheck(family, bf, cf, rate,
                    bf < ExposureFailures && cf < ExposureFailures || (before.GetValueOrDefault(family, 1) * rate) <= data.ExposureLimit));
            // Clipping is given in parts per million. Five clipped samples in 1,000,000 is 5 ppm
            // and passes. Zero scored samples gives NaN or infinity, which fails.
            var clipping = 1_000_000.0 * candidateArm.ClippedSamples / candidateArm.ScoredIqSamples;
            var clippingPasses = clipping <= ClippingLimitPpm;
            var timePasses = baseArm.MeasuredLaneHours > 0 && candidateArm.MeasuredLaneHours > 0;
            // A candidate is eligible only if its lower bound is above zero, it has no vetoes,
            // both arms have measured time, every family passes and clipping passes.
            return new GainTrialCandidate(data.Arms[a], score[a - 1], lower[a - 1], upper[a - 1],
                vetoes[a - 1].ToImmutable(), checks, clipping, clippingPasses, timePasses,
                lower[a - 1] > 0 && vetoes[a - 1].Count == 0 && timePasses && checks.All(f => f.Passes) && clippingPasses);
        })];
        // Below 72 rounds or 5 population senders no candidate is adopted, whatever its scores.
        var complete = rounds >= MinimumRounds && p >= MinimumPopulation;
        var winner = complete ? candidates.Where(c => c.Eligible).MaxBy(c => c.Score) : null;
        // These are all families that appear in any arm's failures or in the stored multipliers.
        var counted = data.Evidence.SelectMany(e => e.FcsFailures.Keys).Concat(before.Keys).ToHashSet(StringComparer.Ordinal);
        // SetItems only adds or replaces entries, so families outside the update keep their
        // clamped stored value. Without a winner, before is returned unchanged.
        var after = winner == null ? before : before.SetItems(DefinedFamilies.Concat(counted)
            .Distinct(StringComparer.Ordinal).Select(family =>
            {
                var bf = data.Evidence[0].FcsFailures.GetValueOrDefault(family);
                var ff = data.Evidence[data.Arms.IndexOf(winner.GainTenthDb)].FcsFailures.GetValueOrDefault(family);
                // For example, with equal hours and base 3 against winner 9 failures, the rate is
                // 9.5/3.5 ≈ 2.71. From a stored 2 with 0 winner failures, the product 2×0.5/3.5 ≈
                // 0.29 is raised to 1.
                var rate = (ff + PseudoCount) / data.Evidence[data.Arms.IndexOf(winner.GainTenthDb)].MeasuredLaneHours
                         / ((bf + PseudoCount) / data.Evidence[0].MeasuredLaneHours);
                return KeyValuePair.Create(family, Math.Max(1, before.GetValueOrDefault(family, 1) * rate));
            }).Where(m => counted.Contains(m.Key) || m.Value != 1));
        // For each arm this reports how many new senders it heard, how many known senders it heard
        // that fell short of the population threshold, and which new senders only this arm heard.
        var senders = ImmutableArray.ToImmutableArray(Enumerable.Range(0, arms).Select(a =>
        {
            var values = heard.Where(h => h.Value[a] > 0 && !data.KnownAtStart.Contains(h.Key)).ToList();
            return new GainTrialArmSenders(data.Arms[a], values.Count,
                heard.Count(h => h.Value[a] > 0 && data.KnownAtStart.Contains(h.Key)
                    && h.Value.Sum() < PopulationMessages),
                [.. values.Where(h => h.Value.Count(n => n > 0) == 1).Select(h => h.Key).Order(StringComparer.Ordinal)]);
        }));
        return new GainTrialDecision(
            !complete ? GainTrialOutcome.Inconclusive : winner == null ? GainTrialOutcome.Keep : GainTrialOutcome.Applied,
            winner?.GainTenthDb, rounds, population, candidates, senders, after);
    }

    /// <summary>
    /// The current score of each non-base arm over all rounds so far.  Null
    /// while the population is below <see cref="MinimumPopulation"/>; the
    /// interval is the gate's job, not this snapshot's.
    /// </summary>
    public static ImmutableArray<double>? ProvisionalScores(GainTrialData data)
    {
        // The snapshot uses totals from every round without resampling, with the same formula as
        // the point estimate in Decide.
        Validate(data, Resamples);
        var heard = Heard(data);
        var population = Population(data, heard);
        // The round minimum is not checked here, so this can return scores from only a few rounds.
        if (population.Length < MinimumPopulation) return null;
        var times = new double[data.Arms.Length];
        foreach (var round in data.Rounds)
            for (var k = 0; k < times.Length; k++)
                times[k] += round[k].ScoredSeconds;
        return [.. Enumerable.Range(1, times.Length - 1).Select(candidate =>
        {
            var offset = Math.Log(times[0] / times[candidate]);
            var accumulated = 0.0;
            foreach (var sender in population)
                accumulated += Math.Log((heard[sender][candidate] + PseudoCount)
                    / (heard[sender][0] + PseudoCount)) + offset;
            return accumulated / population.Length;
        })];
    }

    /// <summary>
    /// For each sender this sums counts per arm over every round, including senders unknown at the
    /// start.
    /// </summary>
    private static Dictionary<string, long[]> Heard(GainTrialData data)
    {
        var heard = new Dictionary<string, long[]>(StringComparer.Ordinal);
        foreach (var round in data.Rounds)
            for (var arm = 0; arm < data.Arms.Length; arm++)
                foreach (var (sender, count) in round[arm].Counts)
                {
                    if (!heard.TryGetValue(sender, out var row))
                        heard[sender] = row = new long[data.Arms.Length];
                    row[arm] += count;
                }
        return heard;
    }

    /// <summary>
    /// The population is known senders with at least 40 messages summed across all arms.
    /// </summary>
    private static ImmutableArray<string> Population(GainTrialData data, Dictionary<string, long[]> heard) =>
        [.. heard.Where(h => data.KnownAtStart.Contains(h.Key) && h.Value.Sum() >= PopulationMessages)
            .Select(h => h.Key).Order(StringComparer.Ordinal)];

    /// <summary>
    /// This is ceil(resamples × perMille / 1000) − 1, a zero-based index into the sorted samples.
    /// </summary>
    internal static int Index(int resamples, int perMille) => (resamples * perMille + 999) / 1000 - 1;

    private static void Validate(GainTrialData data, int resamples)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentOutOfRangeException.ThrowIfLessThan(resamples, PopulationMessages);
        var arms = data.Arms.IsDefault ? 0 : data.Arms.Length;
        // An arm count of two or three, with distinct gains, matches the base-plus-one-or-two
        // layout that Decide assumes.
        if (arms < 2 || arms > 3 || data.Arms.Distinct().Count() != arms) throw new ArgumentException("A gain trial has a base and one or two other gains.", nameof(data));
        if (data.Rounds.IsDefault || data.Rounds.Any(round => round.IsDefault || round.Length != arms || round.Any(block =>
            block?.Counts == null || !double.IsFinite(block.ScoredSeconds) || block.ScoredSeconds <= 0 || block.Counts.Values.Any(n => n < 0))))
            throw new ArgumentException("A complete round has one block per arm, positive scored seconds and no negative count.", nameof(data));
        // Failures are only accepted when their arm has positive measured lane hours.
        if (data.Evidence.IsDefault || data.Evidence.Length != arms || data.Evidence.Any(e => e?.FcsFailures == null
            || e.FcsFailures.Values.Any(f => f < 0) || !double.IsFinite(e.MeasuredLaneHours) || e.MeasuredLaneHours < 0
            || (e.MeasuredLaneHours == 0 && e.FcsFailures.Values.Any(f => f > 0)) || e.ClippedSamples < 0 || e.ScoredIqSamples < 0))
            throw new ArgumentException("Each arm's evidence has no negative count and no failed check outside measured time.", nameof(data));
        // Multipliers must be finite and not negative, and the exposure limit must be finite and
        // positive.
        if (data.KnownAtStart == null || data.Multipliers == null || data.Multipliers.Values.Any(m => !double.IsFinite(m) || m < 0)
            || !double.IsFinite(data.ExposureLimit) || data.ExposureLimit <= 0)
            throw new ArgumentException("A gain trial needs its known senders, finite multipliers and a positive exposure limit.", nameof(data));
    }
}
