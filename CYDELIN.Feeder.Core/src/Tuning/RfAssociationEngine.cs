/*
 * Records pair each observed burst of radio activity with the decoded packets matched to it, and
 * gather those pairings in a batch with packets that matched no burst and packets that have
 * settled.
 */
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning;

public sealed record RfActivityObservation(
    RfAssociationContext Context,
    long ReferenceEpoch,
    long Id,
    double StartSample,
    double EndSample,
    bool LeftCensored,
    bool RightCensored);

public sealed record RfPacketObservation(
    RfAssociationContext Context,
    ReceptionProtocol Protocol,
    string Hex,
    double StartSample,
    double EndSample);

public sealed record RfPacketMatch(
    RfPacketObservation Packet,
    RfPacketRelationship Relationship);

public sealed record RfActivityAssociation(
    RfActivityObservation Activity,
    ImmutableArray<RfPacketMatch> Packets)
{
    /// <summary>
    /// Transmitter id, independent sample count and qualification are fixed at null, zero and
    /// Unqualified whatever packets are attached.
    /// </summary>
    public string? TransmitterId => null;
    public int IndependentSamples => 0;
    public ReceptionMetricQualification Qualification =>
        ReceptionMetricQualification.Unqualified;
}

public sealed record RfAssociationBatch(
    ImmutableArray<RfActivityAssociation> Activities,
    ImmutableArray<RfPacketObservation> UnassociatedPackets)
{
    /// <summary>
    /// Set only through an initializer; when left unset it is an empty array.
    /// </summary>
    public ImmutableArray<RfPacketObservation> SettledPackets { get; init; } =
        ImmutableArray<RfPacketObservation>.Empty;
};
