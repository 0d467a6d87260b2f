/*
 * Data records for a gain-tuning session: per-gain counter sets and a status snapshot whose state
 * string determines whether the session is active.
 */
namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>A counter set captured under one candidate gain.</summary>
public sealed record LiveSdrPeriod(int Number, int GainTenthDb, bool Baseline, IReadOnlyDictionary<string, int> Counts);

/// <summary>Reversible session status for the owner-operated SDR++ optimizer control.</summary>
public sealed record LiveSdrSnapshot(string State, string Detail, bool Restored, IReadOnlyList<LiveSdrPeriod> Periods)
{
    /// <summary>
    /// Only these six states count as active. Any other string, including an unrecognised one,
    /// reads as inactive.
    /// </summary>
    public bool Active => State is "Opening" or "Setting" or "Settling" or "Observing" or "Checking" or "Restoring";
}
