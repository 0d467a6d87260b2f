/*
 * The journal's disk write: the snapshot goes to a temporary file beside the journal, reaches the
 * device, and then replaces the journal in one move, under the lock the journal's writer holds for
 * that path, so no other write of the same file moves at the same moment.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed partial class GainTrialState
{
    /// <returns>Why the journal was not written, naming the file; null when it was.</returns>
    internal static string? Write(string path, byte[] snapshot, object? moving = null)
    {
        try
        {
            // The temporary file sits next to the journal, so the move stays in one directory; its
            // bytes reach the device before the move.
            var temporary = path + ".tmp";
            using (var file = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                file.Write(snapshot);
                file.Flush(flushToDisk: true);
            }

            // A reader sees either the old journal or the complete new one.
            lock (moving ?? GainTrialJournal.LockOf(path))
                File.Move(temporary, path, overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"{FileName}: {ex.Message}";
        }
    }
}
