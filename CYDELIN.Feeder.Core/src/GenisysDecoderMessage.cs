/*
 * Defines the decoder's announced Genisys sites, the launch profile and the Hello message that
 * restates it. Every Genisys message carries a run id, a sequence number and a UTC time through
 * GenisysDecoderMessage.
 */
namespace CYDELIN.Feeder.Core;

using System.Collections.Immutable;
using System.Text.Json.Serialization;

/// <summary>
/// One announced Genisys site.
/// </summary>
public sealed record GenisysSiteDefinition(string SiteId, string DisplayName, string RelayAddress,
    string BindAddress, int LocalPort, string PeerAddress, int PeerPort);

/// <summary>Immutable safety profile that every Hello must restate.</summary>
public sealed record GenisysLaunchProfile(IReadOnlyList<GenisysSiteDefinition> Sites,
    string ConfigSha256, string InputKind, string ConfigPath);

public abstract record GenisysDecoderMessage(Guid Run, ulong Sequence, DateTimeOffset Utc) : DecoderMessage
{
    /// <summary>
    /// Raw is left out of JSON serialization and can only be set in an object initializer.
    /// </summary>
    [JsonIgnore] public string? Raw { get; init; }
}

public sealed record GenisysHelloMessage(Guid Run, ulong Sequence, DateTimeOffset Utc,
    string DecoderVersion, string DecoderSha256, string ConfigSha256, string InputKind,
    string TimeBasis, string RelayProfile, ImmutableArray<GenisysSiteDefinition> Sites)
    : GenisysDecoderMessage(Run, Sequence, Utc);
