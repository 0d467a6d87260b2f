/*
 * Reads one logged CYDELIN frame (hex, as the packet log holds it) into what the site memory keeps:
 * the sender's address and, when the frame carries an addressed message, its stream, the offset
 * of the message in the frame, its type and its payload. The frame must pass CydelinFrame's
 * structure checks. After the five-byte header (three bytes and their CRC) comes one byte of
 * address lengths: the sender's digit count in the high nibble and the destination's in the low
 * one, zero when no message is addressed. The digits follow, four bits each, high nibble first,
 * the sender's and then the destination's, with one spare nibble when their count is odd; 0xA
 * stands for the digit zero, as in CydelinAddress. An addressed message goes on with two bytes of
 * format and logical channel number (the LCN is their low twelve bits), one byte giving the length
 * of the facilities, the facilities, and then the message itself up to the closing CRC: a
 * two-byte label and the rest.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>
/// One decoded CYDELIN frame. Stream, Offset, Type and Payload are null when the frame carries no
/// addressed message; Payload is the message's hex from its label on, Type.Length bytes long.
/// </summary>
public sealed record SiteRecord(string Sender, SiteStream? Stream, int? Offset, SiteType? Type, string? Payload)
{
    /// <summary>The label is the first two bytes of the message.</summary>
    public const int LabelBytes = 2;

    private const string Digits = "0123456789ABCDEF";

    /// <returns>The record, or null when the hex is not a well-formed frame with a readable sender.</returns>
    public static SiteRecord? Read(string hex)
    {
        if (hex.Length % 2 != 0 || !hex.All(char.IsAsciiHexDigit))
        {
            return null;
        }

        var frame = Convert.FromHexString(hex);
        if (!CydelinFrame.IsWellFormed(frame))
        {
            return null;
        }

        // The body lies between the header with its CRC and the closing CRC.
        var end = frame.Length - 2;
        var at = 5;
        if (at >= end)
        {
            return null;
        }

        int senderDigits = frame[at] >> 4, destinationDigits = frame[at] & 0x0F;
        at++;
        var digitBytes = (senderDigits + destinationDigits + 1) / 2;
        // A frame without a sender, or whose digits run past the body, holds no record.
        if (senderDigits == 0 || at + digitBytes > end
            || Address(frame.AsSpan(at), 0, senderDigits) is not { } sender
            || Address(frame.AsSpan(at), senderDigits, destinationDigits) is not { } destination)
        {
            return null;
        }

        at += digitBytes;
        if (destinationDigits == 0)
        {
            return new SiteRecord(sender, null, null, null, null);
        }

        // Format and LCN, then the facilities' length and the facilities: the message must still
        // hold its label after them.
        if (at + 3 > end)
        {
            return null;
        }

        var lcn = (frame[at] & 0x0F) << 8 | frame[at + 1];
        var offset = at + 3 + frame[at + 2];
        if (offset + LabelBytes > end)
        {
            return null;
        }

        var payload = hex.Substring(2 * offset, 2 * (end - offset));
        var stream = new SiteStream(sender, destination, lcn);
        return new SiteRecord(sender, stream, offset, new SiteType(stream, end - offset, payload[..(2 * LabelBytes)]), payload);
    }

    /// <summary>
    /// The digits from the given nibble on, as hex characters ('A' for zero); null when one is not
    /// a digit.
    /// </summary>
    private static string? Address(ReadOnlySpan<byte> bytes, int first, int count)
    {
        var digits = new char[count];
        for (var i = 0; i < count; i++)
        {
            var n = first + i;
            var nibble = n % 2 == 0 ? bytes[n / 2] >> 4 : bytes[n / 2] & 0x0F;
            if (nibble is 0 or > 0xA)
            {
                return null;
            }

            digits[i] = Digits[nibble];
        }

        return new string(digits);
    }
}
