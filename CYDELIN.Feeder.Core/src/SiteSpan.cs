/*
 * Where one decoded frame lay in the input: its channel and its first and last sample, so copies
 * of one transmission can be matched.
 */
namespace CYDELIN.Feeder.Core;

public sealed record SiteSpan(int? Channel, double StartSample, double EndSample);
