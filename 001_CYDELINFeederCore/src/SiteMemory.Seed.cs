/*
 * Replays one packet-log line into the site memory when it is seeded from the logs.
 */
namespace CYDELIN.Feeder.Core;

public sealed partial class SiteMemory
{
    /// <summary>Learns the CYDELIN frame one packets-*.jsonl line holds, if any.</summary>
    void SeedLine(string line) => throw new NotImplementedException();
}
