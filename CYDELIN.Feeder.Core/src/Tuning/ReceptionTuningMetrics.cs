/*
 * Immutable positional records for one tuning run: evidence per reception group, the radio and
 * decoder setup, the measured time span, and health counters; value equality compares every
 * member.
 */
using System;
using System.Collections.Immutable;

namespace CYDELIN.Feeder.Core.Tuning;

public sealed record ReceptionGroupEvidence(
    ReceptionGroup Group,
    long IndependentBursts,
    long ValidFrames,
    ReceptionMetric BurstSnr);

public sealed record ReceptionProfile(
    string RadioKind,
    string RadioSerial,
    string DecoderSha256,
    string ChannelizerId,
    long CenterHz,
    long IqRateHz,
    int Ppm,
    ImmutableArray<ReceptionTarget>? Targets);

public sealed record ReceptionWindow(
    TimeSpan Start,
    TimeSpan End);

public sealed record ReceptionHealth(
    long InputSamples,
    long LostSamples,
    long QueueDrops,
    long StageFailures,
    long Restarts,
    bool Complete,
    long? RailHitSamples);
