/*
 * Runs the start action once, on the first timer tick at which the listing check reports a match;
 * the first check comes only after one full period, and the loop ends quietly on cancellation.
 */
namespace CYDELIN.Feeder.Core;

// Checks a listing on every period tick and starts once it reports a match.
public static class AutoStartWaiter
{
  public static readonly System.TimeSpan Period = System.TimeSpan.FromSeconds(10);

  public static async System.Threading.Tasks.Task RunAsync(System.TimeProvider time, System.TimeSpan period,
    System.Func<System.Threading.Tasks.Task<bool>> listed, System.Func<System.Threading.Tasks.Task> start,
    System.Threading.CancellationToken cancel)
  {
    using var timer = new System.Threading.PeriodicTimer(period, time);
    try
    {
      while (await timer.WaitForNextTickAsync(cancel))
      {
        var found = false;
        // A failing check counts as not listed and is tried again on the next tick.
        try { found = await listed(); }
        catch (System.Exception) { }
        // A match that arrives after cancellation must not start anything.
        if (!found || cancel.IsCancellationRequested) continue;
        await start();
        return;
      }
    }
    catch (System.OperationCanceledException) when (cancel.IsCancellationRequested) { }
  }
}
