/*
 * A plain settable holder: Host and Id start empty, and Port starts at 6000.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>Where speech is sent.</summary>
public sealed class PitchDestination {
    public string Host { get; set; } = "";

    public int Port { get; set; } = 6000;

    public string Id { get; set; } = "";
}
