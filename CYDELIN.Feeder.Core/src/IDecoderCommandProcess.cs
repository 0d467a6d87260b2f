/*
 * A decoder child that also takes binary commands on its standard input, as the live SDR
 * comparison needs.
 */
namespace CYDELIN.Feeder.Core;

public interface IDecoderCommandProcess : IDecoderProcess
{
    /// <summary>The feeder-to-child command pipe.</summary>
    Stream CommandInput { get; }
}
