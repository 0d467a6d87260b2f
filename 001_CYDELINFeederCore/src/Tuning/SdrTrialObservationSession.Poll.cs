/*
 * Moves the trial's observations along: drains the observation results into rows and settles them.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed partial class SdrTrialObservationSession
{
    /// <summary>Takes the observation results ready at <paramref name="now"/> and settles the rows they complete.</summary>
    void Poll(TimeSpan now) => throw new NotImplementedException();
}
