/*
 * Names one test configuration with an optional dB level to apply.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed record AudioTrialArm(string Name, double? Db);
