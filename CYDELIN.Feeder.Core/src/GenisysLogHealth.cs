/*
 * Immutable snapshot of capture-log progress, limits, drops and any error.
 */
namespace CYDELIN.Feeder.Core;

public sealed record GenisysLogHealth(
    bool Complete,
    ulong Bytes,
    ulong Records,
    ulong Dropped,
    bool LimitReached,
    string? Error,
    bool Drained);
