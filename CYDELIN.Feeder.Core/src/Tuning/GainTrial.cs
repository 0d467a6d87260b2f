namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>
/// A completed gain experiment: its token, its start and end stamps, and the verdict it reached.
/// </summary>
/// <param name="Id">Token binding the run's items to this experiment.</param>
/// <param name="Started">When the trial became active.</param>
/// <param name="Ends">When the trial ended.</param>
/// <param name="Decision">The trial's verdict.</param>
public sealed record GainTrialResult(Guid Id, DateTimeOffset Started, DateTimeOffset Ends, GainTrialVerdict Decision);

/// <summary>
/// The disk form of an active, not-yet-completed experiment (same Id as the result it becomes).
/// </summary>
/// <param name="Id">The active experiment's token.</param>
/// <param name="Started">The active experiment's trial start.</param>
/// <param name="Ends">The active experiment's trial end.</param>
/// <param name="BaseTenthDb">The base gain it was measured at, in tenths of a dB.</param>
/// <param name="Binding">The bound path's fixed parameters.</param>
/// <param name="Applying">The apply step's outcome; null while the trial is still in flight.</param>
public sealed record GainTrialOpen(
    Guid Id,
    DateTimeOffset Started,
    DateTimeOffset Ends,
    int BaseTenthDb,
    GainTrialBinding Binding,
    GainTrialApplying? Applying = null);

/// <summary>
/// The apply step's outcome: the elected gain, the expected multipliers, and the decision that landed it.
/// </summary>
/// <param name="WinnerTenthDb">The elected gain in tenths of a dB.</param>
/// <param name="MultipliersAfter">The expected multipliers by component name.</param>
/// <param name="Decision">The verdict recorded with the apply step.</param>
public sealed record GainTrialApplying(
    int WinnerTenthDb,
    IReadOnlyDictionary<string, double> MultipliersAfter,
    GainTrialVerdict? Decision);

/// <summary>
/// The trial status served to clients: the active trial (null between trials), the scoring progress, and the last
/// completed trial.
/// </summary>
/// <param name="Open">The open trial; null between trials.</param>
/// <param name="CompleteRounds">The trial's completed rounds so far.</param>
/// <param name="Runs">The trial's runs.</param>
/// <param name="Scores">The scores recorded in the trial so far.</param>
/// <param name="Last">The last completed experiment; null before any.</param>
public sealed record GainTrialView(
    GainTrial? Open,
    int CompleteRounds,
    int Runs,
    IReadOnlyList<double> Scores,
    GainTrialResult? Last);
