/*
 * Settings for a live receiver comparison, with an internal log-stream factory.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed record LiveSdrOptions(string Serial, string DecoderSha256, string LogFolder)
{
    internal Func<string, Stream> OpenLog { get; init; }
}
