/*
 * Equal schedules must share the same ArmsTenthDb list instance, because record equality compares
 * that list by reference, not contents.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed record GainTrialSchedule(
	IReadOnlyList<int> ArmsTenthDb,
	long BlockSeconds,
	long SettleSeconds,
	long Seconds);
