/*
 * The recording endpoint an audio trial changes and restores: it reads the current setting, sets
 * a level in dB and puts back an exact volume scalar.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public interface IAudioTrialDevice
{
    AudioEndpointSetting Read();

    void SetDb(double decibels);

    void RestoreScalar(double scalar);
}
