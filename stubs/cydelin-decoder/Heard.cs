/*
 * Stand-in decoder: what the radio "hears". Reads the stand-in's input text files
 * ("<seconds> <hex> [channel] [protocol]" per line), applies the frame checks a real decoder's
 * output would pass (CydelinFrame's structure and CRCs; a Genisys wire frame's CRC), and writes
 * the protocol lines on stdout, one JSON object per line, flushed per line.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace CydelinDecoderStandIn;

/// <summary>One transmission in the input: when it is heard, its bytes, its channel and protocol.</summary>
public sealed record Heard(double Seconds, byte[] Bytes, int? Channel, string Protocol, bool Valid)
{
    public string Hex => Convert.ToHexString(Bytes);

    /// <summary>The bit rate the stand-in assumes for the time a frame takes on the air.</summary>
    public const int BitsPerSecond = 4800;

    /// <summary>Each line of an input file that is not blank or a '#' comment, with its line number, split at white space.</summary>
    public static IEnumerable<(int Number, string[] Parts)> Fields(string path)
    {
        var number = 0;
        foreach (var raw in File.ReadLines(path))
        {
            number++;
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            yield return (number, line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }
    }

    public static IReadOnlyList<Heard> Read(string path)
    {
        var list = new List<Heard>();
        foreach (var (number, parts) in Fields(path))
        {
            if (parts.Length < 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                || seconds < 0 || parts[1].Length % 2 != 0 || !parts[1].All(char.IsAsciiHexDigit))
                throw new UsageException($"{path}:{number}: not '<seconds> <hex> [channel] [protocol]'");
            int? channel = null;
            var protocol = "cydelin";
            foreach (var extra in parts.Skip(2))
            {
                if (int.TryParse(extra, NumberStyles.None, CultureInfo.InvariantCulture, out var c) && c is >= 1 and <= 10) channel = c;
                else if (extra is "cydelin" or "ares" or "genisys") protocol = extra;
                else throw new UsageException($"{path}:{number}: '{extra}' is neither a channel 1..10 nor a protocol");
            }
            var bytes = Convert.FromHexString(parts[1]);
            list.Add(new Heard(seconds, bytes, channel, protocol,
                protocol == "genisys" ? Genisys.IsValidWire(bytes) : IsWellFormed(bytes)));
        }
        // Heard in time order whatever order the file lists them in.
        return [.. list.OrderBy(h => h.Seconds)];
    }

    /// <summary>The feeder's CydelinFrame rules: length, header pattern, bit length and two CRC residues.</summary>
    public static bool IsWellFormed(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 7 || frame[2] is < 1 or > 41) return false;
        var expected = (frame[0] == 0 && frame[1] == 0xb8 && frame[2] == 4) || (frame[0] != 0 && frame[1] < 60);
        return expected && frame.Length * 8 == frame[2] * 60 - frame[1]
            && Crc(frame[..5]) == 0xf0b8 && Crc(frame[5..]) == 0xf0b8;
    }

    static int Crc(ReadOnlySpan<byte> data)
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

/// <summary>Genisys wire frames: F1..F3 header, station, pairs, CRC (reflected 0xA001, init 0), F6.</summary>
public static class Genisys
{
    public static ushort Crc(byte header, ReadOnlySpan<byte> stationAndPairs)
    {
        ushort crc = header;
        for (var token = -1; token < stationAndPairs.Length; token++)
        {
            if (token >= 0) crc ^= stationAndPairs[token];
            for (var bit = 0; bit < 8; bit++) crc = (ushort)((crc >> 1) ^ ((crc & 1) != 0 ? 0xA001 : 0));
        }
        return crc;
    }

    /// <summary>Why a wire candidate is refused, or null when it is a whole frame.</summary>
    public static string? Problem(ReadOnlySpan<byte> wire)
    {
        if (wire.Length < 3 || wire[0] is < 0xF1 or > 0xF3 || wire[^1] != 0xF6) return "shape";
        if (Unescape(wire) is not { } frame) return "escape";
        var body = frame.AsSpan(1, frame.Length - 2);
        if (wire[0] == 0xF1) return body.Length == 1 ? null : "body";
        if (body.Length < 3 || (body.Length - 3) % 2 != 0) return "body";
        return Crc(wire[0], body[..^2]) == (body[^2] | body[^1] << 8) ? null : "crc";
    }

    public static bool IsValidWire(ReadOnlySpan<byte> wire) => Problem(wire) is null;

    /// <summary>The frame as sent less its line escaping (F0 then a nibble stands for F0 to FF), or null for a bad escape.</summary>
    public static byte[]? Unescape(ReadOnlySpan<byte> wire)
    {
        var frame = new List<byte> { wire[0] };
        for (var i = 1; i < wire.Length - 1; i++)
        {
            if (wire[i] != 0xF0) { frame.Add(wire[i]); continue; }
            if (i + 2 >= wire.Length || wire[i + 1] > 0x0F) return null;
            frame.Add((byte)(0xF0 | wire[++i]));
        }
        frame.Add(wire[^1]);
        return [.. frame];
    }
}

/// <summary>stdout: one JSON object per LF-terminated line, flushed at once.</summary>
public static class Out
{
    static readonly object Gate = new();
    static readonly Stream Stdout = Console.OpenStandardOutput();

    public static void Line(JsonObject record)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(record.ToJsonString() + "\n");
        lock (Gate)
        {
            Stdout.Write(bytes);
            Stdout.Flush();
        }
    }

    public static string Utc(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>SHA-256 of this program's own executable file, as 64 lowercase hex digits.</summary>
    public static string? OwnSha256()
    {
        if (Environment.ProcessPath is not { } path || !File.Exists(path)) return null;
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }
}

/// <summary>stdin: EOF means stop; command lines (field mode only) are noted on stderr.</summary>
public sealed class StdinWatch
{
    readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task Closed => _closed.Task;

    public StdinWatch()
    {
        var thread = new Thread(() =>
        {
            try
            {
                using var reader = new StreamReader(Console.OpenStandardInput());
                while (reader.ReadLine() is { } line)
                    if (line.Length > 0) Console.Error.WriteLine("stand-in: stdin command ignored (no live gain control here): " + line);
            }
            catch (IOException) { }
            _closed.TrySetResult();
        }) { IsBackground = true, Name = "stdin" };
        thread.Start();
    }
}
