/*
 * Immutable records for replay tuning: Start-to-End ranges, reference availability and per-run
 * rail-hit counts.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed record ReplaySupport(long Start, long End);

public sealed record ReplayReferenceWindow(long Start, long End, bool Available);

public sealed record ReplayScoredWindow(string RunId, long Start, long End, long RailHitSamples);
