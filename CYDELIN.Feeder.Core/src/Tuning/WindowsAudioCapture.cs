/*
 * Records a set number of seconds of 16-bit mono 44.1 kHz PCM from a waveIn device into a wave
 * file on a worker thread, and returns how many polling passes found every buffer full.
 * RecordAsync resolves the device by name, checks its endpoint id, opens it and queues eight
 * buffers. It then runs verifySetting and starts capture through
 * AudioCaptureIdentity.StartVerified. After that it polls the buffers in ring order, writing and
 * requeuing each one the driver has filled. The finally block always resets the device, releases
 * the buffers and closes the handle, then reports the last driver error.
 */
using System.IO;
using System.Runtime.InteropServices;
namespace CYDELIN.Feeder.Core.Tuning;
public sealed record WaveInput(uint Index, string Name, string EndpointId);
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WindowsAudioCapture
{
	[DllImport("winmm.dll")] private static extern uint waveInOpen(out nint handle, uint index, ref Format format, nint callback, nint instance, uint flags);
	[DllImport("winmm.dll")] private static extern uint waveInPrepareHeader(nint handle, nint header, uint size);
	[DllImport("winmm.dll")] private static extern uint waveInUnprepareHeader(nint handle, nint header, uint size);
	[DllImport("winmm.dll")] private static extern uint waveInAddBuffer(nint handle, nint header, uint size);
	[DllImport("winmm.dll")] private static extern uint waveInStart(nint handle);
	[DllImport("winmm.dll")] private static extern uint waveInReset(nint handle);
	[DllImport("winmm.dll")] private static extern uint waveInClose(nint handle);
	[DllImport("winmm.dll")] private static extern uint waveInGetID(nint handle, out uint index);
	/// <summary>
	/// Pack 2 matches the WAVEFORMATEX layout, and Tag 1 selects PCM.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)] private struct Format { public ushort Tag, Channels; public uint Rate, ByteRate; public ushort Align, Bits, Extra; }
	/// <summary>
	/// Mirrors WAVEHDR; bit 1 of Flags is set once the driver has finished filling the buffer.
	/// </summary>
	private struct Header { public nint Data; public uint Length, Recorded; public nuint User; public uint Flags, Loops; public nint Next; public nuint Reserved; }
	private static void Check(uint result) { if (result != 0) throw new IOException($"Audio capture driver returned {result}."); }
	public static Task<long> RecordAsync(string endpointId, string name, string path, int seconds, Action verifySetting, CancellationToken cancellation) => Task.Run(() =>
	{
		if (seconds is < 1 or > 120) throw new ArgumentOutOfRangeException(nameof(seconds));
		var input = WindowsAudioEndpoint.Resolve(name);
		if (input.EndpointId != endpointId) throw new IOException("The selected input's endpoint identity changed.");
		nint handle = 0;
		var format = new Format { Tag = 1, Channels = 1, Rate = 44100, ByteRate = 44100 * 2, Align = 2, Bits = 16 };
		Check(waveInOpen(out handle, input.Index, ref format, 0, 0, 0));
		var buffers = new List<(nint Data, nint Header, bool Prepared)>();
		var size = (uint)Marshal.SizeOf<Header>();
		WaveInput Opened()
		{
			Check(waveInGetID(handle, out var index));
			return WindowsAudioEndpoint.Inputs().SingleOrDefault(candidate => candidate.Index == index) ?? throw new IOException("The opened audio input is no longer identifiable.");
		}
		try
		{
			using var wav = new PcmWaveWriter(path);
			for (var i = 0; i < 8; i++)
			{
				// Each buffer holds 4410 16-bit samples, which is 0.1 s at 44.1 kHz.
				var data = Marshal.AllocHGlobal(4410 * 2);
				var header = Marshal.AllocHGlobal((int)size);
				// The entry is added before preparing and marked prepared after, so finally knows
				// which headers to unprepare if a call throws.
				buffers.Add((data, header, false));
				Marshal.StructureToPtr(new Header { Data = data, Length = 4410 * 2 }, header, false);
				Check(waveInPrepareHeader(handle, header, size));
				buffers[i] = (data, header, true);
				Check(waveInAddBuffer(handle, header, size));
			}
			verifySetting();
			AudioCaptureIdentity.StartVerified(endpointId, name, Opened, () => Check(waveInStart(handle)));
			var started = System.Diagnostics.Stopwatch.StartNew();
			var lastBuffer = TimeSpan.Zero;
			long samples = 0, overflows = 0;
			var current = 0;
			var pcm = new short[4410];
			while (samples < seconds * 44100L)
			{
				cancellation.ThrowIfCancellationRequested();
				// Fails when capture runs more than 10 s past its length or no buffer arrives for
				// 5 s.
				if (started.Elapsed.TotalSeconds > seconds + 10 || started.Elapsed - lastBuffer > TimeSpan.FromSeconds(5)) throw new IOException("Audio input stopped delivering samples.");
				// Counts passes in which all eight buffers are done and none is queued for the
				// driver.
				if (buffers.Count(candidate => (Marshal.PtrToStructure<Header>(candidate.Header).Flags & 1u) != 0) == buffers.Count) overflows++;
				var (dataPointer, headerPointer, prepared) = buffers[current];
				var buffer = Marshal.PtrToStructure<Header>(headerPointer);
				if ((buffer.Flags & 1u) == 0) { Thread.Sleep(5); continue; }
				// Ensures the recorded data is read only after the done flag has been seen.
				Thread.MemoryBarrier();
				var bytes = buffer.Recorded;
				// 8820 bytes is the full buffer, so a larger or odd length cannot be whole 16-bit
				// samples.
				if (bytes > 8820 || bytes == 0 || bytes % 2 != 0) throw new IOException("Invalid audio buffer length.");
				verifySetting();
				// The last buffer is cut so that exactly seconds times 44100 samples are written.
				var frames = (int)Math.Min(bytes / 2U, seconds * 44100L - samples);
				Marshal.Copy(dataPointer, pcm, 0, frames);
				wav.Write(pcm.AsSpan(0, frames));
				samples += frames;
				lastBuffer = started.Elapsed;
				Check(waveInAddBuffer(handle, headerPointer, size));
				current = (current + 1) % buffers.Count;
			}
			// The device identity is checked again after recording, with nothing to start.
			AudioCaptureIdentity.StartVerified(endpointId, name, Opened, () => { });
			return overflows;
		}
		finally
		{
			var cleanup = waveInReset(handle);
			foreach (var buffer in buffers)
			{
				// A buffer whose unprepare fails is not freed, and that error becomes the reported
				// result.
				var result = buffer.Prepared ? waveInUnprepareHeader(handle, buffer.Header, size) : 0;
				if (result == 0) { Marshal.FreeHGlobal(buffer.Header); Marshal.FreeHGlobal(buffer.Data); }
				else cleanup = result;
			}
			var closed = waveInClose(handle);
			if (closed != 0) cleanup = closed;
			Check(cleanup);
		}
	}, cancellation);
}
