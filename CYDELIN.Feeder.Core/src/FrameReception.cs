/*
 * Copies a received frame's sample range, epoch, corrected-symbol count, and packet and RF quality
 * results or their errors into a record that carries no payload bytes.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>
/// Payload-free metadata for a received frame.
/// </summary>
public sealed record FrameReception(
    double StartSample, double EndSample, long Epoch,
    long? CorrectedSymbols, CydelinPacketQuality? Quality, string? QualityError,
    int? AudioLevel = null, RfFrameQuality? Rf = null, string? RfError = null)
{
    public static FrameReception From(FrameMessage frame) => new(
        frame.StartSample, frame.EndSample, frame.Epoch, frame.CorrectedSymbols,
        frame.Quality, frame.QualityError, frame.AudioLevel, frame.Rf, frame.RfError);
}
