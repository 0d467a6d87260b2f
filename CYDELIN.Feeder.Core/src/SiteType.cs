/*
 * One message type on a stream: its payload length in bytes and its label, the leading hex every
 * payload of the type starts with. A record, so it compares by value and serves as a dictionary
 * key in the site memory.
 */
namespace CYDELIN.Feeder.Core;

public sealed record SiteType(SiteStream Stream, int Length, string Label);
