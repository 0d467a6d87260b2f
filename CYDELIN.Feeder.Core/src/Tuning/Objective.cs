/*
 * Builds the tuning tag each feed item carries. TrialRun names an experiment and a position in it,
 * with None standing for outside any trial. TrialTag.Of copies a run's block and score onto the
 * item, and asks Scores whether the decoder path may count as a score. Scores accepts a fixed list
 * of paths or noncoherent_<digits>_iq: "noncoherent_7_iq" has length 16, and its slice [12..^3] is
 * "7". The length test rejects "noncoherent__iq", whose empty slice would otherwise pass All.
 */
namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>
/// One experiment's run number: Run&gt;0 inside a trial, and Run==0 (None) outside one.
/// </summary>
/// <param name="Trial">The token of the experiment this run measures; empty on None.</param>
/// <param name="Run">Position within the trial; 0 on None.</param>
public sealed record TrialRun(Guid Trial, int Run)
{
    /// <summary>No run: outside an experiment.</summary>
    public static readonly TrialRun None = new(Trial: Guid.Empty, Run: 0);
}

/// <summary>
/// A feed item's tuning self-tag: the run and its trial token, the scoring-block sequence when the item's finding
/// is a trial score, and whether the item's verdict is a score.
/// </summary>
/// <param name="Run">The experiment and in-trial position this item belongs to; None outside one.</param>
/// <param name="Block">The scoring-block sequence when this item's finding is a trial score; null otherwise.</param>
/// <param name="Score">Whether this item's run verdict is a score.</param>
public sealed record TrialTag(TrialRun Run, long? Block, bool Score)
{
    /// <summary>False for an untagged frame of a launch that requires tags: its evidence is not taught.</summary>
    public bool Clean { get; init; } = true;

    /// <summary>
    /// Derive the tag one feed item carries: a copy path with a block, or a score from a path that doesn't score,
    /// keeps its run but drops block and score.
    /// </summary>
    public static TrialTag Of(TrialRun run, GainTrialTag tag, string path)
    {
        // && binds tighter than ||, so either a copy_iq path with a block or a score on a
        // non-scoring path drops both. For example, "copy_iq" with Block 5 and Score true gives
        // (run, null, false).
        if (tag.Block is not null && path == "copy_iq" || tag.Score && !Scores(path))
            return new(run, Block: null, Score: false);
        // A non-scoring path that has a block but Score false still keeps its block here; the run
        // is kept in every case.
        return new(run, tag.Block, tag.Score);
    }

    /// <summary>
    /// Whether a path's finding counts as a gain score: the listed decoder paths, plus any
    /// "noncoherent_&lt;digits&gt;_iq" path.
    /// </summary>
    internal static bool Scores(string path) => path switch
    {
        "coherent_iq"
        or "adaptive_coherent_iq"
        or "coherent_iq_fast_dev"
        or "noncoherent_iq"
        or "coherent_iq_fixed_dev"
        or "coherent_iq_fast_loop"
        or "coherent_ares_iq"
        or "nc_ares_iq"
        or "gfsk_iq" => true,
        _ => path is { Length: > 15 } &&
            path.StartsWith("noncoherent_", StringComparison.Ordinal) &&
            path.EndsWith("_iq", StringComparison.Ordinal) &&
            path[12..^3].All(char.IsAsciiDigit),
    };
}
