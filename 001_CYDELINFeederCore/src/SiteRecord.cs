/*
 * One CYDELIN frame read for the site rules: its sender, and, when it carries an addressed
 * message, the stream, where in the frame the message starts, its type and its payload in hex.
 */
namespace CYDELIN.Feeder.Core;

/// <param name="Sender">The source address as digits.</param>
/// <param name="Stream">The addressed stream, or null when the frame carries no addressed message.</param>
/// <param name="Offset">Where the message (label and payload) starts in the frame.</param>
/// <param name="Type">The message's type on its stream.</param>
/// <param name="Payload">The message's payload in hex; it starts with the type's label.</param>
public sealed record SiteRecord(string Sender, SiteStream? Stream, int? Offset, SiteType? Type, string? Payload)
{
    /// <summary>Reads one logged frame (upper-case hex), or returns null when it is not a frame.</summary>
    public static SiteRecord? Read(string hex) => throw new NotImplementedException();
}
