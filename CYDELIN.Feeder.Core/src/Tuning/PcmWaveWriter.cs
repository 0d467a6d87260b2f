/*
 * Writes a mono, 16-bit, 44.1 kHz PCM WAVE file as samples arrive. A 44-byte placeholder header is
 * written first, samples are appended as little-endian values in chunks, and on dispose the real
 * header is written over the placeholder using the final data length. Dispose must run for the
 * file to be valid.
 */
using System.Buffers.Binary;
using System.Text;

namespace CYDELIN.Feeder.Core.Tuning;

/// Streams 44.1 kHz signed 16-bit mono WAVE data without retaining audio.
public sealed class PcmWaveWriter : IDisposable {
    readonly FileStream _file;
    bool _closed;

    public PcmWaveWriter(string path) {
        // CreateNew refuses to overwrite an existing recording. Read sharing lets other readers
        // open the file while it is being written.
        _file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        _file.Write(new byte[44]);
    }

    public void Write(ReadOnlySpan<short> samples) {
        if (_closed) throw new ObjectDisposedException(nameof(PcmWaveWriter));
        // The limit is 44 header bytes plus 600 s × 88200 bytes/s = 52,920,044. The whole chunk is
        // refused before any of it is written.
        if (_file.Length + (long)samples.Length * 2 > 52_920_044)
            throw new IOException("Recording exceeds the ten-minute per-file bound.");
        // The stack buffer holds 4410 samples, 0.1 s of audio, so writes of any size use fixed
        // memory.
        Span<byte> buffer = stackalloc byte[4410 * sizeof(short)];
        while (!samples.IsEmpty) {
            int count = Math.Min(samples.Length, buffer.Length / sizeof(short));
            for (int i = 0; i < count; i++) BinaryPrimitives.WriteInt16LittleEndian(buffer[(i * 2)..], samples[i]);
            _file.Write(buffer[..(count * 2)]);
            samples = samples[count..];
        }
    }

    public void Dispose() {
        if (_closed) return;
        _closed = true;
        try {
            // checked turns a data length too large for the header's 32-bit field into an
            // exception instead of a wrapped size.
            uint payload = checked((uint)(_file.Length - 44));
            _file.Position = 0;
            using var header = new BinaryWriter(_file, Encoding.ASCII, true);
            header.Write("RIFF"u8);
            // RIFF chunk size is the data length plus the 36 header bytes that follow this field.
            header.Write(payload + 36);
            header.Write("WAVEfmt "u8);
            header.Write(16u);
            header.Write((ushort)1);
            header.Write((ushort)1);
            header.Write((uint)44100);
            // Byte rate 88200 = 44100 samples × 2 bytes. The next field, block align 2, is one
            // 16-bit mono sample.
            header.Write((uint)88200);
            header.Write((ushort)2);
            header.Write((ushort)16);
            header.Write("data"u8);
            header.Write(payload);
            header.Flush();
            _file.Flush(true);
        } finally { _file.Dispose(); }
    }
}
