/*
 * The frame reader of the decoder protocol: builds a FrameMessage from one "frame" line.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

public static partial class DecoderProtocol
{
	/// <summary>Reads one <c>frame</c> line into its message.</summary>
	private static FrameMessage ParseFrame(JsonElement root)
	{
		// The required fields are strict; the optional ones are read only where the key holds a
		// value, so an absent or null key leaves the default.
		var frame = new FrameMessage(
			Hex(root, "hex"), Str(root, "source"), Num(root, "start_sample"), Num(root, "end_sample"),
			Int(root, "epoch"), Str(root, "utc"), IntOrNull(root, "corrected_symbols"),
			Optional(root, "protocol") ? Str(root, "protocol") : "cydelin",
			Optional(root, "channel") ? Channel(root) : null,
			AudioLevel: Optional(root, "audio_level") ? Int32(root, "audio_level") : null,
			ReceiverPath: Optional(root, "receiver_path") ? ReceiverName(root) : null,
			GainTrial: Optional(root, "gain_trial") ? ParseGainTrialTag(Obj(root, "gain_trial")) : null);
		if (frame.Protocol is not ("cydelin" or "ares" or "genisys"))
			throw new FormatException("protocol is not cydelin, ares or genisys");
		// A quality or RF block that cannot be read keeps the frame and carries the reason instead.
		if (Optional(root, "quality"))
		{
			try { frame = frame with { Quality = CydelinPacketQuality.Read(Prop(root, "quality"), frame) }; }
			catch (Exception e) when (e is FormatException or InvalidOperationException) { frame = frame with { QualityError = e.Message }; }
		}
		if (Optional(root, "rf"))
		{
			try { frame = frame with { Rf = RfFrameQuality.Read(Prop(root, "rf"), frame) }; }
			catch (Exception e) when (e is FormatException or InvalidOperationException) { frame = frame with { RfError = e.Message }; }
		}
		return frame;
	}
}
