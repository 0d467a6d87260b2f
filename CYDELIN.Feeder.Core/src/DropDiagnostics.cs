/*
 * Helpers for the receive path. One is a cheap first-byte test for whether a datagram is worth
 * forwarding. The other is an escaped, length-capped text form of a rejected datagram for log
 * lines.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>
/// Why a datagram won't be re-emitted, and how a dropped one reads in the log.
/// </summary>
internal static class DropDiagnostics
{
    /// <summary>
    /// Whether a datagram looks forwardable: non-empty, and opening with 0x05, '#' or '~',
    /// or with 'p'/'P' once surrounding whitespace is trimmed.
    /// </summary>
    public static bool LooksForwardable(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0) return false;
        switch (data[0])
        {
            case 0x05:
            case (byte)'#':
            case (byte)'~':
                return true;
        }
        // Leading CR-LF or spaces are trimmed off, so a datagram like "\r\n p..." still counts.
        // The ASCII decode copies the whole datagram, which is the slower path after the byte
        // checks.
        var text = System.Text.Encoding.ASCII.GetString(data).Trim();
        return text.Length > 0 && (text[0] == 'p' || text[0] == 'P');
    }

    /// <summary>
    /// A short, printable, lossless-enough rendering of a dropped datagram
    /// for the log — control and high bytes as <c>\x##</c> so CR-LF preludes
    /// and binary junk are visible at a glance.
    /// </summary>
    public static string Preview(ReadOnlySpan<byte> data, int max = 64)
    {
        var take = Math.Min(data.Length, max);
        var sb = new System.Text.StringBuilder(take + 8);
        for (var i = 0; i < take; i++)
        {
            var b = data[i];
            // A literal backslash is doubled so it can never be mistaken for the start of a \x##
            // escape. For example, CR LF 'p' renders as \x0D\x0Ap.
            if (b == (byte)'\\') sb.Append(@"\\");
            else if (b >= 0x20 && b <= 0x7e) sb.Append((char)b);
            else sb.Append(@"\x").Append(b.ToString("X2"));
        }
        // The ellipsis appears only when bytes beyond max were cut off.
        if (data.Length > max) sb.Append('…');
        return sb.ToString();
    }
}
