/*
 * Three immutable records: a run descriptor, one lane's progress, and a drained snapshot that
 * bundles the descriptor with per-lane progress and results.
 */
using System;
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning;

internal sealed record RfObservationDescriptor(
    string Run,
    string DecoderSha256,
    IqInput Iq,
    SdrInput Sdr,
    ImmutableArray<LaneHello> Lanes,
    ImmutableArray<string> Protocols);

internal sealed record RfLaneProgress(
    int Channel,
    double Through,
    double ReleaseFloor,
    bool Completed);

/// <summary>
/// Record equality compares the ImmutableArray fields by the arrays they wrap, not element by
/// element.
/// </summary>
internal sealed record RfObservationDrain(
    Guid SessionId,
    RfObservationState State,
    string? Error,
    RfObservationDescriptor Descriptor,
    ImmutableArray<RfLaneProgress> Lanes,
    ImmutableArray<RfObservationResult> Results);
