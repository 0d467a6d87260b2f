/*
 * Forwards packets from one source to every configured destination. The source is either an
 * aggregator session or a launched decoder (sound card, SDR, or SD9 Genisys). Producers write into
 * one bounded packet channel, and a single pump task drains it. The pump applies the site rules or
 * the Genisys hold, sends each packet to every uplink, parks failed sends in a per-destination
 * resend queue, and passes a log entry to a separate packet-log writer channel. Start and stop are
 * serialised by a semaphore: start opens the log writer, then the pump, then the sources, and stop
 * unwinds them in the reverse order. Gain-trial steps ride the same packet channel as barriers, so
 * they run on the pump between the packets queued around them.
 */
namespace CYDELIN.Feeder.Core;

using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using CYDELIN.Feeder.Core.Tuning;

/// <summary>
/// Forwards every CYDELIN datagram from an aggregator or a decoder to the configured destinations:
/// lifecycle, keepalive, reconnection, shutdown. No Avalonia references.
/// </summary>
public sealed class FeederService : IAsyncDisposable
{
    /// <summary>
    /// Each keepalive tick starts SendKeepaliveAsync on every uplink without awaiting it, so one
    /// slow link does not delay the others.
    /// </summary>
    static readonly TimeSpan KeepaliveInterval = TimeSpan.FromSeconds(60);
    static readonly TimeSpan IdleCheckInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Default capacity of the bounded packet channel; FeederServiceOptions.PacketQueue overrides
    /// it. A full channel makes TryWrite fail, and Enqueue counts the packet in _packetsDropped
    /// instead of waiting.
    /// </summary>
    const int PacketQueue = 65536;       // datagrams awaiting forwarding; overflow is counted
    /// <summary>
    /// Applies separately to the forwardable-datagram warning and to the quiet filter sample, each
    /// with its own timestamp, so at most one of each is logged per interval.
    /// </summary>
    static readonly TimeSpan DropSampleInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Compared against the site clock (SiteNow or GenisysNow), not the wall clock;
    /// FeederServiceOptions.SiteMemorySave overrides it for both memories.
    /// </summary>
    static readonly TimeSpan SiteMemorySaveInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// How long the pump waits for the memory-opening task before it starts with an empty memory
    /// and takes the late one up at a later frame.
    /// </summary>
    static readonly TimeSpan SiteMemoryOpenWait = TimeSpan.FromSeconds(10);
    static readonly TimeSpan SiteMemoryStopWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Lines lost to log overflow are reported at most this often while the writer runs, plus once
    /// more when it ends.
    /// </summary>
    static readonly TimeSpan PacketLogBehindInterval = TimeSpan.FromMinutes(1);
    static readonly TimeSpan PacketLogStopWait = TimeSpan.FromSeconds(10);
    const int PacketLogQueue = 4096;     // log lines awaiting writing; overflow is counted
    /// <summary>
    /// A waiting packet whose hold timestamp is older than this is discarded from the head of its
    /// queue before each burst and counted in Resend.Old.
    /// </summary>
    static readonly TimeSpan ResendAge = TimeSpan.FromMinutes(2);
    static readonly TimeSpan ResendInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Hold evicts the oldest waiting packet once a destination already holds this many, so memory
    /// per destination stays bounded.
    /// </summary>
    const int ResendQueue = 4096;        // per destination; overflow is counted
    /// <summary>
    /// Caps how many waiting packets one pass may send to a destination, so a long backlog cannot
    /// starve new packets; the final pass at stop ignores the cap.
    /// </summary>
    const int ResendBurst = 100;         // per destination, per pass
    static readonly TimeSpan DropReportInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// A send still unfinished after this is treated as a dead link: the uplink is faulted and the
    /// packet stays waiting.
    /// </summary>
    static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// AdminBlock's ceiling on block results parked in WriteAsync calls for a full channel; beyond
    /// it a block is refused and counted as lost.
    /// </summary>
    const int BlockLinesWaiting = 64;    // block results allowed to wait for room in the packet queue

    public const string DecoderDataFolder = "decoder-data";
    public const string PacketFolder = "packets";

    /// <summary>
    /// The gain trial's tail length, exposed so ScheduleEnded can subtract it from a tail deadline.
    /// </summary>
    public static readonly TimeSpan TrialTail = GainTrialLifecycle.Tail;

    /// <summary>
    /// Static, so it is shared by every service instance. It guards replacing _writes,
    /// CommittedCopy's clone, and the commit SaveIf performs, so a clone never sees a half-applied
    /// change.
    /// </summary>
    static readonly object Commits = new();

    /// <summary>
    /// The live configuration. ChangeSettings applies a committed change to this same instance,
    /// under Commits.
    /// </summary>
    readonly CydelinFeederConfig _cfg;
    readonly FeederServiceOptions _options;
    readonly TimeProvider _time;
    /// <summary>
    /// Injectable connect and send hooks; the constructor falls back to PitchUplink's own
    /// ConnectAsync and SendAsync.
    /// </summary>
    readonly Func<PitchUplink, CancellationToken, Task> _connectUplinkAsync;
    readonly Func<PitchUplink, ReadOnlyMemory<byte>, Task<bool>> _sendUplinkAsync;
    /// <summary>
    /// Null whenever reception is not running. Enqueue, Admit and AdmitBlock read it once into a
    /// local, so a concurrent stop cannot null it between the check and the write.
    /// </summary>
    Channel<Packet>? _packets;
    /// <summary>
    /// The pump task, the only reader of _packets; StopInternalAsync awaits it after completing the
    /// channel.
    /// </summary>
    Task? _pump;
    /// <summary>
    /// The one-second wake-up NextAsync uses while something waits to be resent or a loss is
    /// unreported; it is owned by the pump and disposed when the pump ends.
    /// </summary>
    CancellationTokenSource? _tick;
    Channel<PacketLogEntry>? _logEntries;
    Task? _logWriter;
    /// <summary>
    /// Cancelled only when the log writer misses the stop deadline, telling it to give up the lines
    /// still queued.
    /// </summary>
    CancellationTokenSource? _logAbandon;
    /// <summary>
    /// Per-run token; cancelling it ends the aggregator loop and silences the late-memory notice.
    /// </summary>
    CancellationTokenSource? _cts;
    CydelinSourceSession? _source;
    Task? _sourceLoop;
    /// <summary>
    /// Volatile because Snapshot and LiveTuning read it from other threads while StartDecoder
    /// replaces it on each restart.
    /// </summary>
    volatile DecoderSupervisor? _decoder;
    readonly ListingGuard _listings;
    /// <summary>
    /// Replaced as a whole list, never edited in place, so each reader iterates a stable reference.
    /// It is empty when Sending is off or reception is stopped.
    /// </summary>
    volatile IReadOnlyList<(string Label, string Id, PitchUplink Uplink, Resend Resend)> _uplinks =
        Array.Empty<(string Label, string Id, PitchUplink Uplink, Resend Resend)>();
    /// <summary>
    /// Completed once the first connections have been tried. The pump awaits it before delivering
    /// anything, so the first packets do not race the initial connect.
    /// </summary>
    TaskCompletionSource _connectsEnded = new();
    ITimer? _keepAliveTimer;
    ITimer? _idleTimer;
    /// <summary>
    /// Health counters. They are written with Interlocked from the source, decoder and pump
    /// threads, read by Snapshot, and reset at each start.
    /// </summary>
    long _in, _out, _sent, _dropEmpty, _dropKeepalive, _dropStatus, _dropStats, _dropRejected;
    long _lastDropSampleTs; // timer stamp: quiet-period filter samples are rate limited
    long _lastDropWarnTs;  // separate: a missed forwardable datagram MUST be reported, never mid-suppressed
    long _packetLogDropped; // overflow: lines discarded because the drain fell behind
    long _packetLogDropsReported; // the portion of overflow already reported to the log
    long _resent, _resendDropped;
    /// <summary>
    /// Counts only packets lost to a full packet channel; losses in the resend queues go to
    /// _resendDropped.
    /// </summary>
    long _packetsDropped;  // a datagram received and not handed to the pump: packets MISSING
    /// <summary>
    /// The _packetsDropped value last reported, so each report names only the new losses; the next
    /// field stamps when that report was made.
    /// </summary>
    long _packetsDropsSaid;
    long _packetsDropsSaidAt;
    volatile SourceState _sourceState;
    volatile string? _packetLogError;      // the last packet-log failure, for the Log tab
    volatile SiteRulesCounts? _siteCounts; // the site rules' counters, for the health line
    readonly SenderTally _senders = new();          // the health line's Senders panel
    readonly ChannelActivity _channels = new();     // the per-channel Hz line: payloads heard on each channel
    /// <summary>
    /// The site memory being read on its own task. The first site frame, KnownSendersNow and the
    /// trial host all wait on or inspect this same task.
    /// </summary>
    Task<SiteMemory>? _siteMemory;
    /// <summary>
    /// Serialises site-memory saves off the pump. It is created only once a memory has opened, so
    /// no save can overwrite the file before its contents are read.
    /// </summary>
    LatestWriter<byte[]>? _siteMemorySaves;
    /// <summary>
    /// Set when the memory missed the opening wait; TakeUpLateSiteMemory merges it into the live
    /// rules once it completes.
    /// </summary>
    Task<SiteMemory>? _lateSiteMemory;
    /// <summary>
    /// The site clock's origin and the timestamp it was taken at; SiteNow adds the elapsed time to
    /// the origin.
    /// </summary>
    DateTimeOffset _siteStart;
    long _siteStartTimestamp;
    LatestWriter<byte[]>? _genisysSaves;    // owned by the pump
    DateTimeOffset _genisysStart;
    long _genisysStartTimestamp;
    /// <summary>
    /// Each start replaces it under Commits; StopAsync cancels it first. A settings change or trial
    /// step holding an older token then refuses to save.
    /// </summary>
    CancellationTokenSource _writes = new(); // cancelled on Stop: a step that lost the race to Stop changes nothing
    /// <summary>
    /// True for an SD9 launch, whose native decoder gets its own expected hash and skips the
    /// runtime file check.
    /// </summary>
    bool _nativeRun;
    /// <summary>
    /// Created fresh at each start, inside reception start, so a refused start tears it down along
    /// with everything else.
    /// </summary>
    volatile GainTrialLifecycle? _lifecycle; // the trial's world
    /// <summary>
    /// The latest launch record. RestartDecoderAsync's predicate and ReceiverNow compare launch ids
    /// against it.
    /// </summary>
    volatile LaunchRecord? _currentLaunch;
    volatile RunningProcess? _running;       // the decoder's pid and the launch it belongs to
    volatile Receiver? _receiver;            // the SDR the decoder reported, for the settings card
    /// <summary>
    /// Incremented for each launch, the first and every restart, to give each LaunchRecord its id;
    /// it is not reset between runs.
    /// </summary>
    long _launches;                          // this run's launches
    /// <summary>
    /// Incremented before a block result starts waiting for room and decremented when its write
    /// finishes or faults, capped at BlockLinesWaiting.
    /// </summary>
    int _blockLines;                         // block results waiting for room in the packet queue

    public const int TrialCaptureFailures = 3;

    /// <summary>
    /// The refusal ChangeSettings returns when the run that began the change has since stopped.
    /// </summary>
    const string WritesClosed = "reception stopped since the change began";

    /// <summary>
    /// When a trial's schedule ends: its tail deadline less the tail, or its end when it has no tail deadline.
    /// </summary>
    public static DateTimeOffset ScheduleEnded(GainTrial trial) =>
        trial.TailEnds is { } end ? end - TrialTail : trial.Ends;

    /// <summary>
    /// One transition at a time: start, stop and decoder restarts each hold it, so a restart never
    /// overlaps a stop.
    /// </summary>
    readonly SemaphoreSlim _transitionGate = new(1, 1);

    /// <summary>
    /// Keeps the configuration instance itself, not a copy; missing options fall back to defaults,
    /// and a missing listing guard gets a fresh one.
    /// </summary>
    public FeederService(CydelinFeederConfig cfg, FeederServiceOptions? options = null)
    {
        _cfg = cfg;
        _options = options ?? new FeederServiceOptions();
        _listings = _options.Listings ?? new ListingGuard();
        _time = _options.Time;
        // Without injected hooks, connects go straight to the uplink, and sends use no
        // cancellation token; TrySendAsync bounds them instead.
        _connectUplinkAsync = _options.ConnectUplink ?? ((uplink, ct) => uplink.ConnectAsync(ct));
        _sendUplinkAsync = _options.SendUplink ?? ((uplink, bytes) => uplink.SendAsync(bytes, default));
    }

    /// <summary>Raised on the service's threads; consumers marshal to their UI thread.</summary>
    public event Action<string>? Log;

