namespace CYDELIN.Feeder.Core;

/// <summary>Snapshot of one decoder's state.</summary>
public sealed record DecoderStatus(
    DecoderState State,
    int Restarts,
    int? LastExitCode,
    HelloMessage? Hello,
    StatusMessage? Status,
    long? PeakMemoryBytes = null,
    RecordingStatus? FinalRecording = null,
    GenisysHelloMessage? NativeHello = null,
    GenisysStatusMessage? NativeStatus = null,
    string? NativeFault = null);

/// <summary>Snapshot of one uplink.</summary>
public sealed record UplinkStatus(string Label, string Id, UplinkState State, int Queued = 0, string? Aggregator = null, int Retries = 0);
