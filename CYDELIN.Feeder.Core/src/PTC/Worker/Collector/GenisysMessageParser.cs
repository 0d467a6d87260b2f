/*
 * Checks a relay datagram's outer envelope and then its inner Genisys body, and either builds a
 * GenisysFrame or reports one GenisysParseError. TryParseRelay checks the size limits, the 'g'
 * marker, the nine ASCII-digit relay address, the length byte and the 0xF6 terminator. It then
 * passes the header and the bytes between header and terminator to TryParseBody. TryParseBody
 * classifies the header, checks the body shape and the CRC, and builds the pairs and a normalized
 * copy. TryParseWire takes a message as sent on the line (F1-F3 header, escaped body, F6), removes
 * the escaping and hands the body to TryParseBody. Nothing is shared between calls. On any failure
 * the frame is null.
 */
using System;
using System.Collections.Immutable;
using System.Text;

namespace PTC.Worker.Collector;

public readonly record struct GenisysPair(byte Address, byte Value);

public sealed record GenisysFrame(
    byte OriginalHeader,
    GenisysMessageKind Kind,
    byte Station,
    string RelayAddress,
    ImmutableArray<GenisysPair> Pairs,
    ImmutableArray<byte> NormalizedMessage,
    GenisysChecksumStatus Checksum);

public static class GenisysMessageParser
{
    public static bool TryParseRelay(
        ReadOnlySpan<byte> datagram,
        GenisysRelayProfile profile,
        out GenisysFrame? frame,
        out GenisysParseError error)
    {
        // 266 is the 11 envelope bytes plus 255, so the count compared with the length byte always
        // fits in a byte.
        const int maxFrameBytes = 266;
        frame = null;
        error = GenisysParseError.None;

        if (profile != GenisysRelayProfile.ObservedTexas)
        {
            error = GenisysParseError.UnsupportedRelayProfile;
            return false;
        }
        if (datagram.Length > maxFrameBytes)
        {
            error = GenisysParseError.FrameTooLarge;
            return false;
        }
        // The smallest datagram is the 11-byte envelope plus a header and a terminator. At 13
        // bytes the body is empty, so TryParseBody still rejects it.
        if (datagram.Length < 11 + 2)
        {
            error = GenisysParseError.InvalidLength;
            return false;
        }
        if (datagram[0] != (byte)'g')
        {
            error = GenisysParseError.InvalidEnvelope;
            return false;
        }
        for (var i = 1; i <= 9; i++)
        {
            if (datagram[i] is < (byte)'0' or > (byte)'9')
            {
                error = GenisysParseError.InvalidEnvelope;
                return false;
            }
        }
        // Byte 10 counts every byte after it, including header and terminator. For example, a
        // 20-byte datagram needs 9 there.
        if (datagram[10] != datagram.Length - 11)
        {
            error = GenisysParseError.InvalidLength;
            return false;
        }
        if (datagram[^1] != 0xF6)
        {
            error = GenisysParseError.MissingTerminator;
            return false;
        }

        var originalHeader = datagram[11];
        // A 0xFC header is parsed, classified and CRC-checked as 0xF3, so it yields Checkback.
        // OriginalHeader still records 0xFC.
        var effectiveHeader = originalHeader == 0xFC ? (byte)0xF3 : originalHeader;
        var relayAddress = Encoding.ASCII.GetString(datagram.Slice(1, 9));
        return TryParseBody(
            originalHeader,
            effectiveHeader,
            datagram.Slice(12, datagram.Length - 13),
            relayAddress,
            out frame,
            out error);
    }

    /// <summary>
    /// Parses one message as it travels on the Genisys line: an F1, F2 or F3 header, the body
    /// with every byte from F0 up sent as F0 followed by its low nibble, and the F6 terminator.
    /// The wire carries no relay address, so the frame's is empty.
    /// </summary>
    public static bool TryParseWire(
        ReadOnlySpan<byte> wire,
        out GenisysFrame? frame,
        out GenisysParseError error)
    {
        // 512 bytes leave room for a fully escaped body as large as a relay can carry.
        const int maxWireBytes = 512;
        frame = null;
        error = GenisysParseError.None;

        if (wire.Length > maxWireBytes)
        {
            error = GenisysParseError.FrameTooLarge;
            return false;
        }
        // Header, at least the station, and the terminator.
        if (wire.Length < 3)
        {
            error = GenisysParseError.InvalidLength;
            return false;
        }
        if (wire[0] is < 0xF1 or > 0xF3)
        {
            error = GenisysParseError.UnsupportedHeader;
            return false;
        }
        if (wire[^1] != 0xF6)
        {
            error = GenisysParseError.MissingTerminator;
            return false;
        }

        var escaped = wire[1..^1];
        var body = new byte[escaped.Length];
        var length = 0;
        for (var i = 0; i < escaped.Length; i++)
        {
            var value = escaped[i];
            if (value == 0xF0)
            {
                // The escape must be followed by a nibble: F0 00 stands for F0, F0 0F for FF.
                if (i + 1 >= escaped.Length || escaped[i + 1] > 0x0F)
                {
                    error = GenisysParseError.InvalidEnvelope;
                    return false;
                }
                value = (byte)(0xF0 | escaped[++i]);
            }
            else if (value > 0xF0)
            {
                // Any other control byte inside the body means the framing is broken.
                error = GenisysParseError.InvalidEnvelope;
                return false;
            }
            body[length++] = value;
        }

        return TryParseBody(
            wire[0],
            wire[0],
            body.AsSpan(0, length),
            "",
            out frame,
            out error);
    }