    /// <summary>
    /// Changed only while _transitionGate is held.
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>
    /// The decoder's arguments. <paramref name="trial"/> travels with the numbers
    /// (<see cref="DecoderLaunch.GainTrial"/>) because the numbers come from there.
    /// </summary>
    public static DecoderLaunch LaunchFor(
        CydelinFeederConfig cfg, string folder, string decoderPath, GainTrialLaunch? trial = null)
    {
        // Every branch fills this list, or the SD9 branch returns early.
        List<string> arguments;
        // The trial actually asked of the decoder, if any.
        GainTrialLaunch? measured = null;
        // The SD9 run configuration is written under this folder before its decoder starts.
        var settingsPath = Path.Combine(folder, "sd9-configs");
        // The SD9 branch returns early, so none of the SDR, ARES, Genisys-profile or archive
        // arguments below apply to it. A replay file with Sending on is refused.
        if (cfg.Source == SourceKind.Sd9Genisys)
        {
            if (cfg.Sending && !string.IsNullOrWhiteSpace(cfg.Sd9ReplayFile)) throw new ArgumentException("Keep Sending off during SD9 replay.");
            // The input kind follows the replay file: blank means live UDP, anything else means a
            // replay, and only a replay adds --sd9-replay with the full path resolved against the
            // folder.
            var sd9 = Sd9Settings.WriteRunConfig(settingsPath, cfg.Sd9Sites, string.IsNullOrWhiteSpace(cfg.Sd9ReplayFile) ? "sd9-udp" : "sd9-replay");
            arguments = ["--sd9-config", sd9.ConfigPath, "--data", Path.Combine(folder, DecoderDataFolder)];
            if (sd9.InputKind == "sd9-replay")
                arguments.AddRange(["--sd9-replay", Path.GetFullPath(cfg.Sd9ReplayFile.Trim(), folder)]);
            return new DecoderLaunch(decoderPath, arguments) { Genisys = sd9 };
        }
        // The Sdr arm with the `is var` guard always matches, so it catches every SDR run without
        // an IQ WAV file. An aggregator source reaches the throwing default.
        arguments = cfg.Source switch
        {
            SourceKind.Decoder => ["--device", cfg.DeviceName, .. cfg.AudioTwoPass && !cfg.AudioVhf ? new[] { "--audio-two-pass" } : []],
            SourceKind.Sdr when !string.IsNullOrWhiteSpace(cfg.SdrIqWavFile) =>
            [
                "--iq-wav", Path.GetFullPath(cfg.SdrIqWavFile.Trim(), folder),
                "--center-frequency", (cfg.SdrIqCenterHz?.ToString(CultureInfo.InvariantCulture) ?? throw new ArgumentException("Choose the IQ center.", nameof(cfg))),
                "--frequency", (cfg.SdrFrequencyHz?.ToString(CultureInfo.InvariantCulture) ?? throw new ArgumentException("Choose the SDR frequency.", nameof(cfg))),
                .. cfg.SdrIqFast ? new[] { "--fast" } : []
            ],
            SourceKind.Sdr when SdrSettings.GainArguments(cfg) is var gains =>
            [
                .. string.IsNullOrWhiteSpace(cfg.SdrSerial)
                    ? new[] { "--sdr-index", cfg.SdrIndex?.ToString(CultureInfo.InvariantCulture) ?? throw new ArgumentException("Choose an SDR device.", nameof(cfg)) }
                    : new[] { "--sdr", cfg.SdrSerial },
                .. cfg.SdrRadio == SdrRadio.RtlSdr ? Array.Empty<string>() : new[] { "--radio", SdrSettings.RadioKey(cfg.SdrRadio) },
                .. cfg.SdrFrequencyHz is long hz ? new[] { "--frequency", hz.ToString(CultureInfo.InvariantCulture) } : new[]
                {
                    "--side", SdrSettings.DecoderSide(cfg.SdrSide),
                    "--channels", string.Join(",", cfg.SdrChannels.Order().Select(c => c.ToString(CultureInfo.InvariantCulture)))
                },
                "--ppm", cfg.SdrPpm.ToString(CultureInfo.InvariantCulture),
                .. gains
            ],
            _ => throw new ArgumentException("An aggregator does not launch a decoder.", nameof(cfg)),
        };
        // Each IQ-decoding flag is added only when every switch it depends on is also on. For
        // example, --history-data-send needs history, coherent history, the data log, and the send
        // switch.
        if (cfg.Source == SourceKind.Sdr && cfg.SdrIqDecoding)
        {
            arguments.Add("--iq-only");
            // Keeping every receiver warm holds the tuner's settling off;
            // but only where reception repeats: a recorded file has no dongle
            // to keep warm and the keepalive there costs real CPU.
            if (string.IsNullOrWhiteSpace(cfg.ArchiveFolder)) arguments.Add("--park-idle-lanes");
            // Each rate is formatted with at most two decimals: 2.5 becomes "2.5" and 3 becomes
            // "3". The lock rate and dev2 are added only under their parent rates.
            if (cfg.SdrFastLoop != 0)
            {
                arguments.AddRange(["--fast-loop", cfg.SdrFastLoop.ToString("0.##", CultureInfo.InvariantCulture)]);
                if (cfg.SdrFastLoopLock != 0)
                    arguments.AddRange(["--fast-loop-lock", cfg.SdrFastLoopLock.ToString("0.##", CultureInfo.InvariantCulture)]);
                // the two rates travel together: a second rate without the
                // first is nothing.
                if (cfg.SdrFastLoopDev != 0)
                {
                    arguments.AddRange(["--fast-loop-dev", cfg.SdrFastLoopDev.ToString("0.##", CultureInfo.InvariantCulture)]);
                    if (cfg.SdrFastLoopDev2 != 0)
                        arguments.AddRange(["--fast-loop-dev2", cfg.SdrFastLoopDev2.ToString("0.##", CultureInfo.InvariantCulture)]);
                }
            }
            if (cfg.SdrCollision) arguments.Add("--collision");
            if (cfg.SdrHistory) arguments.Add("--history");
            if (cfg.SdrHistory && cfg.SdrHistoryCoherent) arguments.Add("--history-coherent");
            if (cfg.SdrHistory && cfg.SdrHistoryCoherent && cfg.SdrHistoryDataLog) arguments.Add("--history-data-log");
            if (cfg.SdrHistory && cfg.SdrHistoryCoherent && cfg.SdrHistoryDataLog && cfg.SdrHistoryDataSend) arguments.Add("--history-data-send");
            if (cfg.SdrHistory && cfg.SdrHistoryCoherent && cfg.SdrHistoryWide) arguments.Add("--history-wide");
            if (cfg.SdrHistory && cfg.SdrHistoryCoherent && cfg.SdrHistoryWide && cfg.SdrHistorySecondLook) arguments.Add("--history-second-look");
            // Not for replays, like the diagnostic and S0 logs and the ARES hold below.
            if (cfg.SdrHistory && cfg.SdrHistoryKeep && !cfg.IsReplay) arguments.Add("--history-keep");
            if (cfg.SdrHistory && cfg.SdrHistoryStepsAny) arguments.Add("--history-steps-any");
            if (cfg.SdrPayloadDeviation)
                arguments.AddRange(["--payload-deviation", "auto"]);
            if (cfg.SdrWideGate)
            {
                arguments.Add("--wide-gate");
                if (cfg.SdrHistory && cfg.SdrHistoryCoherent) arguments.Add("--channel-1-retry");
            }
            // The search is WIDE_GATE's follow-on, so both ends of the switch guard.
            if (cfg.SdrHistory && cfg.SdrHistoryCoherent && cfg.SdrWideGate && cfg.SdrHistoryDeep)
                arguments.Add("--history-deep");
            if (cfg.SdrCopyCombine) arguments.Add("--copy-combine");
            if (cfg.SdrDiagLog && !cfg.IsReplay) arguments.Add("--diag-log");
            if (cfg.SdrDiagLog && !cfg.IsReplay && cfg.SdrS0Log && cfg.SdrHistory && cfg.SdrHistoryCoherent)
            {
                arguments.Add("--s0-log");
                if (cfg.SdrS0Send) arguments.Add("--s0-send");
            }
            // The decoder arms its own gain trial (--gain-trial) with the neighbouring
            // gains and the seconds left, when the configuration is eligible for one.
            if (trial is { NeighboursDb.Count: > 0 } && trial.SecondsLeft is >= GainTrialLaunch.MinSeconds and <= GainTrialLaunch.MaxSeconds
                && SdrSettings.GainTrialEligibility(cfg) == null)
            {
                arguments.AddRange(["--gain-trial",
                    string.Join(",", trial.NeighboursDb.Select(g => g.ToString("0.0", CultureInfo.InvariantCulture))),
                    "--gain-trial-seconds", trial.SecondsLeft.ToString(CultureInfo.InvariantCulture)]);
                measured = trial;
            }
        }
        // Applies to every SDR run, IQ decoding or not, and only when the blanker setting parses
        // to something other than "off".
        if (cfg.Source == SourceKind.Sdr && SdrSettings.TryNoiseBlanker(cfg.SdrNoiseBlanker, out var impulse) && impulse != "off")
            arguments.AddRange(["--blank-impulses", impulse]);
        // Added after the source arguments, so every non-SD9 launch names its data folder last
        // before the optional archive.
        arguments.AddRange(["--data", Path.Combine(folder, DecoderDataFolder)]);
        if (!string.IsNullOrWhiteSpace(cfg.ArchiveFolder))
            arguments.AddRange(["--archive", Path.GetFullPath(cfg.ArchiveFolder.Trim(), folder),
                                "--archive-hours", cfg.ArchiveHours.ToString(CultureInfo.InvariantCulture)]);
        // Baseband capture: the decoder writes a WAV per lane while it receives. 24/7 only
        // (SDR, not replay), default off — see CydelinFeederConfig.RecordBaseband.
        if (cfg is not null && cfg.Source == SourceKind.Sdr && cfg.RecordBaseband)
            arguments.AddRange(["--record-lanes", Path.GetFullPath(cfg.RecordBasebandFolder.Trim(), folder),
                                "--record-cap-gb", cfg.RecordBasebandCapGb.ToString(CultureInfo.InvariantCulture)]);
        // ARES grammar is kept only when ARES is on and the radio is VHF: a sound card marked VHF,
        // or an SDR frequency inside the ARES band. Anything else gets --no-ares; a replay gets
        // the grammar without hold and keep.
        if (!(cfg.Ares && ((cfg is not null && cfg.Source == SourceKind.Decoder && cfg.AudioVhf)
                          || (cfg.Source == SourceKind.Sdr && CydelinFeederConfig.AresBand(cfg.SdrFrequencyHz)))))
            arguments.Add("--no-ares");
        else
        {
            arguments.Add("--ares-grammar");
            if (!cfg.IsReplay) arguments.AddRange(["--ares-hold", "--ares-keep"]);
        }
        // Maps each known profile to its decoder key; an unknown profile value refuses the launch.
        if (cfg.Genisys != GenisysProfile.Off)
            arguments.AddRange(["--genisys-rfl", cfg.Genisys switch
            {
                GenisysProfile.Bcp => "bcp",
                GenisysProfile.Mcp => "mcp",
                GenisysProfile.Genisys202T => "202t",
                GenisysProfile.Genisys202T300 => "202t300",
                _ => throw new ArgumentException("Unknown Genisys profile.", nameof(cfg)),
            }]);
        // GainTrial carries only the trial actually put on the command line.
        return new DecoderLaunch(decoderPath, arguments) { GainTrial = measured };
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Waits for any stop or restart in progress before checking IsRunning, so two starts
        // cannot both pass the check.
        await _transitionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (IsRunning) return;
            // A configuration with any validation error is refused with every message joined,
            // before anything is created.
            var errors = _cfg.Validate();
            if (errors.Count > 0) throw new InvalidOperationException(string.Join(" ", errors));
            // A fresh token for this run, so the new run's changes are allowed again after a
            // previous stop cancelled the old token.
            lock (Commits) _writes = new CancellationTokenSource();
            // Set before StartCoreAsync, so callbacks fired during start, such as a decoder state
            // change, already see reception running.
            IsRunning = true;
            try
            {
                await StartCoreAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // A refused start leaves nothing running behind it.
                _writes.Cancel();
                IsRunning = false;
                await StopInternalAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally { _transitionGate.Release(); }
    }

    async Task StartCoreAsync(CancellationToken ct)
    {
        // With a field runtime folder, its runtime is loaded, and the launch built from the
        // configuration is passed to it before anything starts. A throw here refuses the start.
        var field = _options.SdrFieldRuntimeFolder is { } root
            ? CYDELIN.Feeder.Core.Tuning.SdrFieldRuntime.Load(root)
            : null;
        field?.Configure(_cfg, LaunchFor(_cfg, _options.Folder, _options.DecoderPath));
        // All counters and stamps start from zero each run, so Snapshot and the drop reports
        // describe this run only.
        _in = _out = _sent = _dropEmpty = _dropKeepalive = _dropStatus = _dropStats = _dropRejected = 0;
        _lastDropSampleTs = _lastDropWarnTs = 0;
        _packetLogDropped = _packetLogDropsReported = 0;
        _resent = _resendDropped = 0;
        _packetsDropped = _packetsDropsSaid = _packetsDropsSaidAt = 0;
        _packetLogError = null;
        _siteCounts = null;
        _senders.Clear();
        _channels.Clear();
        _nativeRun = false;
        _cts = new CancellationTokenSource();

        // Only the aggregator session uses a computer id; other sources pass an empty one.
        string computerId = _cfg.Source == SourceKind.Aggregator ? MacAddress.Get() : string.Empty;

        // The log opens before the first frame can arrive.
        var packetLog = _options.OpenPacketLog is { } openPacketLog
            ? new PacketLog(Path.Combine(_options.Folder, PacketFolder), _time, openPacketLog)
            : new PacketLog(Path.Combine(_options.Folder, PacketFolder), _time);
        // Single reader: only WritePacketLogAsync drains it. When it is full, DeliverAsync's
        // TryWrite fails and the line is counted in _packetLogDropped.
        _logEntries = Channel.CreateBounded<PacketLogEntry>(new BoundedChannelOptions(PacketLogQueue)
        { SingleReader = true });
        _logAbandon = new CancellationTokenSource();
        var logAbandon = _logAbandon.Token;
        var logEntries = _logEntries.Reader;
        // The writer is given locals, not fields, so StopInternalAsync nulling _logEntries cannot
        // pull the reader out from under it.
        _logWriter = Task.Run(() => WritePacketLogAsync(logEntries, packetLog, logAbandon));

        // The memory the site rules open from goes off to READ it on its own
        // task (seeding it from the logs a first time stats and parses thousands
        // of files); the first frame waits on the result, never the caller.
        _siteMemory = _cfg is { SiteRules: true }
        && _cfg.Source is not (SourceKind.Aggregator or SourceKind.Sd9Genisys)
                ? Task.Run(OpenSiteMemory) : null;
        // The default full mode makes TryWrite return false rather than block, so producers never
        // wait on a stalled pump.
        _packets = Channel.CreateBounded<Packet>(_options.PacketQueue ?? PacketQueue);
        // Continuations run asynchronously, so completing it in the finally below does not run the
        // pump's next loop inline on the starting thread.
        _connectsEnded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The pump starts before the uplinks exist. It reads _uplinks afresh on every packet, and
        // the connect gate holds it back until they are published.
        _pump = Task.Run(PumpAsync);

        if (_cfg.Sending)
        {
            var links = new List<(string, string, PitchUplink, Resend)>();
            var alerts = new UplinkAlerts(_time);
            // One uplink and one resend queue per effective destination; host and id are trimmed,
            // so labels and log lines match across reports.
            foreach (var d in _cfg.EffectiveDestinations())
            {
                var host = d.Host.Trim();
                int port = d.Port;
                var id = d.Id.Trim();
                var uplink = new PitchUplink(null, id, _cfg.PitchVersion, _time,
                    // Resolved on every reconnect, so DNS failover can take hold.
                    () => HostResolver.ResolvePreferIPv4(host, port),
                    null, null, host);
                uplink.ConnectionLost += reason => Report($"Destination {host}:{port} ({id}) link: {reason}");
                // The alert key names destination and id together, so two ids on one host keep
                // separate alert states.
                var key = $"{host}:{port} as {id}";
                uplink.HealthChanged += () =>
                {
                    var alert = alerts.Update(key, StatusBar.Display(uplink.LastAggregator) ?? host,
                        uplink.State, uplink.RetryCount);
                    if (alert is not null) Report(alert);
                };
                uplink.StatusChanged += status =>
                {
                    // The "blind" status produces no line; any other status that StatusBar can
                    // name is announced as the aggregator being pitched to.
                    if (status == "blind") return;
                    var name = StatusBar.Display(status);
                    if (name is not null) Report($"Pitching as {id} to {name} ({host}:{port}).");
                };
                links.Add(($"{host}:{port}", id, uplink, new Resend()));
            }
            // Published as one list after every uplink is built, so readers never see a partial
            // set.
            _uplinks = links;
        }

        _blockLines = 0;
        // Inside reception start so a refused start tears the trial down with the rest.
        _lifecycle = new GainTrialLifecycle(new TrialHost(this, _writes.Token));
        // Decoder and SDR sources start before the connects, so reception begins while
        // destinations are still being dialled; their frames wait in the channel for the connect
        // gate.
        bool decoderNeeded = _cfg.Source is SourceKind.Decoder or SourceKind.Sdr;
        try
        {
            if (decoderNeeded) StartDecoder();
            // Connect on the thread pool, not this one. A connect that blocks this thread
            // (the kernel's SYN retries when no destination answers)
            // holds the UI thread, and with it the Stop button.
            if (_cfg.Sending)
                await Task.WhenAll(_uplinks.Select(link =>
                    Task.Run(() => ConnectUplinkAsync(link.Uplink, ct)))).ConfigureAwait(false);
        }
        finally
        {
            // Set in a finally, so the pump is released even when a connect throws and the start
            // fails.
            _connectsEnded.TrySetResult();
        }

        if (_cfg.Sending)
        {
            // Keepalive on a timer, driven by TimeProvider so its cadence is observable.
            _keepAliveTimer = _time.CreateTimer(_ => GuardTick(() =>
            {
                foreach (var link in _uplinks) _ = link.Uplink.SendKeepaliveAsync();
            }, m => Log?.Invoke(m), "keepalive"), null, KeepaliveInterval, KeepaliveInterval);
            _idleTimer = _time.CreateTimer(_ => GuardTick(() =>
            {
                foreach (var link in _uplinks) link.Uplink.CheckIdle();
            }, m => Log?.Invoke(m), "idle-check"), null, IdleCheckInterval, IdleCheckInterval);
        }

        // SD9 and aggregator sources start only after the connects, while decoder and SDR sources
        // were already started above.
        switch (_cfg.Source)
        {
            case SourceKind.Sd9Genisys:
                StartDecoder();
                break;
            case SourceKind.Aggregator:
                StartAggregator(computerId);
                break;
            case SourceKind.Decoder:
            case SourceKind.Sdr:
                break;
            default:
                throw new InvalidOperationException("Unknown source kind.");
        }
        // A trial can be stopped only on a live SDR without a field runtime, and it is started
        // only when the configuration also asks for the tune trial.
        bool stoppable = _cfg.Source == SourceKind.Sdr && !_cfg.IsReplay && _options.SdrFieldRuntimeFolder is null;
        _lifecycle.Start(stoppable, stoppable && _cfg.SdrTuneTrial);
        var targets = _cfg.EffectiveDestinations()
            .Select(d => $"{d.Host.Trim()}:{d.Port} as {d.Id.Trim()}").ToList();
        var targetList = targets.Count == 0 ? "no destination" : string.Join(", ", targets);
        // With no destinations configured, the start line names "no destination".
        Log?.Invoke(_cfg.Sending
            ? $"Started: {DescribeSource()} -> {targetList}."
            : $"Started: {DescribeSource()}. Sending is off: nothing is sent; packets are logged as not sent.");
        // Said once per start, for a sound-card decoder with ARES on but the radio not marked VHF,
        // since LaunchFor passes --no-ares there.
        if (_cfg is { Source: SourceKind.Decoder, Ares: true, AudioVhf: false })
            Log?.Invoke("ARES is off: the sound card's radio is 900 MHz, where ARES cannot occur. Choose VHF under Settings, Source, Radio if the audio comes from a VHF receiver.");
    }

    /// <summary>
    /// Runs on the thread pool for each destination. Only the listed exception types are turned
    /// into a fault-and-heal; any other exception fails Task.WhenAll and so refuses the whole
    /// start.
    /// </summary>
    async Task ConnectUplinkAsync(PitchUplink uplink, CancellationToken ct)
    {
        try
        {
            await _connectUplinkAsync(uplink, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException
            or NullReferenceException or TimeoutException)
        {
            // A dead first connection under the pump would drop every packet still
            // queued behind it.
            uplink.FaultAndSelfHeal($"initial connect failed: {ex.Message}");
        }
    }

    /// <summary>A decimal SDR serial, or null when it must go by index.</summary>
    string? NumericSdrSerial()
    {
        // Drops one leading plus, then accepts digits only (NumberStyles.None). For example,
        // "+00042" passes and the original text "+00042" is returned, while "A042" or a run from
        // an IQ file gives null.
        var serial = _cfg.SdrSerial.AsSpan();
        if (serial.StartsWith("+")) serial = serial[1..];
        return _cfg.Source == SourceKind.Sdr && string.IsNullOrWhiteSpace(_cfg.SdrIqWavFile) &&
               uint.TryParse(serial, NumberStyles.None, CultureInfo.InvariantCulture, out _)
            ? _cfg.SdrSerial : null;
    }

    /// <summary>
    /// Counts listed SDRs of the configured radio kind whose serial matches under
    /// SdrSettings.SameSerial; the caller decides what zero or several matches mean.
    /// </summary>
    int SdrListed(DecoderInventory inventory, string serial)
    {
        var radio = SdrSettings.RadioKey(_cfg.SdrRadio);
        return inventory.Sdr.Count(d => d.Radio == radio && SdrSettings.SameSerial(radio, d.Serial, serial));
    }

    /// <summary>
    /// Exactly one match is required. Zero throws DecoderInputAwayException and several throw
    /// InvalidOperationException, with the same message. A timed-out or failed listing is accepted
    /// when its partial list already shows the serial.
    /// </summary>
    async Task RequireSdrSerialAsync(DecoderLaunch launch, string serial)
    {
        DecoderInventory inventory;
        try
        {
            inventory = await DecoderDevices.ListInputsAsync(launch,
                _options.DeviceListingTimeout ?? DecoderDevices.Timeout, _options.StartDecoder,
                SdrSettings.ListingRadio(_cfg.SdrRadio)).ConfigureAwait(false);
        }
        catch (ListingTimeoutException ex)
        {
            // The listing is still running in the driver: it is held, and what it
            // already listed may confirm the dongle.
            _listings.Cut(ex);
            if (SdrListed(ex.Partial, serial) > 0) return;
            throw;
        }
        catch (ListingFailedException ex) when (SdrListed(ex.Partial, serial) > 0)
        {
            // The dongle is confirmed all the same, and refusing would only strand the change.
            return;
        }
        var matches = SdrListed(inventory, serial);
        if (matches == 0) throw new DecoderInputAwayException(string.Format(CultureInfo.InvariantCulture, "SDR serial '{0}' is disconnected or ambiguous; refresh and choose the SDR device.", serial));
        if (matches != 1) throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "SDR serial '{0}' is disconnected or ambiguous; refresh and choose the SDR device.", serial));
    }

