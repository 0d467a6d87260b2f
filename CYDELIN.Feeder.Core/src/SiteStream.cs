/*
 * One addressed stream of CYDELIN records: source, destination and logical channel number. A
 * record, so it compares by value and serves as a dictionary key in the site memory.
 */
namespace CYDELIN.Feeder.Core;

public sealed record SiteStream(string Source, string Destination, int Lcn);
