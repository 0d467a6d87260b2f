/*
 * Records one audio device's current volume, mute state, adjustable dB range, step and channel
 * count.
 */
namespace CYDELIN.Feeder.Core.Tuning;

public sealed record AudioEndpointSetting(
    string EndpointId,
    string DeviceName,
    double Db,
    double Scalar,
    bool Muted,
    double MinimumDb,
    double MaximumDb,
    double IncrementDb,
    int Channels,
    bool HardwareVolume
);
