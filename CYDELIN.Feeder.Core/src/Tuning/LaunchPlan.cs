/*
 * Pairs an optional next trial with a finished flag; None launches nothing while the schedule
 * continues.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed record LaunchPlan(GainTrial? Trial, bool ScheduleOver)
{
	public static readonly LaunchPlan None = new(null, false);
}
