/*
 * One verdict of the site rules or the Genisys hold: the item, whether to send it, and the rule
 * that decided (null for a plain send).
 */
namespace CYDELIN.Feeder.Core;

/// <summary>What becomes of one item: sent or not, and by which rule, e.g.
/// <c>held_station,released_after=12s</c>, <c>dropped_station</c> or <c>held_at_stop</c>.</summary>
public sealed record SiteOutcome<T>(T Item, bool Send, string? Rule);
