using System.Text.Json.Serialization;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>A decoded logical activity interval relative to a validated packet's zero sample.</summary>
public readonly record struct RfActivityObservation(RfAssociationContext Context, long ReferenceEpoch, long Receipt, double StartSample, double EndSample, bool LeftCensored, bool RightCensored);

/// <summary>A validated, already-emitted decoder copy; the paired normal frame remains authoritative.</summary>
public readonly record struct RfPacketObservation(RfAssociationContext Context, ReceptionProtocol Protocol, string Hex, double StartSample, double EndSample);
