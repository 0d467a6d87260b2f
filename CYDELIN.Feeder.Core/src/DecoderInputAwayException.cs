/*
 * Defines a distinct exception type so callers can catch a revoked input lease on its own, while
 * handlers for InvalidOperationException still catch it.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>
/// The hub reported that the shared receiver input left the frontend before
/// any sample was decoded. With a shared hub this is a normal lease
/// revocation — another client took the input — so it is not a hard
/// decoder fault.
/// </summary>
public sealed class DecoderInputAwayException : InvalidOperationException
{
    public DecoderInputAwayException(string message)
        : base(message)
    {
    }
}
