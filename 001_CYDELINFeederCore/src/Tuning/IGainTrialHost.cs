/*
 * What the gain trial may see and do of the feeder service: its settings, clock and folder, the
 * decoder it runs, the receiver it reads, and the steps it asks for (reports, restarts, barriers,
 * the known senders, the site memory and settings changes).
 */
namespace CYDELIN.Feeder.Core.Tuning;

internal interface IGainTrialHost
{
    CydelinFeederConfig Config { get; }
    TimeProvider Time { get; }
    string Folder { get; }
    bool FieldRuntime { get; }
    /// <summary>CPU time and memory of a process by id, or null when unknown.</summary>
    Func<int, (TimeSpan Cpu, long WorkingSet)?>? Sampler { get; }
    /// <summary>The running decoder process and its launch, if any.</summary>
    (int Pid, long Launch)? DecoderProcess { get; }
    int EvidenceQueue { get; }
    TimeSpan? TrialLength { get; }
    /// <summary>The service is stopping: after this, no change may be saved.</summary>
    bool WritesClosed { get; }
    ReceiverReading Receiver { get; }
    void Report(string line);
    void Restart(string why, Func<LaunchRecord, bool> needed, Action? done, bool revive);
    bool Admit(Action barrier);
    Task<(IReadOnlyList<string> Senders, string? Problem)> KnownSendersNow();
    Task<SiteMemory>? SiteMemory { get; }
    string? ChangeSettings(Action<CydelinFeederConfig> change, Func<string?>? verify);
}
