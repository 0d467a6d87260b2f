/*
 * The hold counters of the site rules or the Genisys hold: items held now, and those released and
 * dropped since the start. A class, so the service can publish it through a volatile field.
 */
namespace CYDELIN.Feeder.Core;

public sealed record SiteRulesCounts(int Held, long Released, long Dropped);
