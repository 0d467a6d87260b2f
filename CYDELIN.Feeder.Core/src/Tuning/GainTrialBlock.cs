/*
 * Validates one logged gain block and turns it into a scored record. From rejects negative counts
 * first. It then totals measured samples and IQ values under overflow checks, merges each lane's
 * checksum failure tallies through Sum, and voids any block that has capture loss or lane gaps.
 * Every overflow is reported as a FormatException.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed record GainTrialBlock(int Run, long Block, long Round, int GainTenthDb, double ScoredSeconds,
    long ScoredIq, long ClippedScored, bool CaptureLoss, bool Void, string? VoidReason,
    IReadOnlyDictionary<string, long> FcsFailures, double LaneHours, IReadOnlyDictionary<int, double?> GateFloorDb)
{
    public const double LaneRate = 44_100;
    /// <summary>
    /// Each scored sample counts as 2 × 24 = 48 IQ values, so 44,100 scored samples give 2,116,800
    /// IQ values and 1.0 scored second.
    /// </summary>
    public const int IqPerLaneSample = 2 * 24;

    public static GainTrialBlock From(int run, GainBlockMessage line)
    {
        if (line.ScoredSamples < 0 || line.ClippedScored < 0 ||
            line.Lanes.Any(l => l.MeasuredSamples < 0 || l.DroppedSamples < 0 ||
                l.UnmeasuredSegments < 0 || l.SegmentErrors < 0 || l.FcsFailures.Values.Any(n => n < 0)))
        {
            throw new FormatException("a negative count");
        }

        long measured, iq;
        // The lane total and the IQ product must fail with an exception on overflow instead of
        // wrapping into a plausible but wrong count.
        checked
        {
            try
            {
                measured = line.Lanes.Sum(l => l.MeasuredSamples);
                iq = line.ScoredSamples * IqPerLaneSample;
            }
            catch (OverflowException)
            {
                throw new FormatException("its counts overflow");
            }
        }

        // The per-reason totals built by Sum can also overflow, so this second catch reports that
        // as the same FormatException.
        try
        {
            var sum = Sum(line.Lanes.Select(l => l.FcsFailures));

            // A block that is not void yet lost samples or left them unmeasured
            // is contradictory evidence, not a clean block.
            var contradictory = line.CaptureLoss || line.Lanes.Any(l =>
                l.DroppedSamples > 0 || l.UnmeasuredSegments > 0 || l.SegmentErrors > 0);

            // A block already logged as void keeps its own reason even when it is also
            // contradictory. Lane hours divide by 44,100 and then by 3,600, so 158,760,000
            // measured samples make 1.0 hour. A repeated channel makes ToDictionary throw.
            return new(run, line.Block, line.Round, line.GainTenthDb, line.ScoredSamples / LaneRate,
                iq, line.ClippedScored, line.CaptureLoss,
                line.Void || contradictory,
                line.Void ? line.VoidReason : contradictory ? "contradictory evidence: samples lost or not measured, the block not void" : null,
                sum, measured / LaneRate / 3600.0,
                line.Lanes.ToDictionary(l => l.Channel, l => l.GateFloorDb));
        }
        catch (OverflowException)
        {
            throw new FormatException("its counts overflow");
        }
    }

    // StringComparer.Ordinal keeps the original case, so two spellings of a
    // reason keep separate buckets instead of merging silently on a folded key.
    internal static Dictionary<string, long> Sum(IEnumerable<IReadOnlyDictionary<string, long>> failures) =>
        failures.SelectMany(f => f)
                .GroupBy(f => f.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Sum(f => f.Value), StringComparer.Ordinal);
}

public sealed record GainTrialBlockCounts(double ScoredSeconds, IReadOnlyDictionary<string, int> Counts);

public sealed record GainTrialArmEvidence(IReadOnlyDictionary<string, long> FcsFailures, double MeasuredLaneHours,
    long ClippedSamples, long ScoredIqSamples);
