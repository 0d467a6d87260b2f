/*
 * Reads UTF-8 lines from a stream with a bound on each line's length: over-long lines are counted
 * and skipped, and a final fragment with no line end is counted, not returned.
 */
namespace CYDELIN.Feeder.Core;

public sealed class LineReader(Stream stream, int maxLineBytes = LineReader.DefaultMaxLineBytes)
{
    /// <summary>Longest line returned, in bytes.</summary>
    public const int DefaultMaxLineBytes = 1024 * 1024;

    /// <summary>Bytes of a last line that ended without a line end.</summary>
    public long IncompleteBytes => throw new NotImplementedException();

    /// <summary>Lines skipped so far for being longer than the bound.</summary>
    public long OversizeLines => throw new NotImplementedException();

    /// <summary>Each complete line, without its line end, until the stream ends.</summary>
    public IAsyncEnumerable<string> ReadLinesAsync(CancellationToken ct = default) =>
        throw new NotImplementedException();
}
