/*
 * What an audio trial needs around the device: saving its journal, arming the recovery guard and
 * measuring one run. Disposed when the trial ends.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public interface IAudioTrialSession : IDisposable
{
    void Save(AudioTrialJournal journal);

    Task ArmGuardAsync(CancellationToken cancellation);

    Task<AudioTrialMeasurement> MeasureAsync(int run, AudioTrialRequest request, CancellationToken cancellation);
}