    void StartDecoder()
    {
        // State for one launch lives in these locals. The local functions below capture them, and
        // Launch() resets them on every start and restart of the same supervisor.
        var field = _options.SdrFieldRuntimeFolder is { } root ? SdrFieldRuntime.Load(root) : null;
        LaunchRecord? record = null;
        TrialRun? run = null;
        long dropped = 0;
        bool requiresTags = false;
        long? namedBlock = null;
        long lastBlock = -1;
        bool frontierPassed = false;
        var launch = Launch();
        // With a field runtime, the configured serial is used as it stands; otherwise only a
        // purely numeric serial is confirmed, and others go by index.
        var serial = field is null ? NumericSdrSerial() : _cfg.SdrSerial;
        _nativeRun = launch.Genisys is not null;
        // The expected decoder hash depends on the run: the native one for SD9, the field
        // runtime's own when present, or the gated default. A serial confirmation hook is passed
        // only when a serial is to be checked.
        var decoder = new DecoderSupervisor(launch, _time, _options.StartDecoder,
            _nativeRun
                ? _options.NativeDecoderSha256 ?? GatedDecoder.ExpectedSha256
                : field?.DecoderSha256 ?? GatedDecoder.ExpectedSha256,
            RuntimeProblems,
            serial is null ? null : new Func<Task>(ConfirmSerialAsync),
            serial,
            null,
            field is null ? null : new LiveSdrOptions(serial, field.DecoderSha256, Path.Combine(_options.Folder, "logs", "sdr-tune")),
            Launch);
        // Handlers are attached before Start, so the first hello and any early exit are not
        // missed.
        decoder.Log += line => Log?.Invoke(line);
        decoder.HelloRefused += OnHelloRefused;
        decoder.Exited += OnExited;
        decoder.StateChanged += OnStateChanged;
        decoder.Message += OnMessage;
        _decoder = decoder;
        decoder.Start();

        // Every launch, the first and each restart: a new record of what it was asked.
        DecoderLaunch Launch()
        {
            // A Channel 3 recovery that fails on the file system is logged, and the launch goes
            // on.
            try
            {
                Channel3Recovery.Prepare(_cfg, Path.Combine(_options.Folder, DecoderDataFolder));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log?.Invoke("Channel 3 recovery: " + ex.Message);
            }
            var plan = _lifecycle?.Plan ?? LaunchPlan.None;
            var trial = plan.Trial;
            // The trial is offered only while it has not reached a later phase and its schedule is
            // not over; otherwise the decoder runs without one.
            var built = LaunchFor(_cfg, _options.Folder, _options.DecoderPath,
                trial is not null && trial.Phase == default && !plan.ScheduleOver ? TrialLaunch(trial) : null);
            // Only SDR launches record the receiver binding: serial, side, channels and frequency.
            var binding = _cfg.Source == SourceKind.Sdr ? GainTrialBinding.Of(_cfg) : null;
            var id = Interlocked.Increment(ref _launches);
            // A schedule exists only when LaunchFor actually put the trial on the command line, so
            // a trial refused there is not scheduled for this launch.
            var schedule = built.GainTrial is { } offered && plan.Trial is { } planned
                ? new GainTrialSchedule(planned.ArmsTenthDb, GainTrialLaunch.BlockSeconds, GainTrialLaunch.SettleSeconds, offered.SecondsLeft)
                : null;
            var next = new LaunchRecord(id, plan.Trial?.Id, schedule, binding?.Serial ?? "", binding?.Side,
                binding?.Channels, binding?.FrequencyHz, GainTrialLifecycle.BaseTenths(_cfg));
            // Published with Volatile.Write because the decoder's event handlers read it from its
            // own threads.
            Volatile.Write(ref record, next);
            run = null;
            dropped = 0;
            // A scheduled launch expects every frame to carry a trial tag; a hello that reports
            // trial writing can also switch this on.
            requiresTags = next.Schedule is not null;
            _running = null;
            _receiver = null;
            namedBlock = null;
            lastBlock = -1;
            frontierPassed = false;
            // The record is published before the lifecycle is told, so trial code that looks at
            // _currentLaunch sees this launch.
            _currentLaunch = next;
            _options.BeforeLaunched?.Invoke(next);
            _lifecycle?.Launched(next);
            // The adjust hook sees the built launch first; the field runtime, when present, has
            // the final word.
            built = _options.AdjustLaunch?.Invoke(built) ?? built;
            return field is not null ? field.Configure(_cfg, built) : built;
        }

        IReadOnlyList<string> RuntimeProblems()
        {
            // The native SD9 decoder is not checked against runtime files; other runs check the
            // decoder's folder against platform hashes or the field runtime's.
            if (_nativeRun) return Array.Empty<string>();
            return DecoderRuntime.Check(Path.GetDirectoryName(Path.GetFullPath(launch.ExePath)),
                field is null
                    ? DecoderRuntime.ExpectedHashesForPlatform(OperatingSystem.IsWindows(), Environment.Is64BitProcess)
                    : SdrFieldRuntime.Hashes);
        }

        async Task ConfirmSerialAsync()
        {
            // A field runtime whose decoder hash changed since the session began is refused before
            // any listing.
            if (field is not null && SdrFieldRuntime.Load(field.Folder).DecoderSha256 != field.DecoderSha256)
                throw new InvalidOperationException("Field runtime changed during this feed session.");
            // While an earlier listing is still stuck, only its results can confirm the dongle; no
            // new listing is started.
            if (_listings.StillHeld is { } held)
            {
                if (SdrListed(held, serial!) > 0) return;
                throw new InvalidOperationException("The last listing of the input devices is still stuck in the driver: not listing again until it ends.");
            }
            await RequireSdrSerialAsync(launch, serial!).ConfigureAwait(false);
        }

        void OnHelloRefused(HelloMessage refused)
        {
            // A refused hello marks the current launch's receiver as contradicted and ends the
            // trial run with both serials named.
            var current = Volatile.Read(ref record)!;
            if (_receiver is { } receiver && receiver.Launch == current.Id)
                _receiver = receiver with { Contradicted = true };
            _lifecycle?.RunRefused(_lifecycle.NewRun(current),
                "the decoder's dongle is " + (refused.Sdr?.Serial ?? "missing") + ", not " + serial);
        }

        void OnExited(int code)
        {
            var current = Volatile.Read(ref record)!;
            // Cleared only when they still belong to the launch that exited, so a later launch's
            // readings survive a late exit event.
            if (_receiver?.Launch == current.Id) _receiver = null;
            if (_running?.Launch == current.Id) _running = null;
            _lifecycle?.Exited(current, code, decoder.TakeRunCpu());
        }

        void OnStateChanged(DecoderState state)
        {
            // Reported only while running, so a failure during stop is not charged to the trial.
            if (state == DecoderState.Failed && IsRunning)
                _lifecycle?.Failed(Volatile.Read(ref record)!);
        }

        TrialTag? TrialTagFor(FrameMessage frame)
        {
            // An untagged frame is marked unclean, not left untagged, while the launch requires
            // tags and the decoder has not yet passed the block where its trial ended. After that
            // point, untagged frames carry no tag.
            if (frame.GainTrial is not { } tag)
                return requiresTags && !frontierPassed ? new TrialTag(run ?? TrialRun.None, null, false) { Clean = false } : null;
            return TrialTag.Of(run ?? TrialRun.None, tag, frame.ReceiverPath);
        }

        void OnMessage(DecoderMessage message)
        {
            var current = Volatile.Read(ref record)!;
            if (message is HelloMessage hello)
            {
                // Each hello starts a new trial run for the current launch; later frames and
                // blocks are tagged against it.
                run = _lifecycle?.NewRun(current);
                requiresTags |= hello.Sdr?.GainTrialWritten ?? false;
                if (decoder.ProcessId is { } pid) _running = new RunningProcess(pid, current.Id);
                // The receiver reading is kept only for the current launch. A second hello with a
                // different serial, side, gain, lanes or build marks it contradicted.
                if (ReferenceEquals(current, _currentLaunch))
                {
                    var known = _receiver;
                    _receiver = known is null || known.Launch != current.Id
                        ? new Receiver(current.Id, hello, false)
                        : known with { Contradicted = known.Contradicted || ReceiverOf(known.Hello) != ReceiverOf(hello) };
                }
                _lifecycle?.Hello(current, hello, run);
            }
            if (message is GenisysFrameMessage native)
            {
                // After one native frame is refused, every later native frame is ignored, until
                // the supervisor clears the fault.
                if (decoder.LastNativeFault is not null) return;
                try { GenisysDecoderProtocol.ValidateFrame(native); }
                catch (FormatException ex)
                {
                    decoder.FailNative("Native frame refused: " + ex.Message);
                    return;
                }
                // A native frame counts as both received and forwarded. It uses the default site
                // role, so the pump delivers it directly with the SD9 counting state in the log.
                Interlocked.Increment(ref _in);
                Interlocked.Increment(ref _out);
                var relay = native.Relay.ToArray();
                Enqueue(new Packet("g" + Convert.ToHexString(relay), "sd9",
                    native.Utc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                    "genisys",
                    Relay: relay,
                    Sd9: FormattableString.Invariant(
                        $"site={native.SiteId},station={native.Station},kind={native.Kind},peer={native.PeerIp}:{native.PeerPort},datagram={native.DatagramOrdinal},candidate={native.CandidateIndex}")));
                return;
            }
            if (message is FrameMessage { Protocol: "genisys" } genisysFrame)
            {
                Interlocked.Increment(ref _in);
                // Without a relay, the frame is logged under its own hex and marked not to send.
                // With a relay, it goes through the Genisys hold only when a hold is configured.
                var relay = GenisysRelayFor(genisysFrame);
                if (relay is not null) Interlocked.Increment(ref _out);
                Enqueue(new Packet(
                    "g" + (relay is null ? genisysFrame.Hex.ToUpperInvariant() : Convert.ToHexString(relay)),
                    genisysFrame.Source, genisysFrame.Utc, genisysFrame.Protocol,
                    _cfg.Source == SourceKind.Sdr ? genisysFrame.Channel : null,
                    FrameReception.From(genisysFrame), genisysFrame.ReceiverPath, relay is not null,
                    relay is not null && _cfg.GenisysHold != default ? SiteRole.Genisys : SiteRole.None,
                    relay, null, TrialTagFor(genisysFrame)));
            }
            else if (message is FrameMessage frame)
            {
                Interlocked.Increment(ref _in);
                // IQ decoding is taken from the decoder's hello when it reports IQ lanes, or else
                // from the configuration.
                bool iqDecoding = decoder.LastHello?.IqOnly is not null || _cfg is { Source: SourceKind.Sdr, SdrIqDecoding: true };
                // Decoded from IQ on its own path: logged to teach the site rules, not sent.
                bool teach = iqDecoding && frame.ReceiverPath is null or "fm"
                    && (frame.Protocol != "ares" || AresIqLane(_cfg, frame.Channel));
                bool vhfCydelin = frame.Protocol == "cydelin" && VhfSource(_cfg);
                bool send = !teach && !vhfCydelin;
                if (send) Interlocked.Increment(ref _out);
                var site = !_cfg.SiteRules || frame.Protocol != "cydelin" || vhfCydelin ? SiteRole.None
                    : !iqDecoding ? SiteRole.Length
                    : teach ? SiteRole.Teach : SiteRole.Check;
                Enqueue(new Packet("p" + frame.Hex.ToUpperInvariant(), frame.Source, frame.Utc, frame.Protocol,
                    _cfg.Source == SourceKind.Sdr ? frame.Channel : null,
                    FrameReception.From(frame), frame.ReceiverPath, send, site,
                    Trial: TrialTagFor(frame)));
            }
            else if (message is HelloMessage warned && AresIqLane(_cfg, 1)
                && (warned.IqOnly is null || !warned.IqOnly.Lanes.Any(l => l is { Channel: 1, Protocol: "ares" })))
            {
                Log?.Invoke("WARNING: the decoder does not decode ARES from IQ (its hello names no ARES IQ lane on channel 1). Until a decoder that does is installed, Decoding IQ + FM Fallback at 136 to 174 MHz logs the FM decoder's ARES frames for comparison and does not send them.");
            }

            var outputDropped = message switch
            {
                StatusMessage status => status.OutputDropped,
                ByeMessage bye => bye.OutputDropped,
                _ => 0L,
            };
            // The decoder's dropped-output count is cumulative, so only a rise since the last
            // message is reported to the trial.
            if (outputDropped > dropped)
            {
                dropped = outputDropped;
                _lifecycle?.OutputDropped(current, run);
            }
            var trialStatus = message switch
            {
                StatusMessage status => status.GainTrial,
                ByeMessage bye => bye.GainTrial,
                _ => null,
            };
            if (trialStatus is not null)
            {
                // The block where the trial ended or faulted: once the decoder's blocks reach it,
                // untagged frames stop being marked unclean.
                if (trialStatus is { State: "ended" or "fault", Block: { } endedBlock })
                {
                    frontierPassed = frontierPassed || lastBlock >= endedBlock;
                    namedBlock = endedBlock;
                }
                _lifecycle?.TrialStateRead(current, run, trialStatus, message is StatusMessage);
            }
            if (message is ByeMessage) _lifecycle?.ByeRead(current, run);
            if (message is GainBlockMessage block)
            {
                // Blocks arriving before any hello has no run and are only described; the frontier
                // still advances.
                if (run is not null) FinalizeBlock(run, block);
                lastBlock = Math.Max(lastBlock, block.Block);
                frontierPassed |= namedBlock is { } named && lastBlock >= named;
                Report(DescribeBlock(block));
            }
        }
    }

