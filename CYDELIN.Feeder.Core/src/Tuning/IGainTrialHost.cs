/*
 * What a gain trial may see and do of the service that runs it: the settings, the clock, the
 * folder, the decoder's process and receiver, the packet queue's barrier, the site memory, and the
 * settings and restart requests. FeederService.TrialHost implements it; a test may hand in its own.
 */
namespace CYDELIN.Feeder.Core.Tuning;

internal interface IGainTrialHost
{
    CydelinFeederConfig Config { get; }
    TimeProvider Time { get; }
    string Folder { get; }
    bool FieldRuntime { get; }
    /// <summary>Reads a process's CPU time and private bytes; null when none is read.</summary>
    Func<int, (TimeSpan Cpu, long PrivateBytes)?>? Sampler { get; }
    /// <summary>The running decoder's process id and the launch it belongs to.</summary>
    (int Pid, long Launch)? DecoderProcess { get; }
    /// <summary>How many evidence events may wait before a run's frames are voided.</summary>
    int EvidenceQueue { get; }
    /// <summary>A trial length that replaces the configured hours, when set.</summary>
    TimeSpan? TrialLength { get; }
    /// <summary>The service is stopping: no change may be saved.</summary>
    bool WritesClosed { get; }
    /// <summary>The decoder's receiver as its hello describes it, or why there is none.</summary>
    ReceiverReading Receiver { get; }
    void Report(string line);
    void Restart(string why, Func<LaunchRecord, bool> needed, Action? done, bool revive);
    /// <summary>Runs the barrier on the packet queue behind the frames queued before it; false when stopping.</summary>
    bool Admit(Action barrier);
    /// <summary>The senders the site memory knows, or null when reception is stopping.</summary>
    Task<(IReadOnlyList<string> Senders, string? Problem)>? KnownSendersNow();
    /// <summary>The site memory as it opens; null when the site rules are off.</summary>
    Task<SiteMemory>? SiteMemory { get; }
    /// <summary>Changes and saves the settings; the reason they were not saved, or null.</summary>
    string? ChangeSettings(Action<CydelinFeederConfig> change, Func<string?>? verify);
}
