/*
 * Publishes the trial's view after each event: the state's view with its provisional scores.
 */
namespace CYDELIN.Feeder.Core.Tuning;

internal sealed partial class GainTrialLifecycle
{
    /// <summary>Sets the published view from the state; <paramref name="tick"/> is true after a timer tick.</summary>
    private void Publish(bool tick) => throw new NotImplementedException();
}