    /// <summary>A block result is passed to the trial behind the frames queued before it.</summary>
    void FinalizeBlock(TrialRun run, GainBlockMessage block)
    {
        // Passed through the packet queue, so the trial scores the block only after every frame
        // queued before it has been handled.
        var refused = AdmitBlock(_ => _lifecycle?.BlockPassed(run, block));
        if (refused is null) return;
        _lifecycle?.BlockLost(run);
        Report(string.Create(CultureInfo.InvariantCulture,
            $"SDR auto-tune: block {block.Block} could not be queued behind its frames ({refused}): it is lost, and its round {block.Round} stays incomplete."));
    }

    /// <summary>Queues a block's step; the reason it could not be queued, or null.</summary>
    string? AdmitBlock(Action<SiteRules<Packet>?> barrier)
    {
        // An immediate TryWrite keeps the block in order when there is room. Otherwise up to
        // BlockLinesWaiting blocks wait in WriteAsync, each releasing its slot when the write
        // completes or faults.
        var packets = _packets;
        if (packets is null) return "reception is stopping";
        var step = new Packet("", "gain-trial", null, null, Barrier: barrier);
        if (packets.Writer.TryWrite(step)) return null;
        if (Interlocked.Increment(ref _blockLines) > BlockLinesWaiting)
        {
            Interlocked.Decrement(ref _blockLines);
            return string.Create(CultureInfo.InvariantCulture, $"{BlockLinesWaiting} block lines already wait for room");
        }
        var writing = packets.Writer.WriteAsync(step).AsTask();
        _ = writing.ContinueWith(t =>
        {
            _ = t.Exception;
            Interlocked.Decrement(ref _blockLines);
        }, TaskScheduler.Default);
        // A write that faulted at once means the channel was completed by a stop.
        return writing.IsFaulted ? "reception is stopping" : null;
    }

