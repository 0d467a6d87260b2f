/*
 * Checks only a byte frame's structure: a minimum length, a header byte range, one of two header
 * patterns, a total bit length derived from the header, and CRC residues over the five-byte header
 * and over the rest.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>
/// Structural audit of CYDELIN byte frames.
/// </summary>
public static class CydelinFrame
{
    public static bool IsWellFormed(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 7 || frame[2] is < 1 or > 41) return false;
        var expected = (frame[0] == 0 && frame[1] == 0xb8 && frame[2] == 4) ||
                       (frame[0] != 0 && frame[1] < 60);
        // Example: header bytes 0, 0xb8 and 4 give 4 * 60 - 184 = 56 bits, which is exactly the
        // seven-byte minimum.
        return expected &&
               frame.Length * 8 == frame[2] * 60 - frame[1] &&
               Crc(frame[..5]) == 0xf0b8 && Crc(frame[5..]) == 0xf0b8;
    }

    private static int Crc(ReadOnlySpan<byte> data)
    {
        var crc = 0xffff;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; ++i) crc = (crc & 1) != 0 ? crc >> 1 ^ 0x8408 : crc >> 1;
        }
        return crc;
    }
}
