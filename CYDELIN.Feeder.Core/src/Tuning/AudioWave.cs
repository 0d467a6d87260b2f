/*
 * Checks that a RIFF/WAVE recording is PCM16 mono at 44,100 Hz by walking its chunks for the
 * format and data sections. It then streams the samples in 0.1 s blocks. For samples past the
 * skipped lead-in it accumulates power, peak, clipped and near-clip counts and feeds activity
 * detection. It can also write every sample, lead-in included, as an unsigned 8-bit copy at
 * doubled gain.
 */
using System.Text;

namespace CYDELIN.Feeder.Core.Tuning;

public static class AudioWave
{
    public static AudioTrialMeasurement Analyze(string path, int skipSeconds = 0, string? rawOutput = null)
    {
        if (skipSeconds is < 0 or > 60) throw new ArgumentOutOfRangeException(nameof(skipSeconds));
        using var source = File.OpenRead(path);
        using var reader = new BinaryReader(source);
        if (source.Length < 44 || !reader.ReadBytes(4).AsSpan().SequenceEqual("RIFF"u8)) throw new InvalidDataException("Not a PCM WAV recording.");
        // The RIFF size field excludes its own 8-byte header, so adding 8 gives the whole file
        // length, which must fit in the bytes present.
        long file = reader.ReadUInt32() + 8;
        if (file > source.Length || !reader.ReadBytes(4).AsSpan().SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Truncated WAV recording.");
        bool format = false; long data = 0, dataBytes = 0;
        while (source.Position + 8 <= file)
        {
            string id = Encoding.ASCII.GetString(reader.ReadBytes(4)); uint size = reader.ReadUInt32();
            long at = source.Position;
            if (at + size > file) throw new InvalidDataException("Truncated WAV chunk.");
            if (id == "fmt ")
            {
                // Fields are read in header order: PCM format tag 1, one channel, 44,100 Hz, byte
                // rate 88,200 (44,100 × 2), block align 2, 16 bits.
                if (format || size < 16 || reader.ReadUInt16() != 1 || reader.ReadUInt16() != 1
                    || reader.ReadUInt32() != 44_100 || reader.ReadUInt32() != 88_200 || reader.ReadUInt16() != 2 || reader.ReadUInt16() != 16)
                    throw new InvalidDataException("Tune requires PCM16 mono at 44,100 Hz.");
                format = true;
            }
            if (id == "data")
            {
                // 88,200 bytes per second × 600 caps the data at ten minutes of audio.
                if (data != 0 || size % 2 != 0 || size > 88_200 /*bytes*/ * 600) throw new InvalidDataException("Invalid or excessive WAV sample data.");
                data = at;
                dataBytes = size;
            }
            // Chunks are padded to even length, so an odd size skips one extra byte; seeking also
            // skips any format fields not read.
            source.Position = at + size + size % 2;
        }
        // At least the lead-in must exist: skipping 5 s needs 220,500 samples.
        if (!format || data == 0 || dataBytes / 2 < skipSeconds * 44_100L) throw new InvalidDataException("No complete scored WAV interval.");
        source.Position = data;
        using var raw = rawOutput is null ? null : new FileStream(rawOutput, FileMode.CreateNew, FileAccess.Write);
        var activity = new AudioActivityDetector(44_100);
        long count = 0, sum = 0, clipped = 0, nearClip = 0, scored = dataBytes / 2; int peak = 0;
        // 4,410 samples is one tenth of a second.
        var pcm = new short[4_410]; var eightBit = new byte[4_410];
        for (long blockStart = 0; blockStart < scored; blockStart += pcm.Length)
        {
            int read = (int)Math.Min(pcm.Length, scored - blockStart);
            for (int i = 0; i < read; i++)
            {
                short sample = reader.ReadInt16(); pcm[i] = sample;
                // Doubles the sample with saturation, shifts to unsigned and keeps the high byte:
                // 1,000 becomes 34,768 and then 135.
                eightBit[i] = (byte)((Math.Clamp(sample * 2, short.MinValue, short.MaxValue) + 32768) >> 8);
                if (blockStart + i < skipSeconds * 44_100L) continue;
                count++; sum += sample * (long)sample; peak = Math.Max(peak, Math.Abs((int)sample));
                if (sample is short.MaxValue or short.MinValue) clipped++;
                // Near-clip means beyond half of full scale.
                if (sample is > 16_383 or < -16_384) nearClip++;
            }
            raw?.Write(eightBit, 0, read);
            // Lead-in samples inside this block are excluded from detection: with a 1 s skip, the
            // block at 0 skips all 4,410, and the block at 44,100 skips none.
            int silent = (int)Math.Clamp(skipSeconds * 44_100L - blockStart, 0, read);
            activity.Push(pcm.AsSpan(silent, read - silent));
        }
        // The denominator is 32,768², giving mean power in dBFS. The peak is also measured against
        // 32,768, so 16,384 gives about −6 dB. Both are null on zero to avoid taking the log of
        // zero.
        return new AudioTrialMeasurement(path, count, 0, activity.Finish(),
            sum == 0 ? null : 10 * Math.Log10((double)sum / count / 1_073_741_824.0),
            peak == 0 ? null : 20 * Math.Log10(peak / 32_768.0), clipped, nearClip,
            null, AudioTrialReplay.Hash(path), SettlingSeconds: skipSeconds);
    }
}