    /// <summary>Queues a step on the pump; false when reception is stopping.</summary>
    bool Admit(Action<SiteRules<Packet>?> barrier, Action? dropped = null)
    {
        // Unlike AdmitBlock, this waits for room without a cap. The dropped callback runs only if
        // the pending write faults, as it does when the channel completes first.
        var packets = _packets;
        if (packets is null) return false;
        var writing = packets.Writer.WriteAsync(new Packet("", "gain-trial", null, null, Barrier: barrier)).AsTask();
        _ = writing.ContinueWith(t =>
        {
            _ = t.Exception;
            dropped?.Invoke();
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        return !writing.IsFaulted;
    }

    public CYDELIN.Feeder.Core.Tuning.LiveSdrSession? LiveTuning => _decoder?.LiveTuning;

    void StartAggregator(string computerId)
    {
        // The aggregator session runs on the thread pool under the run's token; its datagrams
        // arrive through OnDatagram.
        _source = new CydelinSourceSession(new CydelinSourceOptions
        {
            Host = _cfg.SourceHost,
            ControlPort = _cfg.SourceControlPort,
            Username = _cfg.Username,
            ClientVersion = _cfg.ClientVersion,
            ComputerId = computerId,
        }, _time);
        _source.Log += m => Log?.Invoke(m);
        // A Stopped state that follows Rejected keeps showing Rejected, so the health line still
        // tells why the source ended.
        _source.StateChanged += s => _sourceState = s == SourceState.Stopped && _sourceState == SourceState.Rejected ? SourceState.Rejected : s;
        _source.DatagramReceived += OnDatagram;
        var token = _cts!.Token;
        _sourceLoop = Task.Run(() => _source.RunAsync(token));
        // Any end of the session loop, including a failure, logs that no packets are coming,
        // unless reception is being stopped.
        _sourceLoop.ContinueWith(_ =>
        {
            if (IsRunning)
                Log?.Invoke("Source stopped and will not reconnect — no packets are coming in. Stop, fix the settings, and start again.");
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Frequencies are shown in MHz with up to six decimals: 160215000 Hz reads "160.215 MHz".
    /// </summary>
    string DescribeSource() => _cfg.Source switch
    {
        SourceKind.Decoder => $"decoder on {_cfg.DeviceName}{DescribeArchive()}",
        SourceKind.Sd9Genisys => string.IsNullOrWhiteSpace(_cfg.Sd9ReplayFile) ? $"SD9 Genisys on {_cfg.Sd9Sites.Count} configured site(s)" : $"SD9 replay {_cfg.Sd9ReplayFile}",
        SourceKind.Sdr when !string.IsNullOrWhiteSpace(_cfg.SdrIqWavFile) =>
            FormattableString.Invariant($"IQ replay {_cfg.SdrIqWavFile} at {(_cfg.SdrFrequencyHz is long hz ? (decimal?)hz / 1_000_000 : null):0.######} MHz") + DescribeIq() + DescribeArchive(),
        SourceKind.Sdr => "SDR " + (!string.IsNullOrWhiteSpace(_cfg.SdrSerial) ? _cfg.SdrSerial : $"index {_cfg.SdrIndex}") + " " +
                          (_cfg.SdrFrequencyHz is { } freq ? FormattableString.Invariant($"{(decimal)freq / 1_000_000:0.######} MHz") : _cfg.SdrSide.ToString()) + DescribeIq() + DescribeArchive(),
        SourceKind.Aggregator => $"aggregator {_cfg.SourceHost}:{_cfg.SourceControlPort}",
        _ => throw new InvalidOperationException("Unknown source kind.")
    };

    string DescribeArchive() => string.IsNullOrWhiteSpace(_cfg.ArchiveFolder)
        ? string.Empty : $", archive {_cfg.ArchiveFolder.Trim()} ({_cfg.ArchiveHours} h)";

    string DescribeIq() => _cfg.SdrIqDecoding ? ", IQ decoding" : string.Empty;

    /// <summary>
    /// True only for SDR IQ decoding in the ARES band, and only for channel 1 or a frame with no
    /// channel.
    /// </summary>
    static bool AresIqLane(CydelinFeederConfig? cfg, int? channel) =>
        cfg is { Source: SourceKind.Sdr, SdrIqDecoding: true } &&
        CydelinFeederConfig.AresBand(cfg.SdrFrequencyHz) && (channel is null or 1);

    /// <summary>
    /// A VHF source is a sound card marked VHF, or an SDR tuned inside the ARES band.
    /// </summary>
    internal static bool VhfSource(CydelinFeederConfig? cfg) => cfg is { Source: SourceKind.Decoder, AudioVhf: true }
        || cfg is { Source: SourceKind.Sdr } && CydelinFeederConfig.AresBand(cfg.SdrFrequencyHz);

    /// <summary>The SD9 one-way payload for demodulated Genisys, or null when the relay is off.</summary>
    byte[]? GenisysRelayFor(FrameMessage frame)
    {
        // With no Genisys profile, nothing is relayed. An SDR without a fixed frequency relays
        // only from channels listed in GenisysChannels.
        if (_cfg.Genisys == GenisysProfile.Off) return null;
        if (_cfg is { Source: SourceKind.Sdr, SdrFrequencyHz: null }
            && (frame.Channel is not { } c || !_cfg.GenisysChannels.Contains(c))) return null;
        // Frames whose first byte lies from 249 to 254 are not relayed. An encoding failure is
        // reported and the frame is logged as not sent.
        var first = Convert.FromHexString(frame.Hex.AsSpan(0, 2))[0];
        if (first is >= 249 and <= 254) return null;
        try { return GenisysRelay.Encode(frame.Hex, _cfg.GenisysRelayAddress); }
        catch (FormatException ex) { Report("A Genisys frame was not sent (" + ex.Message + "): " + frame.Hex); return null; }
    }

    void OnDatagram(ReadOnlyMemory<byte> data)
    {
        // Every datagram counts as received. Only a normalised one counts as forwarded and is
        // queued; the others are counted by reason and may be sampled to the log.
        Interlocked.Increment(ref _in);
        if (DatagramNormalizer.TryNormalize(data.Span, out var payload, out var reason))
        {
            Interlocked.Increment(ref _out);
            Enqueue(new Packet(payload, "aggregator", null, null));
            return;
        }
        switch (reason)
        {
            case DropReason.Keepalive: Interlocked.Increment(ref _dropKeepalive); break;
            case DropReason.Status: Interlocked.Increment(ref _dropStatus); break;
            case DropReason.Stats: Interlocked.Increment(ref _dropStats); break;
            case DropReason.Rejected: Interlocked.Increment(ref _dropRejected); break;
            default: Interlocked.Increment(ref _dropEmpty); break;
        }
        MaybeLogDropSample(data.Span, reason);
    }

    void Enqueue(Packet packet)
    {
        // When reception has no packet channel, the packet is discarded uncounted; a full channel
        // counts the loss instead.
        if (_packets is not { } packets || packets.Writer.TryWrite(packet)) return;
        // Capacity is generous; overflow means the uplink stalled
        // (a stuck send queues for seconds) and the packet is lost —
        // visible in the counters, never silent.
        Interlocked.Increment(ref _packetsDropped);
        // The trial is told of a tagged packet it will never see.
        if (packet.Trial is { } tag) _lifecycle?.Lost(tag);
    }

    /// <summary>
    /// How the overflow is told of: at most once a minute while it runs, and once more at the stop.
    /// </summary>
    void ReportPacketsDropped(bool final)
    {
        // Reports only new losses, at most once a minute unless final. For example, 120 dropped
        // after 100 were reported 40 s ago waits; 20 s later it reports "20 packets".
        var now = Interlocked.Read(ref _packetsDropped);
        if (now == _packetsDropsSaid || (!final && _time.GetElapsedTime(_packetsDropsSaidAt) < DropReportInterval)) return;
        Report($"{now - _packetsDropsSaid} packets were dropped, not sent: " +
               $"{_options.PacketQueue ?? PacketQueue} were waiting to be delivered.");
        (_packetsDropsSaid, _packetsDropsSaidAt) = (now, _time.GetTimestamp());
    }

    async Task PumpAsync()
    {
        // All site rules, Genisys hold state and resend queues are touched only here, on this
        // task, so none of them needs a lock.
        var packets = _packets!;
        var log = _logEntries!.Writer;
        SiteRules<Packet>? rules = null; // opened, seeded and closed here, on the pump's own thread
        var saved = DateTimeOffset.MinValue;
        GenisysRules<Packet>? genisys = null; // the Genisys hold: its own memory, its own saves
        var genisysSaved = DateTimeOffset.MinValue;
        var connectsEnded = _connectsEnded.Task;
        // NextAsync also returns true when the tick fires, so each pass resends and reports losses
        // first, and a pass with no packet just continues.
        while (await NextAsync(packets.Reader).ConfigureAwait(false))
        {
            // Nothing is delivered before the first connections have been tried.
            await connectsEnded.ConfigureAwait(false);
            await ResendAsync().ConfigureAwait(false);
            ReportPacketsDropped(final: false);
            if (!packets.Reader.TryRead(out var packet)) continue;
            // A step of the gain trial handed across: the same thread,
            // the same moment in the queue as the packets around it.
            if (packet.Barrier is { } barrier)
            {
                try
                {
                    if (rules is not null) TakeUpLateSiteMemory(rules);
                    barrier(rules);
                }
                catch (Exception ex) { Report($"A step of the gain trial in the packet queue failed ({ex.Message}); the packets go on."); }
                continue;
            }
            // Per-channel rate: counted when the packet reaches the pump, before classification.
            if (packet.Site != SiteRole.Teach)
                _channels.Count(packet.Channel, _time.GetUtcNow());
            try
            {
                // Packets outside any rule, such as aggregator datagrams, native SD9 frames and
                // VHF CYDELIN frames, go straight to delivery.
                if (packet.Site == SiteRole.None)
                {
                    await DeliverAsync(packet, packet.Send, null, log).ConfigureAwait(false);
                    continue;
                }
                if (packet.Site == SiteRole.Genisys)
                {
                    if (genisys is null)
                    {
                        // The hold opens on its first Genisys packet, with its own memory and
                        // saves, and reads the relay from its twelfth byte on.
                        genisys = OpenGenisysRules();
                        genisysSaved = GenisysNow();
                    }
                    var genisysNow = GenisysNow();
                    foreach (var outcome in genisys.Offer(packet, packet.Channel, packet.Relay.AsSpan(11), genisysNow))
                        await DeliverOutcomeAsync(outcome, log).ConfigureAwait(false);
                    if (genisysNow - genisysSaved >= (_options.SiteMemorySave ?? SiteMemorySaveInterval))
                    {
                        _genisysSaves?.Write(genisys.Memory.Snapshot(genisysNow));
                        genisysSaved = genisysNow;
                    }
                    continue;
                }
                // The rules open lazily on the first site frame, and that frame's role fixes
                // lengths-only mode for the whole run.
                if (rules is null)
                {
                    rules = await OpenSiteRulesAsync(packet.Site == SiteRole.Length).ConfigureAwait(false);
                    saved = SiteNow();
                }
                // A memory that opened late is taken up at the next frame.
                TakeUpLateSiteMemory(rules);
                var now = SiteNow();
                // Sample positions are passed only when the decoder reported the frame's reception
                // span.
                SiteSpan? span = packet.Reception is { } rx ? new SiteSpan(packet.Channel, rx.StartSample, rx.EndSample) : null;
                var degraded = packet.Trial is { Clean: false };
                // A frame time that does not parse is passed as null; one without an offset is
                // read as UTC.
                DateTimeOffset? frameAt = DateTimeOffset.TryParse(packet.FrameUtc,
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;
                // Payload[1..] drops the one-letter prefix. Length checks are keyed by the
                // packet's source, while Check and Teach use the receiver path.
                var outcomes = packet.Site == SiteRole.Teach
                    ? rules.Teach(packet, packet.Payload[1..], now, span, degraded, frameAt)
                    : rules.Offer(packet, packet.Payload[1..],
                        packet.Site == SiteRole.Length ? packet.Source : packet.ReceiverPath,
                        now, span, degraded, frameAt);
                // A clean trial frame that the rules did not hand back among the outcomes is told
                // to the trial as held, not lost.
                if (packet is { Site: SiteRole.Check, Trial.Clean: true } &&
                    !outcomes.Exists(o => ReferenceEquals(o.Item, packet)))
                    _lifecycle?.Held(packet.Trial); // held back by the rules, not delivered now
                foreach (var outcome in outcomes)
                    await DeliverOutcomeAsync(outcome, log).ConfigureAwait(false);
                _siteCounts = rules.Counts;
                if (now - saved >= (_options.SiteMemorySave ?? SiteMemorySaveInterval))
                {
                    SaveSiteMemory(rules, now);
                    saved = now;
                }
            }
            catch (Exception ex) { Report($"A packet could not be handled ({ex.Message}): {packet.Payload}"); }
        }
        // Reached once the channel is completed and drained, so every outcome the rules still hold
        // is delivered or logged before the last save.
        _tick?.Dispose();
        _tick = null;
        if (rules is not null)
        {
            foreach (var outcome in rules.Stop())
                await DeliverOutcomeAsync(outcome, log).ConfigureAwait(false);
            _siteCounts = rules.Counts;
            TakeUpLateSiteMemory(rules);
            SaveSiteMemory(rules, SiteNow());
        }
        if (genisys is not null)
        {
            foreach (var outcome in genisys.Stop())
                await DeliverOutcomeAsync(outcome, log).ConfigureAwait(false);
            _genisysSaves?.Write(genisys.Memory.Snapshot(GenisysNow()));
        }
        // The final pass ignores the burst limit. Anything still waiting afterwards is counted as
        // dropped and reported per destination.
        await ResendAsync(final: true).ConfigureAwait(false); // one last attempt for whatever is waiting
        ReportPacketsDropped(final: true);
        foreach (var (label, id, _, resend) in _uplinks)
        {
            if (resend.Waiting.Count == 0) continue;
            Interlocked.Add(ref _resendDropped, resend.Waiting.Count);
            Report($"Destination {label} ({id}): {resend.Waiting.Count} packets were not sent before the stop.");
            resend.Waiting.Clear();
        }
    }

    /// <summary>
    /// With nothing waiting to be resent, no resend loss to report, and no queue loss unreported,
    /// it waits without a timer. Otherwise it wakes within a second.
    /// </summary>
    async Task<bool> NextAsync(ChannelReader<Packet> packets)
    {
        // Nothing waiting anywhere and no loss untold: wait without a timer.
        // Otherwise wake at least once a second, so waiting packets are resent
        // and losses are reported even when no new datagram arrives.
        if (!_uplinks.Any(l => l.Resend.Waiting.Count > 0 || l.Resend.Old + l.Resend.Over > 0)
            && Interlocked.Read(ref _packetsDropped) == _packetsDropsSaid)
            return await packets.WaitToReadAsync().ConfigureAwait(false);
        // The tick is reused when TryReset succeeds, or else replaced on the service's
        // TimeProvider.
        if (_tick?.TryReset() == true) _tick.CancelAfter(ResendInterval);
        else { _tick?.Dispose(); _tick = new CancellationTokenSource(ResendInterval, _time); }
        try { return await packets.WaitToReadAsync(_tick.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (_tick.IsCancellationRequested) { return true; }
    }

    async Task ResendAsync(bool final = false)
    {
        // A bounded burst per destination per pass, oldest first; packets older
        // than the resend age are dropped and counted.
        foreach (var (label, id, uplink, resend) in _uplinks)
        {
            try
            {
                var waiting = resend.Waiting;
                // Expired packets are discarded from the head only, since the queue is in hold
                // order.
                while (waiting.TryPeek(out var head) && _time.GetElapsedTime(head.At) > ResendAge)
                {
                    waiting.Dequeue();
                    resend.Old++;
                    Interlocked.Increment(ref _resendDropped);
                }
                int burst = 0;
                // Stops at the first failed send, so later packets never overtake an earlier one
                // still waiting.
                while ((final || burst < ResendBurst) && waiting.TryPeek(out var item)
                    && await TrySendAsync(label, id, uplink, item.Bytes, item.Payload).ConfigureAwait(false))
                {
                    waiting.Dequeue();
                    Interlocked.Increment(ref _resent);
                    burst++;
                }
                // Age and overflow losses are reported together, at most once a minute or at the
                // final pass, and the counters restart after each report.
                if (resend.Old + resend.Over > 0 && (final || _time.GetElapsedTime(resend.ReportedAt) >= DropReportInterval))
                {
                    if (resend.Old > 0) Report($"Destination {label} ({id}): {resend.Old} packets older than {ResendAge.TotalMinutes} minutes were dropped, not resent.");
                    if (resend.Over > 0) Report($"Destination {label} ({id}): {resend.Over} packets were dropped, not resent: {ResendQueue} were waiting.");
                    (resend.Old, resend.Over, resend.ReportedAt) = (0, 0, _time.GetTimestamp());
                }
            }
            catch (Exception ex) { Report($"Destination {label} ({id}): its waiting packets could not be sent again ({ex.Message})."); }
        }
    }

    async Task<bool> TrySendAsync(string label, string id, PitchUplink uplink, byte[] bytes, string payload)
    {
        try
        {
            // Timed on the service's TimeProvider. False means the packet should wait, whether the
            // uplink refused it, timed out, or threw.
            return await _sendUplinkAsync(uplink, bytes).WaitAsync(SendTimeout, _time).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            uplink.FaultAndSelfHeal($"a send did not complete within {SendTimeout.TotalSeconds} s");
            return false;
        }
        catch (Exception ex)
        {
            Report($"Destination {label} ({id}) could not be sent a packet ({ex.Message}): {payload}");
            return false;
        }
    }

    /// <summary>
    /// Holds a packet for resending. When the queue is full, the oldest waiting packet
    /// is dropped and counted to make room.
    /// </summary>
    void Hold(Resend resend, byte[] bytes, string payload)
    {
        // For example, with 4096 already waiting, the oldest is discarded and counted in Over
        // before the new one joins at the tail.
        if (resend.Waiting.Count >= ResendQueue)
        {
            resend.Waiting.Dequeue();
            resend.Over++;
            Interlocked.Increment(ref _resendDropped);
        }
        resend.Waiting.Enqueue((bytes, _time.GetTimestamp(), payload));
    }

    async Task DeliverOutcomeAsync(SiteOutcome<Packet> outcome, ChannelWriter<PacketLogEntry> log)
    {
        // A delivery failure is reported, and the pump moves on to the next outcome.
        try { await DeliverAsync(outcome.Item, outcome.Send, outcome.Rule, log).ConfigureAwait(false); }
        catch (Exception ex) { Report($"A packet could not be handled ({ex.Message}): {outcome.Item.Payload}"); }
    }

    async Task DeliverAsync(Packet packet, bool send, string? rule, ChannelWriter<PacketLogEntry> log)
    {
        // Every packet is delivered, sent or not, so each one reaches the packet log.
        _options.BeforeDelivery?.Invoke(packet.Payload);
        bool sent = false;
        bool queued = false;
        var channels = _uplinks;
        // Sending is attempted only when destinations exist and the packet may be sent. A packet
        // whose hex does not decode gets no bytes, and is neither sent nor queued.
        if (channels.Count > 0 && send)
        {
            var bytes = EncodeUplinkPacket(packet);
            if (bytes is not null) foreach (var (label, id, uplink, resend) in channels)
            {
                // Once anything is waiting, every packet joins the queue: a new
                // one direct would overtake the waiting ones and scramble the
                // sequence the aggregator applies.
                if (resend.Waiting.Count == 0 && await TrySendAsync(label, id, uplink, bytes, packet.Payload).ConfigureAwait(false))
                {
                    // Counted once per packet, however many destinations accepted it.
                    sent = true;
                }
                else
                {
                    Hold(resend, bytes, packet.Payload);
                    queued = true;
                }
            }
        }
        if (sent) Interlocked.Increment(ref _sent);
        // The payload after its one-letter prefix; what precedes a comma is the frame,
        // what follows it is the frame's extra fields.
        var span = packet.Payload.AsSpan(1);
        var comma = span.IndexOf(',');
        var head = comma < 0 ? span : span[..comma];
        // Per sender: the Senders panel counts CYDELIN frames that are not taught.
        if (packet.Site != SiteRole.Teach && packet.Payload.StartsWith('p') && packet.Protocol is null or "cydelin" &&
            SiteRecord.Read(head.ToString()) is { Sender: { Length: > 0 } ip })
        {
            var now = _time.GetUtcNow();
            // A frame time in the future or unparseable is replaced by now.
            var frameAt = DateTimeOffset.TryParse(packet.FrameUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at) && at <= now ? at : now;
            _senders.Count(ip, packet.Channel, send,
                rule is not null && (rule.StartsWith("dropped_", StringComparison.Ordinal) || rule == "held_at_stop"),
                frameAt, now);
            // The trial's progress: a forwarded Check frame carrying a trial tag.
            if (send && packet.Site == SiteRole.Check && packet.Trial is { } tag)
                _lifecycle?.Counted(tag, ip, packet.ReceiverPath?.StartsWith("history_", StringComparison.Ordinal) == true,
                    packet.Channel);
        }
        // A channel number replaces the payload's own comma fields. For "pAB12,x=1", channel 2
        // logs "channel=2", while no channel logs "x=1".
        var extra = packet.Channel is { } ch ? $"channel={ch.ToString(CultureInfo.InvariantCulture)}"
            : comma >= 0 ? span[(comma + 1)..].ToString() : null;
        if (packet.ReceiverPath is { } path) extra = extra is null ? $"path={path}" : extra + ",path=" + path;
        // `trial=` ids the trial's run and its block, so a log alone says which
        // schedule a packet belongs to; `clean=0` marks a record an accident
        // touched, and `untaught=1` goes with it.
        if (packet.Trial is { } t)
        {
            // For example, a tag with no run, no block, clean and unscored writes
            // "trial=-/-,clean=1,score=0".
            var identity = $"trial={(t.Run == TrialRun.None ? "-" : string.Create(CultureInfo.InvariantCulture, $"{t.Run.Trial:N}:{t.Run.Run}"))}/{t.Block?.ToString(CultureInfo.InvariantCulture) ?? "-"}," +
                $"clean={(t.Clean ? 1 : 0)},score={(t.Score ? 1 : 0)}" + (t.Clean ? "" : ",untaught=1");
            extra = extra is null ? identity : extra + "," + identity;
        }
        // The Genisys decoder's own counting state, logged with the packet.
        if (packet.Sd9 is not null) extra = extra is null ? packet.Sd9 : extra + "," + packet.Sd9;
        if (rule is not null)
        {
            extra = extra is null ? "rule=" + rule : extra + ",rule=" + rule;
            // Every rule decision not to send is also reported to the Log event, with its full log
            // fields.
            if (!send) Report(packet.Site == SiteRole.Genisys
                ? $"The Genisys hold dropped a message ({rule}): {packet.Payload} [{extra}]"
                : $"Site rules dropped a frame ({rule}): {packet.Payload} [{extra}]");
        }
        if (queued) extra = extra is null ? "queued=1" : extra + ",queued=1";
        // The log line holds only the frame before the comma. A full log queue drops the line and
        // counts it, so the pump never waits on the disk.
        if (!log.TryWrite(new PacketLogEntry(_time.GetUtcNow(), packet.Source,
            head.ToString(),
            sent, packet.FrameUtc, extra, packet.Protocol, packet.Reception)))
            Interlocked.Increment(ref _packetLogDropped);
    }

    /// <summary>
    /// The bytes to send: a Genisys relay as it is, an CYDELIN or ARES frame as the bytes of its hex,
    /// anything else as its text unless its hex is a well-formed frame or monitor relay.
    /// </summary>
    static byte[]? EncodeUplinkPacket(Packet packet)
    {
        // For example, "pAB12" tagged cydelin becomes the bytes AB 12. An odd-length hex such as
        // "pAB1" gives null, which DeliverAsync neither sends nor queues.
        if (packet.Relay is { Length: > 0 } relay) return relay;
        // Protocols other than CYDELIN or ARES, such as genisys without a relay, are sent as the
        // ASCII text of the whole payload.
        if (packet.Protocol is not (null or "cydelin" or "ares")) return Encoding.ASCII.GetBytes(packet.Payload);
        var hex = packet.Payload.AsSpan(1);
        var comma = hex.IndexOf(',');
        if (comma >= 0) hex = hex[..comma];
        hex = hex.Trim();
        // Untagged hex beginning 23, 05 or 7E is decoded without a check. Other untagged hex is
        // sent as bytes only when it forms a well-formed frame or monitor relay, and as text
        // otherwise.
        if (packet.Protocol is "cydelin" or "ares"
            || hex.StartsWith("23", StringComparison.Ordinal) || hex.StartsWith("05", StringComparison.Ordinal) || hex.StartsWith("7E", StringComparison.OrdinalIgnoreCase))
            return DecodeHex(hex);
        // A raw or reinjected typed stream stays compatible; keepalive stays text.
        var decoded = DecodeHex(hex);
        if (decoded is not null && (CydelinFrame.IsWellFormed(decoded) || DatagramNormalizer.IsMonitorRelay(decoded)))
            return decoded;
        return Encoding.ASCII.GetBytes(packet.Payload);
    }

    static byte[]? DecodeHex(ReadOnlySpan<char> hex)
    {
        // An empty hex, an odd length, or any non-hex character gives null.
        if (hex.IsEmpty || hex.Length % 2 != 0) return null;
        var bytes = new byte[hex.Length / 2];
        return Convert.FromHexString(hex, bytes, out _, out _) == OperationStatus.Done
            ? bytes : null;
    }

    /// <summary>
    /// One writer drains the log queue; a failed write is reported and cleared by the
    /// next success. It ends once the queue is complete and empty, or when the stop abandons it.
    /// </summary>
    async Task WritePacketLogAsync(ChannelReader<PacketLogEntry> entries, PacketLog log,
        CancellationToken abandoned)
    {
        // Starts at zero, so the first line written can already report a backlog.
        var behindReported = 0L;
        try
        {
        while (!abandoned.IsCancellationRequested)
        {
            // Drains every line available before waiting again, and checks for abandonment between
            // lines, so a stop past its deadline leaves at once.
            while (!abandoned.IsCancellationRequested && entries.TryRead(out var entry))
            {
                try { log.Write(entry.Source, entry.Hex, entry.Sent, entry.FrameUtc,
                    entry.Meta, entry.Protocol, entry.Reception, entry.Utc); }
                catch (Exception ex) { Report("A packet log line could not be written (" + ex.Message + "): " + entry.Hex); }
                if (abandoned.IsCancellationRequested) return;
                // After each line, a change in the log's error state is reported, so a recovery is
                // announced at the next success.
                ReportPacketLog(log);
                // Lines lost to overflow are reported at most once a minute.
                if (_time.GetElapsedTime(behindReported) < PacketLogBehindInterval) continue;
                if (ReportPacketLogBehind()) behindReported = _time.GetTimestamp();
            }
            if (abandoned.IsCancellationRequested) return;
            // WaitToReadAsync is false only once the channel is completed and empty, which is the
            // normal end after the pump finishes.
            if (await entries.WaitToReadAsync().ConfigureAwait(false)) continue;
            ReportPacketLogBehind();   // one last report of lines lost
            return;
        }
        }
        finally
        {
            // The log is disposed on every exit: drained, abandoned or faulted.
            log.Dispose();
        }
    }

    bool ReportPacketLogBehind()
    {
        var overflow = Interlocked.Read(ref _packetLogDropped);
        // Exchange claims the whole count at once, so each lost line is reported once. For
        // example, 30 lost with 10 reported names 20.
        var fresh = overflow - Interlocked.Exchange(ref _packetLogDropsReported, overflow);
        if (fresh <= 0) return false;
        Report($"The packet log is behind: {fresh} lines were not written.");
        return true;
    }

    SiteMemory OpenSiteMemory()
    {
        var now = _time.GetUtcNow();
        try
        {
            _options.BeforeSiteMemory?.Invoke();
            // An unreadable memory file is reported and read as absent, so the memory is learnt
            // again from the packet logs.
            var memory = SiteMemory.Load(Path.Combine(_options.Folder, "site-memory.json"), now, out var unreadable);
            if (unreadable is not null) Report("Site rules: " + unreadable + "; learning again from the packet logs.");
            if (memory is null)
            {
                memory = SiteMemory.Seed(Path.Combine(_options.Folder, PacketFolder), now);
                Report($"Site rules: learnt {memory.Senders} senders, {memory.Streams} streams and {memory.Types} message types from the packet logs.");
            }
            else Report($"Site rules: {memory.Senders} senders and {memory.Streams} streams remembered.");
            return memory;
        }
        catch (Exception ex) { Report("Site rules: the memory could not be opened (" + ex.Message + "); starting with an empty one."); return new SiteMemory(); }
    }

    async Task<SiteRules<Packet>> OpenSiteRulesAsync(bool lengthsOnly)
    {
        // Aggregator and SD9 feeds never started a memory task, so the first site frame starts one
        // here.
        var opening = _siteMemory ?? (_siteMemory = Task.Run(OpenSiteMemory));
        SiteMemory memory;
        try
        {
            memory = await opening.WaitAsync(SiteMemoryOpenWait, _time).ConfigureAwait(false);
            // Saves start only after a memory opened in time. A late memory starts them when it is
            // taken up, so an empty memory never overwrites the file.
            StartSiteMemorySaves();
        }
        catch (TimeoutException)
        {
            Report($"Site rules: the memory did not open within {SiteMemoryOpenWait.TotalSeconds} s; " +
                   "starting with an empty one until it has.");
            var run = _cts!.Token;
            // Announced only if the run is still going when the memory finally opens.
            _ = opening.ContinueWith(_ =>
            {
                if (!run.IsCancellationRequested)
                    Report("Site rules: the memory has opened late; it is taken up at the next frame.");
            }, TaskScheduler.Default);
            _lateSiteMemory = opening;
            memory = new SiteMemory();
        }
        StartSiteClock(memory);
        return new SiteRules<Packet>(memory, _options.SiteRulesHold, _cfg.SendTwoRow,
            lengthsOnly, _cfg.CounterHold, _cfg.DataHold);
    }

    /// <summary>
    /// The site rules' clock starts at the memory's newest moment when that lies ahead of
    /// the present, so remembered frames are not read as long gone.
    /// </summary>
    void StartSiteClock(SiteMemory memory)
    {
        var now = _time.GetUtcNow();
        // For example, a memory whose newest record is 10:05 while the clock reads 10:00 starts
        // the site clock at 10:05, which then advances in real time.
        _siteStart = memory.Newest is { } newest && newest > now ? newest : now;
        _siteStartTimestamp = _time.GetTimestamp();
    }

    /// <summary>Starts the serialiser the pump's saves ride on, so a write never waits on the disk.</summary>
    void StartSiteMemorySaves()
    {
        var path = Path.Combine(_options.Folder, "site-memory.json");
        // The writer callback runs on the serialiser, one snapshot at a time, so this captured
        // string needs no lock.
        string? failing = null; // the last error reported, so a disk that stays full is NOT re-reported at every interval
        _siteMemorySaves = new LatestWriter<byte[]>(snapshot =>
        {
            var error = SiteMemory.Write(path, snapshot, _options.OpenSiteMemory);
            if (error == failing) return;
            failing = error;
            Report(error is null ? "The site memory is being saved again." : "The site memory could not be saved: " + error);
        });
    }

    /// <summary>
    /// The memory that opened late is taken into whatever the rules remembered
    /// meanwhile, and the saves start. Called only on the pump.
    /// </summary>
    void TakeUpLateSiteMemory(SiteRules<Packet> rules)
    {
        var late = _lateSiteMemory;
        // Nothing happens until the late task has completed; the pump calls this at every site
        // frame and barrier.
        if (late is null || !late.IsCompleted) return;
        _lateSiteMemory = null;
        var memory = late.Result;
        // The site clock moves ahead only when the late memory holds newer records than the clock
        // has reached.
        if (memory.Newest is { } newest && newest > SiteNow())
            (_siteStart, _siteStartTimestamp) = (newest, _time.GetTimestamp());
        rules.Memory.TakeUp(memory);
        StartSiteMemorySaves();
        Report($"Site rules: the memory that opened late is taken up: " +
            $"{rules.Memory.Senders} senders and {rules.Memory.Streams} streams remembered.");
    }

    DateTimeOffset SiteNow() => _siteStart + _time.GetElapsedTime(_siteStartTimestamp);

    /// <summary>Snapshots on the pump and leaves the disk to be overtaken, if it is busy.</summary>
    void SaveSiteMemory(SiteRules<Packet> rules, DateTimeOffset now) =>
        _siteMemorySaves?.Write(rules.Memory.Snapshot(now));

    GenisysRules<Packet> OpenGenisysRules()
    {
        // Unlike the site memory, the Genisys memory is never seeded from the logs, and its saves
        // start at once.
        var path = Path.Combine(_options.Folder, "genisys-memory.json");
        var now = _time.GetUtcNow();
        GenisysMemory? memory;
        try
        {
            memory = GenisysMemory.Load(path, now, out var unreadable);
            if (unreadable is not null) Report("Genisys hold: " + unreadable + "; starting with an empty memory.");
            else if (memory is not null) Report($"Genisys hold: {memory.Stations} stations remembered.");
        }
        catch (Exception ex) { Report("Genisys hold: the memory could not be opened (" + ex.Message + "); starting with an empty one."); memory = null; }
        // A missing, unreadable or failing file leaves an empty memory; the clock then starts at
        // now or at the memory's newest record, whichever is later.
        memory ??= new GenisysMemory();
        (_genisysStart, _genisysStartTimestamp) =
            memory.Newest is { } newest && newest > now ? (newest, _time.GetTimestamp()) : (now, _time.GetTimestamp());
        var failing = default(string);
        _genisysSaves = new LatestWriter<byte[]>(snapshot =>
        {
            var error = SiteMemory.Write(path, snapshot, null);
            if (error == failing) return;
            failing = error;
            Report(error is null ? "The Genisys memory is being saved again." : "The Genisys memory could not be saved: " + error);
        });
        return new GenisysRules<Packet>(memory, null);
    }

    DateTimeOffset GenisysNow() => _genisysStart + _time.GetElapsedTime(_genisysStartTimestamp);

    /// <summary>The trial the decoder is asked to run: its neighbouring gains and the whole seconds left.</summary>
    GainTrialLaunch TrialLaunch(GainTrial trial)
    {
        // Only the offered arms reach the decoder: the seed's constants are neither
        // run nor scored.
        var neighbours = new List<decimal>();
        // Arms are in tenths of a dB, and the first is skipped. For example, arms 300, 280 and 320
        // offer 28.0 and 32.0 dB.
        neighbours.AddRange(trial.ArmsTenthDb.Skip(1).Select(a => (decimal)a / 10));
        // Whole seconds left, rounded down: 630.7 s left gives 630.
        return new GainTrialLaunch([.. neighbours],
            (long)Math.Floor((trial.Ends - _time.GetUtcNow()).TotalSeconds));
    }

    /// <summary>
    /// GainTenthDb 285 reads 28.5 dB, and 441000 scored samples read 10.0 s; a lane without a gate
    /// floor reads "none".
    /// </summary>
    static string DescribeBlock(GainBlockMessage b) =>
        string.Create(CultureInfo.InvariantCulture,
            $"SDR auto-tune: block {b.Block} (round {b.Round}) at {(decimal)b.GainTenthDb / 10:0.0} dB: scored {b.ScoredSamples / GainTrialBlock.LaneRate:0.0} s, worst second {b.WorstSecondPpm:0.0} ppm clipped; gate floor ") +
        string.Join(", ", b.Lanes.Select(l => string.Create(CultureInfo.InvariantCulture,
            $"ch {l.Channel} {(l.GateFloorDb is { } g ? g.ToString("0.0", CultureInfo.InvariantCulture) + " dB" : "none")}"))) +
        (b.Void ? "; void (" + (b.VoidReason ?? "no reason given") + ")." : ".");

    /// <summary>
    /// A process that has exited, or cannot be read, gives null rather than an exception.
    /// </summary>
    static (TimeSpan Cpu, long PrivateBytes)? SampleProcess(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return (process.TotalProcessorTime, process.PrivateMemorySize64);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Asks the trial, if there is one, to stop.</summary>
    public void StopTrial() => _lifecycle?.StopTrial();

    public bool CanStartTrial
    {
        get
        {
            // Refused while stopped, under a field runtime, or when the configuration is
            // ineligible or its settings have a problem; otherwise the lifecycle decides.
            if (!IsRunning || _options.SdrFieldRuntimeFolder is not null ||
                SdrSettings.GainTrialEligibility(_cfg) is not null ||
                SdrSettings.GainTrialSettingsProblem(_cfg) is not null) return false;
            return _lifecycle is { } current && current.CanBegin;
        }
    }

    /// <summary>
    /// Without a lifecycle, the answer is already known: reception is not running.
    /// </summary>
    public Task<string?> TrialBegunAsync() =>
        _lifecycle?.StartDecided ?? Task.FromResult<string?>("reception is not running");

    /// <summary>A snapshot of the committed configuration while holding its lock.</summary>
    public static CydelinFeederConfig CommittedCopy(CydelinFeederConfig cfg)
    {
        lock (Commits) return cfg.Clone();
    }

    Task<(IReadOnlyList<string> Senders, string? Problem)>? KnownSendersNow()
    {
        // Answered on the pump, so the sender list is read on the thread that owns the rules. A
        // queued step dropped by a stop answers "reception is stopping".
        var known = new TaskCompletionSource<(IReadOnlyList<string> Senders, string? Problem)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Admit(rules => TryRead(rules), () =>
            known.TrySetResult((Array.Empty<string>(), "reception is stopping"))))
            return null;
        return known.Task;

        void TryRead(SiteRules<Packet>? rules)
        {
            try
            {
                // Without live rules, a memory that has already opened is read directly; otherwise
                // the problem says whether the rules are off or the memory is still opening.
                known.TrySetResult(rules is not null
                    ? (rules.Memory.SenderIds(), null)
                    // No live rules: the memory may still be opening on its own task,
                    // or the rules are off for this feed.
                    : _siteMemory is { } opening && opening.IsCompletedSuccessfully
                        ? (opening.Result.SenderIds(), null)
                        : (Array.Empty<string>(), _siteMemory is null
                            ? "the site rules are off, so the site memory knows no sender"
                            : "the site memory has not opened yet, so it knows no sender"));
            }
            catch (Exception ex)
            {
                known.TrySetResult((Array.Empty<string>(),
                    "the site memory could not be read (" + ex.Message + ")"));
            }
        }
    }

    /// <summary>What a tab needs of the trial, or null when none is scheduled.</summary>
    public GainTrialView? TrialView() => _lifecycle?.View;

    /// <summary>
    /// Changes and saves the settings, unless the service stopped since the change began
    /// or the verification refuses it; the reason it was not saved, or null.
    /// </summary>
    string? ChangeSettings(CancellationToken writes, Action<CydelinFeederConfig> change, Func<string?>? verify)
    {
        // Held across the clone, verification and save, so two changes never interleave on the
        // settings file. A change begun before a stop is refused.
        lock (CydelinFeederConfig.FileLock)
        {
            if (writes.IsCancellationRequested) return WritesClosed;
            try
            {
                var next = _cfg.Clone();
                change(next);
                string? refused = null;
                // The copy is saved only if the run is still live and verify returns null. SaveIf
                // is also handed the Commits lock and the same change for the live configuration.
                if (!next.SaveIf(Path.Combine(_options.Folder, "atcsfeeder.json"),
                    () => !writes.IsCancellationRequested && (refused = verify?.Invoke()) is null,
                    Commits, () => change(_cfg)))
                    return refused ?? WritesClosed;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                or NotSupportedException or ArgumentException or InvalidOperationException) { return ex.Message; }
            return null;
        }
    }

    async Task RestartDecoderAsync(string why, Func<LaunchRecord, bool> needed, Action? done, bool revive = false)
    {
        // Waits for the gate, so a restart never overlaps a start, stop or another restart. The
        // done callback always runs, whatever the outcome.
        await _transitionGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Nothing happens when stopped, without a decoder, or when the current launch no
            // longer needs the restart.
            if (!IsRunning || _decoder is not { } decoder || !needed(_currentLaunch!)) return;
            // A failed supervisor is not restarted unless the caller asked to revive it.
            if (decoder.State == DecoderState.Failed && !revive)
            {
                Report($"SDR auto-tune: the decoder has given up: it is not started again {why}.");
                return;
            }
            Report($"SDR auto-tune: restarting the decoder {why}.");
            var stopping = _currentLaunch;
            // Before the stop: the old pid is never named while its process is ending.
            _receiver = null;
            _running = null;
            // Awaited: the run's CPU is final only once the process has ended.
            await decoder.StopAsync().ConfigureAwait(false);
            // The stopped launch's CPU is handed over only after StopAsync, once the process has
            // ended.
            if (stopping is not null) _lifecycle?.Stopped(stopping, decoder.TakeRunCpu());
            if (decoder.State == DecoderState.Failed && !revive)
            {
                Report($"SDR auto-tune: the decoder has given up: it is not started again {why}.");
                return;
            }
            // StartDecoder builds a new supervisor and launch record; the old supervisor is left
            // stopped.
            StartDecoder();
        }
        finally { _transitionGate.Release(); done?.Invoke(); }
    }

    /// <summary>What the settings card reports: the decoder's identity, named only when a hello confirms it.</summary>
    ReceiverReading ReceiverNow()
    {
        var receiver = _receiver;
        // A reading from an earlier launch is never shown; a contradicted one is withheld, with
        // the reason.
        if (receiver is not null && receiver.Launch == _currentLaunch?.Id)
            return receiver.Contradicted
                ? (null, "the decoder's hellos since it started show different receivers")
                : (receiver.Hello, null);
        return (null, "the decoder has reported no receiver since it started");
    }

    /// <summary>The dongle's identity as a hello describes it.</summary>
    static string ReceiverOf(HelloMessage hello) => string.Join("|",
        hello.Sdr?.Serial, hello.Sdr?.Side, hello.Sdr?.GainDb?.ToString(CultureInfo.InvariantCulture),
        string.Join(",", (hello.Lanes ?? Array.Empty<LaneHello>()).Select(l => System.FormattableString.Invariant($"{l.Channel}:{l.FrequencyHz}"))),
        hello.ExeSha256 ?? hello.Version);

    internal GainTrialState? GainTrial => _lifecycle?.State;
    internal Task GainTrialSettled => _lifecycle?.Settled ?? Task.CompletedTask;

    /// <summary>
    /// Waits until every step already completed is in the committed state, so the
    /// next save carries it.
    /// </summary>
    internal Task FlushGainTrialAsync() => _lifecycle?.FlushAsync() ?? Task.CompletedTask;

    void Report(string line)
    {
        // A throwing subscriber is ignored, so reporting can never break the pump, the writer or a
        // timer.
        try { Log?.Invoke(line); } catch (Exception) { }
    }

    /// <summary>
    /// A packet log failure surfaces in Log and clears on the next success.
    /// </summary>
    void ReportPacketLog(PacketLog log)
    {
        // Reported only on a change, so a log that keeps failing the same way is named once.
        var error = log.Error; // read once: the value printed is the value compared
        if (error == _packetLogError) return;
        _packetLogError = error;
        Report(error is null ? "The packet log is being written again." : "The packet log is failing: " + error);
    }

    void MaybeLogDropSample(ReadOnlySpan<byte> data, DropReason reason)
    {
        // With no subscriber, nothing is previewed or stamped.
        if (Log is not { } log) return;
        // A filtered datagram that looks forwardable gets its own warning, rate limited
        // apart from the quiet-period filter samples: at most one of each per 30 s.
        if (DropDiagnostics.LooksForwardable(data))
        {
            if (_time.GetElapsedTime(_lastDropWarnTs) >= DropSampleInterval)
            {
                _lastDropWarnTs = _time.GetTimestamp();
                log($"WARNING: filtered a datagram that looks forwardable ({reason}): {DropDiagnostics.Preview(data, 64)} — possible misclassification, please report.");
            }
            return;
        }
        if (_time.GetElapsedTime(_lastDropSampleTs) >= DropSampleInterval)
        {
            _lastDropSampleTs = _time.GetTimestamp();
            log($"Filtered sample ({reason}): {DropDiagnostics.Preview(data, 64)}");
        }
    }

    /// <summary>The senders heard this run, for the Senders panel.</summary>
    public IReadOnlyList<SenderCount> Senders() => _senders.Snapshot();

    /// <summary>The Senders panel's WIU count.</summary>
    public int Wius() => _senders.Wius(_time.GetUtcNow());

    /// <summary>
    /// The per-channel Hz line: the lane's payload rate, or the whole feed's for a null
    /// channel (aggregator feed, decoder audio).
    /// </summary>
    public ChannelCount ChannelHeard(int? channel = null) => _channels.Of(channel);

    /// <summary>
    /// Lists this computer's audio devices, and the receivers of every default transport, through
    /// the decoder asked with no radio.
    /// </summary>
    public static Task<DecoderInventory> ListAudioInputAsync() =>
        DecoderDevices.ListInputsAsync(new DecoderLaunch(GatedDecoder.DefaultPath, Array.Empty<string>()),
            DecoderDevices.Timeout);

    public FeederStatus Snapshot()
    {
        // Counters are read one at a time, so the snapshot is not atomic across fields; queue
        // depths come from the channels' current counts.
        var d = _decoder;
        return new FeederStatus(
            _cfg.Source,
            _sourceState,
            d is null ? null : new DecoderStatus(d.State, d.Restarts, d.LastExitCode, d.LastHello, d.LastStatus, d.PeakMemoryBytes, d.LastByeRecording, d.LastGenisysHello, d.LastGenisysStatus, d.LastNativeFault),
            _cfg.Sending,
            _uplinks.Select(l => new UplinkStatus(l.Label, l.Id, l.Uplink.State, l.Resend.Waiting.Count, l.Uplink.LastAggregator, l.Uplink.RetryCount)).ToList(),
            Interlocked.Read(ref _in),
            Interlocked.Read(ref _out),
            Interlocked.Read(ref _sent),
            new DropCounts(
                Interlocked.Read(ref _dropEmpty),
                Interlocked.Read(ref _dropKeepalive),
                Interlocked.Read(ref _dropStatus),
                Interlocked.Read(ref _dropStats),
                Interlocked.Read(ref _dropRejected)),
            _packetLogError,
            _siteCounts,
            _packets?.Reader.Count ?? 0,
            _logEntries?.Reader.Count ?? 0,
            Interlocked.Read(ref _packetLogDropped),
            Interlocked.Read(ref _resent),
            Interlocked.Read(ref _resendDropped),
            Interlocked.Read(ref _packetsDropped));
    }

    /// <summary>
    /// Each periodic action runs behind its own guard: a keepalive that fails on a lost
    /// link must never sink the timer, and a failure is reported and survived.
    /// Never guards the packet path.
    /// </summary>
    internal static void GuardTick(Action tick, Action<string>? log, string label)
    {
        // Any exception is logged with the label and swallowed, so the timer keeps firing.
        try { tick(); }
        catch (Exception ex) { log?.Invoke(label + " tick error (recovered): " + ex.Message); }
    }

    public async Task StopAsync()
    {
        // Cancelled before waiting on the gate, so a settings change racing a slow start or
        // restart is refused at once.
        _writes.Cancel();
        await _transitionGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!IsRunning) return;
            IsRunning = false;
            await StopInternalAsync().ConfigureAwait(false);
            Log?.Invoke("Stopped.");
        }
        finally { _transitionGate.Release(); }
    }

    async Task StopInternalAsync()
    {
        string? unsaved = null;
        // The decoder stops first and the source loop next, so no new packet arrives. The channel
        // is then completed, and the pump drains what remains.
        if (_decoder is not null) await _decoder.StopAsync().ConfigureAwait(false);
        _cts?.Cancel();
        if (_sourceLoop is not null) { try { await _sourceLoop.ConfigureAwait(false); } catch { } _sourceLoop = null; }
        _packets?.Writer.TryComplete();
        if (_pump is not null)
        {
            // Never let a pump fault skip the remaining cleanup.
            try { await _pump.ConfigureAwait(false); }
            catch (Exception ex) { Log?.Invoke("The packet queue failed: " + ex.Message); }
            _pump = null;
        }
        // Completed only after the pump ends, so the lines for the final outcomes and resends are
        // still queued.
        _logEntries?.Writer.TryComplete();
        // Both memory savers and the trial's save begin stopping at once and run alongside the log
        // writer's wait.
        var memorySaved = _siteMemorySaves?.StopAsync(SiteMemoryStopWait, _time);
        var genisysSaved = _genisysSaves?.StopAsync(SiteMemoryStopWait, _time);
        var trialSaved = _lifecycle?.StopAsync(SiteMemoryStopWait);
        if (_logWriter is not null)
        {
            try { await _logWriter.WaitAsync(PacketLogStopWait, _time).ConfigureAwait(false); }
            catch (TimeoutException)
            {
                // Past the deadline, the writer is abandoned. The unwritten count is the lines
                // still queued plus the overflow not yet reported.
                _logAbandon?.Cancel();
                var unwritten = (_logEntries?.Reader.Count ?? 0)
                    + Interlocked.Read(ref _packetLogDropped) - Interlocked.Read(ref _packetLogDropsReported);
                Report($"The packet log did not finish within {PacketLogStopWait.TotalSeconds} s: {unwritten} lines were not written.");
            }
            catch (Exception ex) { Report("The packet log failed: " + ex.Message); }
            _logWriter = null;
        }
        _logAbandon = null;
        if (memorySaved is not null && !await memorySaved.ConfigureAwait(false))
            Report($"The site memory was not saved within {SiteMemoryStopWait.TotalSeconds} s.");
        if (genisysSaved is not null && !await genisysSaved.ConfigureAwait(false))
            Report($"The Genisys memory was not saved within {SiteMemoryStopWait.TotalSeconds} s.");
        if (trialSaved is not null && (unsaved = await trialSaved.ConfigureAwait(false)) is not null)
            Report("The gain trial's state could not be saved at the stop: " + unsaved + ".");
        _siteMemorySaves = null;
        _genisysSaves = null;
        _siteMemory = null;
        _lateSiteMemory = null;
        if (_keepAliveTimer is not null) { await _keepAliveTimer.DisposeAsync().ConfigureAwait(false); _keepAliveTimer = null; }
        if (_idleTimer is not null) { await _idleTimer.DisposeAsync().ConfigureAwait(false); _idleTimer = null; }
        // The list is swapped for an empty one before disposal, so Snapshot and late timers see no
        // uplinks.
        var links = _uplinks;
        _uplinks = Array.Empty<(string Label, string Id, PitchUplink Uplink, Resend Resend)>();
        await Task.WhenAll(links.Select(link => link.Uplink.DisposeAsync().AsTask())).ConfigureAwait(false);
        _logEntries = null;
        _packets = null;
        _source = null;
        _cts?.Dispose();
        _cts = null;
        _sourceState = SourceState.Idle;
    }

    /// <summary>
    /// Disposal is a stop, with the same gate and order.
    /// </summary>
    public ValueTask DisposeAsync() => new ValueTask(StopAsync());

    /// <summary>The decoder process: its own pid, and the launch it belongs to.</summary>
    sealed record RunningProcess(int Pid, long Launch);

    /// <summary>The dongle a decoder's hello reported, and whether a later hello contradicted it.</summary>
    sealed record Receiver(long Launch, HelloMessage Hello, bool Contradicted);

    /// <summary>
    /// One datagram on its way: what it is and how to collect it into the feed log.
    /// </summary>
    sealed record Packet(
        string Payload,
        string Source,
        string? FrameUtc,
        string? Protocol,
        int? Channel = null,
        FrameReception? Reception = null,
        string? ReceiverPath = null,
        bool Send = true,   // false: seen and logged, deliberately not sent (rule decision)
        SiteRole Site = SiteRole.None,
        byte[]? Relay = null,
        // The packet log's sd9 column for a Genisys-protocol packet: the decoder's
        // counting state, which does not travel with the SD9 escape.
        string? Sd9 = null,
        // A packet born off a trial's gain measurement is tagged; the tag goes to
        // the feed log and to the trial lifecycle's counters.
        TrialTag? Trial = null,
        // A step of the gain trial riding the packet queue, run on the pump between
        // the packets around it, with the pump's own site rules. Null is a packet.
        Action<SiteRules<Packet>?>? Barrier = null);

    /// <summary>
    /// One log line on its way to the writer thread. A packet log failure must never stop the
    /// packets.
    /// </summary>
    sealed record PacketLogEntry(
        DateTimeOffset Utc,
        string Source,
        string Hex,
        bool Sent,
        string? FrameUtc,
        string? Meta,
        string? Protocol,
        FrameReception? Reception);

    /// <summary>What the gain trial may see and do of the service.</summary>
    sealed class TrialHost(FeederService service, CancellationToken writes) : CYDELIN.Feeder.Core.Tuning.IGainTrialHost
    {
        /// <summary>
        /// The host holds the token of the run that created it, so after that run stops none of its
        /// changes save, even once a later run starts.
        /// </summary>
        public CydelinFeederConfig Config => service._cfg;
        public TimeProvider Time => service._time;
        public string Folder => service._options.Folder;
        public bool FieldRuntime => service._options.SdrFieldRuntimeFolder is not null;
        /// <summary>The injected sampler, or the real one when nothing was injected.</summary>
        public Func<int, (TimeSpan Cpu, long PrivateBytes)?>? Sampler =>
            service._options.SampleDecoder ?? (service._options.StartDecoder is not null ? null : SampleProcess);
        /// <summary>The named decoder process.</summary>
        public (int Pid, long Launch)? DecoderProcess => service._running is { } process ? (process.Pid, process.Launch) : null;
        /// <summary>The per-run evidence queue.</summary>
        public int EvidenceQueue => service._options.TrialEvidenceQueue ?? 100_000;
        public TimeSpan? TrialLength => service._options.TrialLength;
        /// <summary>The service is stopping: after this, no change may be saved.</summary>
        public bool WritesClosed => writes.IsCancellationRequested;
        public ReceiverReading Receiver => service.ReceiverNow();
        public void Report(string line) => service.Report(line);
        /// <summary>
        /// Runs on the thread pool, so a trial step never waits here on the transition gate.
        /// </summary>
        public void Restart(string why, Func<LaunchRecord, bool> needed, Action? done, bool revive) =>
            _ = Task.Run(() => service.RestartDecoderAsync(why, needed, done, revive));
        /// <summary>
        /// No dropped callback: a step lost to a stop is not told.
        /// </summary>
        public bool Admit(Action barrier) => service.Admit(_ => barrier(), null);
        public Task<(IReadOnlyList<string> Senders, string? Problem)>? KnownSendersNow() => service.KnownSendersNow();
        public Task<SiteMemory>? SiteMemory => service._siteMemory;
        public string? ChangeSettings(Action<CydelinFeederConfig> change, Func<string?>? verify) =>
            service.ChangeSettings(writes, change, verify);
    }

    /// <summary>
    /// None is delivered directly; Teach, Check and Length go through the site rules; Genisys goes
    /// through the Genisys hold.
    /// </summary>
    enum SiteRole { None, Teach, Check, Length, Genisys }

    /// <summary>
    /// One resend queue: the bundles waiting, and how many were out of their window
    /// (or overflowed); a run of either is reported at one-minute intervals, never
    /// per-packet.
    /// </summary>
    sealed class Resend
    {
        /// <summary>
        /// Losses since the last report: age-outs in Old and evictions in Over. ReportedAt stamps
        /// that report.
        /// </summary>
        public long Old;
        public long Over;
        public long ReportedAt;
        /// <summary>
        /// Changed only on the pump, in oldest-first order; Snapshot and NextAsync only read its
        /// count.
        /// </summary>
        public readonly Queue<(byte[] Bytes, long At, string Payload)> Waiting = [];
    }
}
