/*
 * Decides whether a received datagram becomes an upstream payload, and in what form. Frames that
 * look binary are sent as 'p' plus uppercase hex of the whole datagram: those with certain lead
 * bytes, any byte at or above 0x80, a monitor-relay shape, or a well-formed CydelinFrame. Everything
 * else is read as trimmed ASCII. Control chatter is dropped with a DropReason, and the rest is
 * sent as text with one leading 'p'.
 */
using System.Text;

namespace CYDELIN.Feeder.Core;

public static class DatagramNormalizer
{
    /// <summary>One datagram to one upstream payload.</summary>
    public static bool TryNormalize(ReadOnlySpan<byte> datagram, out string payload) =>
        TryNormalize(datagram, out payload, out _);

    /// <summary>Same rule, plus why it was dropped.</summary>
    public static bool TryNormalize(ReadOnlySpan<byte> datagram, out string payload, out DropReason reason)
    {
        payload = string.Empty;
        reason = DropReason.None;

        if (datagram.Length == 0)
        {
            reason = DropReason.Empty;
            return false;
        }

        // This check runs before any text parsing, so these lead bytes always give hex; for
        // example, bytes 05 01 A0 give "p0501A0".
        if (datagram[0] is 0x05 or 0x23 or 0x7E)
        {
            payload = "p" + Convert.ToHexString(datagram);
            return true;
        }

        if (HasHighBitByte(datagram) || IsMonitorRelay(datagram) || CydelinFrame.IsWellFormed(datagram))
        {
            payload = "p" + Convert.ToHexString(datagram);
            return true;
        }

        // Every byte is below 0x80 here, so ASCII decoding loses nothing, and Trim strips
        // surrounding whitespace such as a trailing CR/LF.
        var text = Encoding.ASCII.GetString(datagram).Trim();

        // A datagram holding only whitespace reports Empty, like a zero-length one.
        if (text.Length == 0)
        {
            reason = DropReason.Empty;
            return false;
        }

        if (text[0] == '*')
        {
            reason = DropReason.Keepalive;
            return false;
        }

        if (text.StartsWith("s:", StringComparison.Ordinal))
        {
            reason = DropReason.Status;
            return false;
        }

        if (string.Equals(text, "Rejected", StringComparison.OrdinalIgnoreCase))
        {
            reason = DropReason.Rejected;
            return false;
        }

        // Stats reply: starts with a digit and carries a '$'.
        if (text[0] is >= '0' and <= '9' && text.Contains('$'))
        {
            reason = DropReason.Stats;
            return false;
        }

        // Text that already starts with 'p' is kept as is, so "p123" stays "p123" while "123"
        // becomes "p123".
        payload = text[0] == 'p' ? text : "p" + text;

        return true;
    }

    /// <summary>Monitor relay: a 9-byte 'E' datagram, or a 'g'/'s' tag followed by a 9-digit id and more bytes.</summary>
    internal static bool IsMonitorRelay(ReadOnlySpan<byte> datagram) => datagram.Length switch
    {
        9 when datagram[0] is (byte)'E' => true,
        >= 11 when datagram[0] is (byte)'g' or (byte)'s' => AreAsciiDigits(datagram.Slice(1, 9)),
        _ => false,
    };

    /// <summary>
    /// Called only with the nine bytes after a 'g' or 's' tag; any byte outside '0'..'9' rejects
    /// the relay shape.
    /// </summary>
    private static bool AreAsciiDigits(ReadOnlySpan<byte> bytes)
    {
        foreach (var value in bytes)
        {
            if (value is < (byte)'0' or > (byte)'9')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// One byte at 0x80 or above is enough to treat the whole datagram as binary.
    /// </summary>
    private static bool HasHighBitByte(ReadOnlySpan<byte> datagram)
    {
        foreach (var value in datagram)
        {
            if (value >= 0x80)
            {
                return true;
            }
        }

        return false;
    }
}
