/*
 * Starts the decoder child: the process with its redirected pipes and, on Windows, the
 * memory-capped kill-on-close job object it is placed in.
 */
namespace CYDELIN.Feeder.Core;

public sealed partial class DecoderProcess
{
    /// <summary>
    /// Starts the decoder for <paramref name="launch"/>; <paramref name="assign"/> places it in the
    /// job object (null for the default assignment).
    /// </summary>
    internal static IDecoderProcess Start(DecoderLaunch launch, JobAssigner? assign) =>
        throw new NotImplementedException();
}