    private static bool TryParseBody(
        byte originalHeader,
        byte effectiveHeader,
        ReadOnlySpan<byte> decodedBody,
        string relayAddress,
        out GenisysFrame? frame,
        out GenisysParseError error)
    {
        frame = null;
        error = GenisysParseError.None;

        var kind = effectiveHeader switch
        {
            0xF1 => GenisysMessageKind.Acknowledgement,
            0xF2 => GenisysMessageKind.Indication,
            0xF3 => GenisysMessageKind.Checkback,
            0xFC => GenisysMessageKind.Control,
            _ => (GenisysMessageKind?)null,
        };
        if (kind is null)
        {
            error = GenisysParseError.UnsupportedHeader;
            return false;
        }

        var isAcknowledgement = kind == GenisysMessageKind.Acknowledgement;
        // An acknowledgement body is exactly the station byte. Other bodies are station, pairs,
        // then two CRC bytes, so after removing 3 bytes an even count must remain. For example, 7
        // bytes gives 2 pairs, while 6 is rejected.
        var minimumBodyBytes = 1 + (isAcknowledgement ? 0 : 2);
        var bodyValid = isAcknowledgement
            ? decodedBody.Length == minimumBodyBytes
            : decodedBody.Length >= minimumBodyBytes && (decodedBody.Length - 3) % 2 == 0;
        if (!bodyValid)
        {
            error = GenisysParseError.InvalidBody;
            return false;
        }

        var pairCount = isAcknowledgement ? 0 : (decodedBody.Length - 3) / 2;
        if (!isAcknowledgement)
        {
            // The CRC is read low byte first from the last two body bytes.
            var presentedCrc = (ushort)(
                decodedBody[^2] | (decodedBody[^1] << 8));
            // The CRC covers the effective header, the station and the pairs, but not the CRC
            // bytes themselves.
            var computedCrc = ComputeCrc(
                effectiveHeader,
                decodedBody[..^2]);
            if (computedCrc != presentedCrc)
            {
                error = GenisysParseError.InvalidCrc;
                return false;
            }
        }

        // The capacity is the exact final count, which MoveToImmutable requires.
        var pairs = ImmutableArray.CreateBuilder<GenisysPair>(pairCount);
        for (var i = 0; i < pairCount; i++)
        {
            pairs.Add(new GenisysPair(
                decodedBody[1 + i * 2],
                decodedBody[2 + i * 2]));
        }

        // The normalized message is the effective header, the whole body including CRC, and the
        // terminator, hence two extra bytes.
        var normalized = ImmutableArray.CreateBuilder<byte>(decodedBody.Length + 2);
        normalized.Add(effectiveHeader);
        normalized.AddRange(decodedBody);
        normalized.Add(0xF6);

        frame = new GenisysFrame(
            originalHeader,
            kind.Value,
            decodedBody[0],
            relayAddress,
            pairs.MoveToImmutable(),
            normalized.MoveToImmutable(),
            isAcknowledgement
                ? GenisysChecksumStatus.AbsentOnAcknowledgement
                : GenisysChecksumStatus.Verified);
        return true;
    }

    /// <summary>
    /// This is a reflected CRC-16 with polynomial 0xA001, starting at zero with no final XOR. Token
    /// -1 feeds the header byte before the body bytes.
    /// </summary>
    private static ushort ComputeCrc(byte header, ReadOnlySpan<byte> stationAndPairs)
    {
        ushort crc = 0;
        for (var token = -1; token < stationAndPairs.Length; token++)
        {
            crc ^= token < 0 ? header : stationAndPairs[token];
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (ushort)((crc >> 1) ^ ((crc & 1) != 0 ? 0xA001 : 0));
            }
        }
        return crc;
    }
}
