namespace CYDELIN.Feeder.Core.Update;

/// <summary>
/// An update that did not happen, with the reason in words an operator can act on.
/// </summary>
public sealed class UpdateException(string message, bool rolledBack = true) : Exception(message)
{
    /// <summary>Whether the failed update was rolled back.</summary>
    public bool RolledBack { get; } = rolledBack;
}

/// <summary>
/// What the detached relaunch was told about the transaction that produced it.
/// </summary>
/// <param name="Line">The line it writes behind its own output, or none when there is nothing for the window to say.</param>
/// <param name="Relaunch">Whether there was a feeder to bring back when it finished.</param>
/// <param name="Resume">Whether the feeder being brought back was running an update stream.</param>
public readonly record struct UpdateStart(string? Line, bool Relaunch, bool Resume)
{
    /// <summary>Advice rather than a verdict, when set, and is listed as owed rather than done.</summary>
    public bool Owed { get; init; }
}
