/*
 * Writes a snapshot of the journal to its file: a temporary file first, then moved over the
 * journal while the move lock is held.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed partial class GainTrialState
{
    /// <summary>Writes <paramref name="snapshot"/> to <paramref name="path"/>; returns why it was not
    /// saved, or null.</summary>
    internal static string? Write(string path, byte[] snapshot, object? moving = null) =>
        throw new NotImplementedException();
}
