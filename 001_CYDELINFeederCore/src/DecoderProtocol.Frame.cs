/*
 * The frame reader of the decoder protocol: builds a FrameMessage from one "frame" line.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

public static partial class DecoderProtocol
{
	/// <summary>Reads one <c>frame</c> line into its message.</summary>
	private static FrameMessage ParseFrame(JsonElement root) => throw new NotImplementedException();
}
