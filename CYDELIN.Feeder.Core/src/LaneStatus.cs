namespace CYDELIN.Feeder.Core;

/// <summary>One lane's aggregate health for a report window.</summary>
public sealed record LaneStatus(
    int Channel,
    IReadOnlyList<StageState> Stages,
    SourceCounts Frames,
    long Duplicates,
    long Idles,
    StageCounts StageFailures,
    LastSave LastSave,
    string? SaveError,
    string? ArchiveError,
    double? OffsetHz,
    double? SnrDb,
    GenisysReport? GenisysRfl = null,
    LaneParking? Parking = null);

/// <summary>The SDR receiver's live housekeeping — measured clock error, AGC gain and how far behind
/// real time the IQ stream has fallen — surfaced in the lane header and geo.</summary>
public sealed record SdrHealth(
    int Ppm,
    double? GainDb,
    double? BehindMs,
    long? Dropped = null);

/// <summary>One lane's half of the 2-sided parking ledger in a health report — its parking STATE at the
/// instant of the report and its PARK / WAKE event counts and accumulated
/// <see cref="ParkedSeconds"/>.</summary>
public sealed record LaneParking(
    string State,
    long Parks,
    long Wakes,
    double ParkedSeconds);
