/*
 * The new version's process as the update swap sees it: it waits a while for an early exit, kills
 * it when the hand-over is abandoned, and disposes it.
 */
namespace CYDELIN.Feeder.Core.Update;

public interface IUpdateProcess : IDisposable
{
    /// <summary>True when the process exited within <paramref name="wait"/>.</summary>
    bool WaitForExit(TimeSpan wait);

    void Kill();
}
