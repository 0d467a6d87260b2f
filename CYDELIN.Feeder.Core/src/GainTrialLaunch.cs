/*
 * Declares what a gain trial is launched with, plus fixed timing limits in seconds.
 */
using System.Collections.Generic;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// What a gain trial is launched with: the neighbour gains, in decibels, and how many
/// seconds of the trial are left.
/// </summary>
public sealed record GainTrialLaunch(
    IReadOnlyList<decimal> NeighboursDb,
    long SecondsLeft)
{
    public const long MinSeconds = 600;        // 10 minutes
    /// <summary>
    /// 7 × 24 × 3600 = 604,800 seconds, one week.
    /// </summary>
    public const long MaxSeconds = 7 * 24 * 3600;
    public const long BlockSeconds = 600;
    public const long SettleSeconds = 65;
}
