/*
 * Reads UTF-8 lines from a stream with a bound on each line's length: over-long lines are counted
 * and skipped, and a final fragment with no line end is counted, not returned.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace CYDELIN.Feeder.Core;

public sealed class LineReader(Stream stream, int maxLineBytes = LineReader.DefaultMaxLineBytes)
{
    /// <summary>Longest line returned, in bytes.</summary>
    public const int DefaultMaxLineBytes = 1024 * 1024;

    private long _incompleteBytes;
    private long _oversizeLines;

    /// <summary>Bytes of a last line that ended without a line end.</summary>
    public long IncompleteBytes => Interlocked.Read(ref _incompleteBytes);

    /// <summary>Lines skipped so far for being longer than the bound.</summary>
    public long OversizeLines => Interlocked.Read(ref _oversizeLines);

    /// <summary>Each complete line, without its line end, until the stream ends.</summary>
    public async IAsyncEnumerable<string> ReadLinesAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        var buffer = new byte[64 * 1024];
        // The line so far; once it passes the bound its bytes are no longer kept, only counted.
        var line = new MemoryStream();
        long length = 0;
        var oversize = false;
        while (true)
        {
            var read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0) break;
            var start = 0;
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] != (byte)'\n') continue;
                var take = i - start;
                length += take;
                if (!oversize && length <= maxLineBytes + 1L) line.Write(buffer, start, take);
                start = i + 1;
                var bytes = line.GetBuffer().AsSpan(0, (int)line.Length);
                // A CR before the LF belongs to the line end, not to the line.
                if (bytes.Length > 0 && bytes[^1] == (byte)'\r') bytes = bytes[..^1];
                if (oversize || length > maxLineBytes + 1L || bytes.Length > maxLineBytes)
                    Interlocked.Increment(ref _oversizeLines);
                else
                    yield return Encoding.UTF8.GetString(bytes);
                line.SetLength(0);
                length = 0;
                oversize = false;
            }
            var rest = read - start;
            length += rest;
            if (length > maxLineBytes + 1L)
            {
                // One byte of slack keeps a CR that may yet be followed by its LF.
                oversize = true;
                line.SetLength(0);
            }
            else if (!oversize) line.Write(buffer, start, rest);
        }
        if (length > 0) Interlocked.Add(ref _incompleteBytes, length);
    }
}
