/*
 * Checks a hex Genisys indication or checkback frame and its CRC, then wraps the frame in a relay
 * telegram addressed by nine ASCII digits.
 */
using System.Net.Sockets;

namespace CYDELIN.Feeder.Core;

public static class GenisysRelay
{
    public static byte[] Encode(string hex, string address)
    {
        if (address is not { Length: 9 } || address.Any(static c => !char.IsAsciiDigit(c)))
        {
            throw new FormatException("the relay address is not nine digits");
        }
        var frame = Convert.FromHexString(hex);
        // The 255 cap keeps the length within the one-byte field at telegram[10], and the length
        // minus five must be even.
        if (frame.Length is < 5 or > 255 ||
            (frame[0] is not (242 or 243) || frame[^1] != 246 || (frame.Length - 5) % 2 != 0))
        {
            throw new FormatException("not a Genisys indication or checkback");
        }
        // Runs CRC-16 with reflected polynomial 0xA001, starting from zero, over all bytes except
        // the last three, then compares it with the two CRC bytes read low byte first.
        ushort acc = 0;
        foreach (var b in frame.AsSpan(..^3))
        {
            acc ^= b;
            for (var i = 0; i < 8; i++) acc = (ushort)((acc >> 1) ^ ((acc & 1) != 0 ? 0xA001 : 0));
        }
        if (acc != (frame[^3] | frame[^2] << 8))
        {
            throw new FormatException("its CRC fails");
        }
        // The telegram is laid out as one type byte, nine address digits, one length byte, then
        // the frame.
        var telegram = new byte[11 + frame.Length];
        telegram[0] = 103;
        System.Text.Encoding.ASCII.GetBytes(address.AsSpan(), telegram.AsSpan(1, 9));
        telegram[10] = (byte)frame.Length;
        frame.CopyTo(telegram, 11);
        // The frame's CRC bytes are copied unchanged, so they still cover the original 243 header.
        if (frame[0] == 243)
        {
            telegram[11] = 252;
        }
        return telegram;
    }
}
