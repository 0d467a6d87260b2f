/*
 * Runs one decoder process at a time and decides what happens when it ends. Start puts RunAsync on
 * a background task, which either hands a native launch to RunNativeAsync, where any fault ends
 * supervision for good, or loops RunOnceAsync and picks a restart delay from each run's outcome.
 * Each run drains stderr and parses stdout on their own tasks while a one-second ticker lets the
 * watchdog kill a decoder that has gone quiet. Parsed lines update the last hello and status,
 * check the radio serial, and feed the optional RF observation and live tuning sessions; callers
 * learn of state, log lines and exits only through events.
 */
using System.Text;
using CYDELIN.Feeder.Core.Tuning;

namespace CYDELIN.Feeder.Core;

/// <summary>Supervises the decoder process: starts it, reads its status lines, and restarts it when it fails or hangs.</summary>
public sealed class DecoderSupervisor : IAsyncDisposable
{
    /// <summary>Exit code of a decoder that refused its configuration.</summary>
    public const int ConfigurationError = 2;
    /// <summary>Exit code of a decoder whose input failed.</summary>
    public const int InputFailed = 3;

    /// <summary>
    /// Not readonly: when a relaunch function is given, each restart replaces this with a freshly
    /// planned launch, and later stop windows and restart budgets read the replacement.
    /// </summary>
    private DecoderLaunch _launch;
    private readonly Func<DecoderLaunch>? _relaunch;
    private readonly TimeProvider _time;
    private readonly DecoderStarter _start;
    private readonly string? _expectedSha256;
    private readonly Func<IReadOnlyList<string>>? _runtimeWarnings;
    private readonly Func<Task>? _beforeStart;
    private readonly string? _expectedSdrSerial;
    private readonly RfObservationOptions? _rfOptions;
    /// <summary>
    /// Replaced at the start of every run and read from other threads through RfObservations, so it
    /// is written and read with Volatile.
    /// </summary>
    private RfObservationSession? _rfObservations;
    private readonly LiveSdrOptions? _liveOptions;
    private CYDELIN.Feeder.Core.Tuning.LiveSdrSession? _liveTuning;
    private Task? _run;
    /// <summary>
    /// Written only under _stateGate, so the two-argument SetState can compare and set it in one
    /// step; it is read without the lock.
    /// </summary>
    private volatile DecoderState _state;
    private int _restarts;
    /// <summary>
    /// Joined text of the run-wide problems last logged, kept so OnStatus logs only when that set
    /// changes; cleared at each run start.
    /// </summary>
    private volatile string? _problems;
    private int? _lastExitCode;
    private long? _peakMemoryBytes;
    /// <summary>
    /// Filled at the end of a gain-trial run and emptied by TakeRunCpu, so each run's CPU figure is
    /// handed out at most once.
    /// </summary>
    private (int Id, TimeSpan Cpu)? _lastRunCpu;
    private long? _loggedCheckpoint;
    /// <summary>
    /// Wall-clock time at which OnStatus next logs a full status line; pushed an hour ahead each
    /// time it fires and reset at each run start.
    /// </summary>
    private DateTimeOffset _nextHourlyStatus;
    private StatusMessage? _runStatus;
    /// <summary>
    /// True once the run sent a bye; when a run ends without one, its last status line is logged
    /// instead.
    /// </summary>
    private bool _runBye;
    /// <summary>
    /// Set on the first unreadable status line of a run, so its warning is logged once per run
    /// rather than every second.
    /// </summary>
    private bool _runStatusUnread;
    /// <summary>
    /// Zero means no process; ProcessId turns zero into null.
    /// </summary>
    private int _processId;
    private readonly RestartBackoff _backoff = new();
    /// <summary>
    /// Completed once by StopAsync. Running continuations asynchronously keeps the supervision loop
    /// from resuming inside the caller's TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource _stop = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Guards _state writes and the exit code, peak memory and run CPU fields, which the
    /// supervision task writes and other threads read.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Per channel, the lane problem text last logged, so a lane's problems are logged only on
    /// change; null means the lane had none.
    /// </summary>
    private readonly Dictionary<int, string?> _laneProblems = new();
    private readonly Dictionary<int, long> _laneCheckpoints = new();
    /// <summary>
    /// Completed by the first FailNative call; the native loop waits on it alongside process exit
    /// and stop so a fault stops the process at once.
    /// </summary>
    private readonly TaskCompletionSource _nativeFaultSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public DecoderSupervisor(DecoderLaunch launch, TimeProvider? time = null, DecoderStarter? start = null,
        string? expectedSha256 = null, Func<IReadOnlyList<string>>? runtimeWarnings = null, Func<Task>? beforeStart = null,
        string? expectedSdrSerial = null, RfObservationOptions? rfObservations = null, LiveSdrOptions? liveTuning = null,
        Func<DecoderLaunch>? relaunch = null)
    {
        _launch = launch;
        _relaunch = relaunch;
        _time = time ?? TimeProvider.System;
        _start = start ?? new DecoderStarter(DecoderProcess.Start);
        _expectedSha256 = expectedSha256;
        _runtimeWarnings = runtimeWarnings;
        _beforeStart = beforeStart;
        _expectedSdrSerial = expectedSdrSerial;
        // A bad RF observation setting throws here, from the constructor, before anything is
        // started.
        rfObservations?.Validate();
        _rfOptions = rfObservations;
        _liveOptions = liveTuning;
    }

    /// <summary>Asks the supervisor to stop and waits for the supervision task to finish.</summary>
    public async Task StopAsync()
    {
        // TrySetResult makes repeated or concurrent stops harmless; a stop before Start leaves
        // nothing to await.
        _stop.TrySetResult();
        if (_run is not null) await _run.ConfigureAwait(false);
    }

    public event Action<string>? Log;
    /// <summary>Every decoder line, parsed. A hello is followed by its status lines.</summary>
    public event Action<DecoderMessage>? Message;
    public event Action<HelloMessage>? HelloRefused;
    public event Action<DecoderState>? StateChanged;
    /// <summary>Fires when the decoder exits on its own, not when the supervisor stops it.</summary>
    public event Action<int>? Exited;

    /// <summary>The running decoder's process id, or null when none runs.</summary>
    public int? ProcessId
    {
        get
        {
            // Volatile read because the supervision task sets and clears this field while callers
            // poll it.
            var id = Volatile.Read(in _processId);
            return id == 0 ? null : id;
        }
    }
    /// <summary>The supervisor's current state.</summary>
    public DecoderState State => _state;
    public int Restarts => Volatile.Read(in _restarts);
    /// <summary>
    /// The lock makes the nullable int read and write whole across threads.
    /// </summary>
    public int? LastExitCode { get { lock (_stateGate) return _lastExitCode; } private set { lock (_stateGate) _lastExitCode = value; } }
    public HelloMessage? LastHello { get; private set; }
    public StatusMessage? LastStatus { get; private set; }
    /// <summary>The recording status from the decoder's last bye line.</summary>
    public RecordingStatus? LastByeRecording { get; private set; }
    public RfObservationSession? RfObservations => Volatile.Read(in _rfObservations);
    /// <summary>The last run's process id and CPU time, taken once.</summary>
    public (int Id, TimeSpan Cpu)? TakeRunCpu()
    {
        // Read and clear in one locked step, so two callers cannot both get the same run's figure.
        lock (_stateGate) { var cpu = _lastRunCpu; _lastRunCpu = null; return cpu; }
    }
    /// <summary>Highest observed process memory.</summary>
    public long? PeakMemoryBytes { get { lock (_stateGate) return _peakMemoryBytes; } private set { lock (_stateGate) _peakMemoryBytes = value; } }
    public LiveSdrSession? LiveTuning => Volatile.Read(in _liveTuning);
    /// <summary>Start run(s) → the supervision task; completes only after stop or a non-clean end.</summary>
    public void Start()
    {
        // A supervisor runs once; a second start would race two supervision loops over the same
        // fields.
        if (_run is not null) throw new InvalidOperationException("The supervisor has already started.");
        // Set before the task exists, so State already reads Starting when Start returns.
        lock (_stateGate) _state = DecoderState.Starting;
        _run = Task.Run(RunAsync);
    }
    /// <inheritdoc cref="StopAsync" />
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>The first native fault's reason; once set, a new run must be started explicitly.</summary>
    public string? LastNativeFault => Volatile.Read(in _nativeFault);
    public event Action<string>? NativeFault;
    private GenisysDecoderSession? _nativeSession;
    private string? _nativeFault;
    public void FailNative(string reason)
    {
        // Only the first reason is stored; every later call returns here, so a cascade of
        // follow-on failures cannot overwrite the cause or signal twice.
        if (Interlocked.CompareExchange(ref _nativeFault, reason, null) is not null)
            return;
        // Tells the native session, wakes the native loop through the signal, then logs and
        // notifies listeners; a throwing listener is logged and does not undo the fault.
        _nativeSession?.Fail(reason);
        _nativeFaultSignal.TrySetResult();
        Write("Native Genisys fault: " + reason + " Explicit new run required.");
        try { NativeFault?.Invoke(reason); }
        catch (Exception ex) { Write("Native fault listener failed: " + ex.Message); }
    }
    public GenisysHelloMessage? LastGenisysHello { get; private set; }
    public GenisysStatusMessage? LastGenisysStatus { get; private set; }

    /// <summary>
    /// Shared between the stdout reader, which sets it from hello lines, and the run loop, which
    /// reads Rejected once the run ends. Accepted starts true when no serial is expected.
    /// </summary>
    sealed class RunIdentity { public bool Accepted; public bool Rejected; }

    async Task<string?> ReadStderrAsync(IDecoderProcess process)
    {
        // Stderr lines may be up to 1 MiB. Every complete line is logged, and the last one is
        // returned so the restart logic can test it with RadioAway.
        var reader = new LineReader(process.Stderr, LineReader.DefaultMaxLineBytes);
        string? last = null;
        try
        {
            await foreach (var line in reader.ReadLinesAsync().ConfigureAwait(false))
            { Write("decoder: " + line); last = line; }
            // A final fragment without a line end is counted but not logged, so it cannot become
            // the returned last line.
            if (reader.IncompleteBytes > 0) Write($"The decoder's log ended mid-line ({reader.IncompleteBytes} bytes discarded).");
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { Write("The decoder's log ended: " + ex.Message); }
        return last;
    }

    async Task RunAsync()
    {
        // A native launch follows its own path and never takes part in the restart loop below.
        if (_launch.Genisys is not null)
        {
            await RunNativeAsync().ConfigureAwait(false);
            return;
        }
        try
        {
            // Each pass is one decoder run followed by a decision: stop, give up, or wait and
            // restart.
            while (!_stop.Task.IsCompleted)
            {
                RunOutcome outcome;
                // The filter leaves IQ replay failures to the outer catch, which marks the
                // supervisor Failed; for live input a failed run is reported and treated as an
                // ordinary run with no exit code.
                try { outcome = await RunOnceAsync().ConfigureAwait(false); }
                catch (Exception ex) when (!_launch.Arguments.Contains("--iq-wav"))
                {
                    await ReportFailureAsync(ex).ConfigureAwait(false);
                    // No exit code, not killed, zero run time: unless a stop came meanwhile, this
                    // falls through to the normal backoff with a zero run length.
                    outcome = new(null, false, _stop.Task.IsCompleted, TimeSpan.Zero);
                }
                // A native record seen during an ordinary launch faults the supervisor, and that
                // fault is never retried.
                if (LastNativeFault is not null)
                {
                    SetState(DecoderState.Failed);
                    return;
                }
                if (outcome.Stopped) break;
                // A recording replay runs once: exit code 0 without a kill ends supervision as
                // Stopped, anything else as Failed.
                if (_launch.Arguments.Contains("--iq-wav"))
                {
                    var finished = outcome.ExitCode == 0 && !outcome.Killed;
                    Write(finished ? "IQ replay finished." : "IQ replay failed: not restarting the recording. Fix the input and start again.");
                    SetState(finished ? DecoderState.Stopped : DecoderState.Failed);
                    return;
                }
                // A hang kill can also leave exit code 2, so only a decoder that exited on its own
                // with it counts as a refused configuration.
                if (outcome.ExitCode == ConfigurationError && !outcome.Killed)
                {
                    Write("The decoder refused its configuration (exit code 2): not restarting it. Fix the settings and start again.");
                    SetState(DecoderState.Failed);
                    return;
                }
                // A radio that never opened restarts soon; one lost after a clean run restarts from the drop backoff.
                var budget = _launch.RadioStartBudget();
                // An attach failure is a start that threw DecoderInputAwayException, or an exit
                // with code 3, not killed, within 5 s plus the radio budget. With a zero budget
                // any such exit counts; otherwise stderr's last line must match RadioAway.
                // Example: budget 20 s, exit 3 after 12 s, last line a ready-wait timeout, so the
                // restart waits only RestartBackoff.First.
                var attachFailed = outcome.InputAway
                    || outcome.ExitCode == InputFailed && !outcome.Killed && outcome.RanFor < InputAwayWithin + budget
                        && (budget == TimeSpan.Zero || RadioAway(outcome.LastLog));
                // A code-3 exit that is not an attach failure and came after a run of at least
                // RestartBackoff.CleanRun counts as a dropped radio and uses the drop backoff;
                // every other end uses the backoff for its run length.
                var dropped = !attachFailed && outcome.ExitCode == InputFailed && !outcome.Killed
                    && outcome.RanFor >= RestartBackoff.CleanRun;
                var delay = attachFailed ? RestartBackoff.First : dropped ? _backoff.NextAfterDrop() : _backoff.Next(outcome.RanFor);
                // The delay runs on the injected TimeProvider, so a test clock can advance it.
                var wait = Task.Delay(delay, _time);
                SetState(DecoderState.Restarting);
                Write($"Restarting the decoder in {delay.TotalSeconds:0} s.");
                // A stop during the wait ends the loop at once; the restart count grows only when
                // a restart really goes ahead.
                if (await Task.WhenAny(wait, _stop.Task).ConfigureAwait(false) != wait) break;
                Interlocked.Increment(ref _restarts);
            }
        }
        catch (Exception ex)
        {
            await ReportFailureAsync(ex).ConfigureAwait(false);
            SetState(DecoderState.Failed);
            return;
        }
        // Reached after a stop, whether it came during a run or during a wait.
        SetState(DecoderState.Stopped);
    }

    async Task RunNativeAsync()
    {
        try
        {
            // One session per supervisor: after a native fault a new run needs a new supervisor,
            // as the loop below never restarts.
            _nativeSession = new(_launch.Genisys!, _time);
            if (_beforeStart is not null) await _beforeStart().ConfigureAwait(false);
            // A stop that came during the pre-start hook means no process is launched.
            if (_stop.Task.IsCompleted) { SetState(DecoderState.Stopped); return; }
            foreach (var warning in _runtimeWarnings?.Invoke() ?? [])
                Write("WARNING: " + warning);
            using var process = _start(_launch);
            using var readersStop = new CancellationTokenSource();
            using var ticker = new PeriodicTimer(CheckInterval, _time);
            Write($"Decoder started (process {process.Id}): {Describe(_launch)}");
            // Stdout is parsed on its own task with a token the loop can cancel; stderr is only
            // drained and logged.
            var stdout = Task.Run(() => ReadNativeStdoutAsync(process, readersStop.Token));
            var stderr = Task.Run(() => ReadStderrAsync(process));
            // In this method the flag means the process has ended, whether on its own or through
            // StopProcessAsync.
            bool ended = false;
            long? byeAt = null;
            while (true)
            {
                var tick = ticker.WaitForNextTickAsync().AsTask();
                // A fault raised by the stdout reader completes the fault signal, which stops the
                // process the same way an outside stop does.
                var winner = await Task.WhenAny(process.Exited, _stop.Task, _nativeFaultSignal.Task, tick).ConfigureAwait(false);
                if (winner == process.Exited) { ended = true; break; }
                if (winner == _stop.Task || winner == _nativeFaultSignal.Task)
                {
                    ended = await StopProcessAsync(process).ConfigureAwait(false);
                    break;
                }
                // Checked once a tick; the stall limit is the one named in the fault message.
                if (_nativeSession.IsStalled)
                {
                    FailNative("No fresh native status/progress for sixty seconds.");
                    ended = await StopProcessAsync(process).ConfigureAwait(false);
                    break;
                }
                // Timed from the first tick that sees the session complete; from then the process
                // has NativeByeExitTimeout, 10 s, to exit.
                if (_nativeSession.Completed) byeAt ??= _time.GetTimestamp();
                if (byeAt is { } b && _time.GetElapsedTime(b) >= NativeByeExitTimeout)
                {
                    FailNative($"Native process still running {NativeByeExitTimeout.TotalSeconds:0} s after its bye.");
                    ended = await StopProcessAsync(process).ConfigureAwait(false);
                    break;
                }
            }
            PeakMemoryBytes = process.PeakMemoryBytes;
            // Only an ended process has an exit code; the readers then get 2 s to drain. If it
            // outlived the kill, the stdout reader is cancelled and the run is faulted.
            if (ended)
            {
                LastExitCode = await process.Exited.ConfigureAwait(false);
                try { await Task.WhenAll(stdout, stderr).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
                catch (TimeoutException) { FailNative("Native stdout/stderr final drain timed out."); readersStop.Cancel(); }
            }
            else
            {
                FailNative("Native process did not stop within the bounded shutdown.");
                readersStop.Cancel();
            }
            // A run is clean only with a completed session and exit code 0; anything else adds
            // this fault unless an earlier one already holds.
            if (!_nativeSession.Completed || LastExitCode != 0) FailNative("Native process ended without a clean final bye/exit.");
            SetState(LastNativeFault is null ? DecoderState.Stopped : DecoderState.Failed);
        }
        catch (Exception ex) { FailNative("Native supervision failed: " + ex.Message); SetState(DecoderState.Failed); }
    }

    async Task ReadNativeStdoutAsync(IDecoderProcess process, CancellationToken stop)
    {
        // Native lines are capped at 64 KiB; any oversize line, even one already discarded by the
        // reader, faults the run.
        var reader = new LineReader(process.Stdout, 64 * 1024);
        try
        {
            await foreach (var line in reader.ReadLinesAsync(stop).ConfigureAwait(false))
            {
                if (reader.OversizeLines > 0) FailNative("Oversize native stdout line discarded.");
                // After a fault the rest of stdout is still read, so the pipe drains and the
                // process can exit, but nothing more is parsed or published.
                if (LastNativeFault is not null) continue;
                var message = DecoderProtocol.Parse(line, out var error);
                if (message is null) { FailNative("Malformed native stdout: " + error); continue; }
                // When a hash is expected, a native hello naming another executable faults the run
                // before the session sees it.
                if (message is GenisysHelloMessage helloWithHash && _expectedSha256 is not null
                    && !helloWithHash.DecoderSha256.Equals(_expectedSha256, StringComparison.OrdinalIgnoreCase))
                { FailNative("Native decoder SHA-256 differs from the qualified executable."); continue; }
                // The session judges sequence and content; a verdict fault becomes the run's fault
                // and the message is not published.
                var verdict = _nativeSession!.Accept(message);
                if (verdict.IsFault) { FailNative(verdict.Error!); continue; }
                if (message is GenisysHelloMessage hello)
                { LastGenisysHello = hello; SetState(DecoderState.Starting, DecoderState.Running); }
                else if (message is GenisysStatusMessage status) LastGenisysStatus = status;
                else if (message is GenisysByeMessage bye)
                {
                    // The bye's counters become the last status, so readers see final totals even
                    // without a later status line.
                    LastGenisysStatus = new(bye.Run, bye.Sequence, bye.Utc, bye.Counters);
                    Write($"Native decoder bye ({bye.Reason}), run {bye.Run}.");
                }
                try { Message?.Invoke(message); }
                catch (Exception ex) { FailNative("Native message listener failed: " + ex.Message); }
            }
            if (reader.IncompleteBytes > 0) FailNative("Truncated native stdout.");
            if (reader.OversizeLines > 0) FailNative("Oversize native stdout line discarded.");
            // Output ending with no bye is a fault even when the process exits 0.
            if (!_nativeSession!.Completed) FailNative("Native stdout EOF without bye.");
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        { FailNative("Native stdout read failed: " + ex.Message); }
    }

    /// <summary>Fails and completes the run's RF observations, then logs the supervisor failure.</summary>
    async Task ReportFailureAsync(Exception ex)
    {
        // Read through the property, so this fails the current run's session, if any; the
        // completion call's true argument flags the run as failed.
        if (RfObservations is { } observations)
        {
            observations.Fail("Decoder supervision failed: " + ex.Message);
            await observations.CompleteAsync(null, true).ConfigureAwait(false);
        }
        Write($"The decoder supervisor failed: {ex}");
    }
    /// <summary>
    /// One run's result as the restart logic sees it: exit code (null if none is known), whether it
    /// was killed or its radio identity refused, whether a stop ended it, how long it ran, whether
    /// the start itself reported the input away, and stderr's last line.
    /// </summary>
    sealed record RunOutcome(int? ExitCode, bool Killed, bool Stopped, TimeSpan RanFor, bool InputAway = false, string? LastLog = null);

    async Task<RunOutcome> RunOnceAsync()
    {
        // Each run gets a fresh observation session, and the fields below are reset, so nothing
        // from the previous run leaks into its state or log comparisons.
        var observations = _rfOptions is null ? null : new RfObservationSession(_rfOptions);
        Volatile.Write(ref _rfObservations, observations);
        LastHello = null;
        LastStatus = null;
        PeakMemoryBytes = null;
        _loggedCheckpoint = null;
        _nextHourlyStatus = _time.GetUtcNow() + HourlyStatus;
        _laneProblems.Clear();
        _laneCheckpoints.Clear();
        _runStatus = null;
        _runBye = false;
        _runStatusUnread = false;
        LastByeRecording = null;
        _problems = null;
        SetState(DecoderState.Starting);
        IDecoderProcess process;
        try
        {
            if (_beforeStart is not null) await _beforeStart().ConfigureAwait(false);
            if (_stop.Task.IsCompleted)
            {
                if (observations is not null) await observations.CompleteAsync(null, false).ConfigureAwait(false);
                // A stop during the pre-start hook returns Stopped without launching anything.
                return new(null, false, true, TimeSpan.Zero);
            }
            foreach (var warning in _runtimeWarnings?.Invoke() ?? [])
                Write("WARNING: " + warning);
            // A restart plans its launch afresh; the first launch uses the one it was given.
            if (_relaunch is not null && Restarts > 0) _launch = _relaunch();
            // A throw from the hook, the warnings or the start itself lands in the catch below,
            // which reports an outcome instead of failing the supervisor.
            process = _start(_launch);
        }
        catch (Exception ex)
        {
            if (observations is not null) await observations.CompleteAsync(null, false).ConfigureAwait(false);
            Write($"The decoder did not start: {ex.Message}");
            // Only a DecoderInputAwayException marks the outcome input-away, which the restart
            // logic treats as an attach failure.
            return new(null, false, false, TimeSpan.Zero, ex is DecoderInputAwayException);
        }
        using (process)
        {
            // Live tuning exists only when configured and the process takes commands; the session
            // writes to the decoder's command input.
            CYDELIN.Feeder.Core.Tuning.LiveSdrSession? live = _liveOptions is not null
                && process is IDecoderCommandProcess commandProcess
                    ? new CYDELIN.Feeder.Core.Tuning.LiveSdrSession(
                        _liveOptions,
                        commandProcess.CommandInput,
                        _time)
                    : null;
            try
            {
                Volatile.Write(ref _liveTuning, live);
                Volatile.Write(ref _processId, process.Id);
                var started = _time.GetTimestamp();
                // With no expected serial the run counts as accepted from the start; otherwise it
                // waits for a matching hello.
                var identity = new RunIdentity { Accepted = _expectedSdrSerial is null };
                // The watchdog is given the launch's radio start budget; the stdout task feeds it
                // status lines while this loop checks it every tick, both under a lock on the
                // watchdog itself.
                var watchdog = new DecoderWatchdog(_time, _launch.RadioStartBudget());
                using var ticker = new PeriodicTimer(CheckInterval, _time);
                Write($"Decoder started (process {process.Id}): {Describe(_launch)}");
                // stderr is drained for the whole run so the pipe cannot fill up, and kept for the verdict.
                var stderr = Task.Run(() => ReadStderrAsync(process));
                // Stdout carries the protocol: each line updates the watchdog, identity,
                // observations and live session.
                var stdout = Task.Run(() => ReadStdoutAsync(process, watchdog, identity, observations, live));
                var killed = false;
                var stoppedByUs = false;
                var ended = false;
                TimeSpan? hungFor = null;
                while (true)
                {
                    var tick = ticker.WaitForNextTickAsync().AsTask();
                    // Exit, stop and the one-second tick race; only a tick reaches the watchdog
                    // check.
                    var winner = await Task.WhenAny(process.Exited, _stop.Task, tick).ConfigureAwait(false);
                    if (winner == process.Exited) { ended = true; break; }
                    if (winner == _stop.Task)
                    {
                        stoppedByUs = true;
                        ended = await StopProcessAsync(process).ConfigureAwait(false);
                        break;
                    }
                    WatchdogVerdict verdict;
                    TimeSpan silence;
                    // Verdict and silence are read together under the lock, so the log message
                    // gives the silence that caused the kill.
                    lock (watchdog) { verdict = watchdog.Check(); silence = watchdog.Silence; }
                    if (verdict == WatchdogVerdict.Ok) continue;
                    // A hang's run time is counted to the kill decision, not to the process's end.
                    hungFor = _time.GetElapsedTime(started);
                    killed = true;
                    ended = await KillHungAsync(process, verdict, silence).ConfigureAwait(false);
                    // KillHungAsync returns false only when a stop came while it waited, so that
                    // run counts as stopped by us.
                    stoppedByUs = !ended;
                    break;
                }
                // A process without a peak reading keeps the highest value taken from status
                // lines.
                PeakMemoryBytes = process.PeakMemoryBytes ?? PeakMemoryBytes;
                int? exitCode = null;
                string? lastLog = null;
                if (ended)
                {
                    // Only an ended process yields an exit code, and only then are both readers
                    // awaited, so stderr's last line is complete; a process left running leaves
                    // exit code and last line null.
                    exitCode = await process.Exited.ConfigureAwait(false);
                    await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
                    lastLog = await stderr.ConfigureAwait(false);
                }
                if (observations is not null)
                    await observations.CompleteAsync(exitCode, killed || identity.Rejected || !ended).ConfigureAwait(false);
                if (!_runBye && _runStatus is { } lastStatus)
                    Write("Decoder's last status, without a bye: " + lastStatus.Raw);
                LastExitCode = exitCode;
                (int, TimeSpan)? runCpu = ended && _launch.GainTrial is not null && process.TotalProcessorTime is { } cpu
                    ? (process.Id, cpu)
                    : null;
                lock (_stateGate) _lastRunCpu = runCpu;
                // Cleared before the exit is reported, so listeners see no running process.
                Volatile.Write(ref _processId, 0);
                if (exitCode is { } code)
                {
                    var memory = PeakMemoryBytes is { } peak ? $"; peak memory {Megabytes(peak)} MB" : "";
                    Write(stoppedByUs ? $"Decoder stopped (exit code {code}){memory}." : $"Decoder exited with code {code}{memory}.");
                    // Exited fires whenever the process ended without a stop from us, including
                    // after a watchdog or identity kill; a throwing listener is logged and
                    // ignored.
                    if (!stoppedByUs)
                        try { Exited?.Invoke(code); }
                        catch (Exception ex) { Write("A decoder exit listener failed: " + ex.Message); }
                }
                return new RunOutcome(exitCode, killed || identity.Rejected, stoppedByUs,
                    hungFor ?? _time.GetElapsedTime(started), false, lastLog);
            }
            finally
            {
                // The live session is disposed on every path out of the run, including a throw
                // from the loop above.
                if (live is not null) await live.DisposeAsync();
            }
        }
    }

    /// <summary>Graceful shutdown: close stdin, give the decoder its window, kill it, and give it another.
    /// True when it ended in time.</summary>
    async Task<bool> StopProcessAsync(IDecoderProcess process)
    {
        // The window is 10 s, 75 s for an IQ-only decoder, plus 15 s when baseband is recorded: an
        // IQ-only recorder gets 90 s.
        var iqOnly = _launch.IqOnly();
        var window = StopWait(_launch);
        // The deadline starts before stdin closes, so the grace window counts from the close.
        var grace = Task.Delay(window, _time);
        process.CloseStdin();
        Write(iqOnly
            ? $"Stopping the decoder: stdin closed. Its IQ chain first finishes what it has queued (up to {window.TotalSeconds:0} s)."
            : "Stopping the decoder: stdin closed.");
        if (await EndsBeforeAsync(process, grace).ConfigureAwait(false)) return true;
        var killed = Task.Delay(KillTimeout, _time);
        Write($"The decoder did not stop within {window.TotalSeconds:0} s: killing it.");
        // After the grace window a kill gets KillTimeout; a process still alive after that is
        // left, and false tells the caller there is no exit code to await.
        process.Kill();
        if (await EndsBeforeAsync(process, killed).ConfigureAwait(false)) return true;
        Write($"The decoder has not ended {KillTimeout.TotalSeconds:0} s after it was killed: a driver call may hold it. " +
            "Leaving it; Windows ends it when the call returns.");
        return false;
    }

    /// <summary>Kills a hung decoder; true once it has ended, false when a stop came first.</summary>
    async Task<bool> KillHungAsync(IDecoderProcess process, WatchdogVerdict verdict, TimeSpan silence)
    {
        // The deadline starts before the kill, so KillTimeout measures from the moment of the kill
        // decision.
        var killed = Task.Delay(KillTimeout, _time);
        Write(verdict switch
        {
            WatchdogVerdict.NoStatus => $"No status line from the decoder for {(int)silence.TotalSeconds} s: killing it.",
            WatchdogVerdict.IqStalled => $"An IQ decoder worker's processed samples have not advanced for {DecoderWatchdog.IqLimit.TotalSeconds:0} s while input advanced: killing it.",
            _ => $"The decoder's samples have not advanced for {DecoderWatchdog.Limit.TotalSeconds:0} s: killing it.",
        });
        // The state moves to Restarting before the kill, while the process may still take seconds
        // to end.
        SetState(DecoderState.Restarting);
        process.Kill();
        if (await EndsBeforeAsync(process, killed).ConfigureAwait(false)) return true;
        Write($"The decoder has not ended {KillTimeout.TotalSeconds:0} s after it was killed: a driver call may hold it. " +
            "Waiting for it to end before starting another.");
        // Past the kill timeout the wait has no limit, so a new decoder never starts beside a
        // stuck one; only a stop ends this wait early.
        if (await Task.WhenAny(process.Exited, _stop.Task).ConfigureAwait(false) == process.Exited) return true;
        Write("Stopping: leaving the killed decoder; Windows ends it when the driver call returns.");
        return false;
    }

    /// <summary>True when the process ended before the deadline; false when it stayed, deadline or cancellation.</summary>
    static async Task<bool> EndsBeforeAsync(IDecoderProcess process, Task deadline) =>
        await Task.WhenAny(process.Exited, deadline).ConfigureAwait(false) == process.Exited;

    async Task ReadStdoutAsync(IDecoderProcess process, DecoderWatchdog watchdog, RunIdentity identity,
        RfObservationSession? observations, CYDELIN.Feeder.Core.Tuning.LiveSdrSession? live)
    {
        // Lines may be up to 1 MiB. OversizeLines is a running count, so once one line was too
        // long, every later line fails the observations and live session again.
        var reader = new LineReader(process.Stdout, LineReader.DefaultMaxLineBytes);
        try
        {
            await foreach (var line in
                reader.ReadLinesAsync().ConfigureAwait(false))
            {
                if (reader.OversizeLines > 0)
                    observations?.Fail("Oversized decoder output was discarded.");
                if (reader.OversizeLines > 0) live?.Fail("Oversized decoder output was discarded.");
                try
                {
                    var accepted = OnLine(line, process, watchdog, identity, observations);
                    // Only accepted lines are offered to live tuning; the others fail the live
                    // session for the reason given in its message.
                    if (accepted && !identity.Rejected) live?.Offer(line);
                    else if (!accepted) live?.Fail("Malformed decoder output was rejected for publication.");
                    else live?.Fail("Receiver identity refused.");
                }
                catch (Exception ex)
                {
                    // A throw from parsing or a listener spoils this run's publication but not the
                    // read, so the next lines are still handled.
                    observations?.Fail($"Decoder line or listener failed: {ex.Message}");
                    live?.Fail($"Decoder line or listener failed: {ex.Message}");
                    Write($"A decoder line could not be handled ({ex.Message}): {Shorten(line)}");
                }
            }
            if (reader.IncompleteBytes > 0)
            {
                observations?.Fail("Truncated decoder output.");
                live?.Fail("Truncated decoder output.");
                // A final fragment without a line end is discarded and never parsed.
                Write($"Discarded the decoder's incomplete last line ({reader.IncompleteBytes} bytes).");
            }
            if (reader.OversizeLines > 0)
            {
                observations?.Fail("Oversized decoder output was discarded.");
                Write($"Skipped {reader.OversizeLines} oversize line(s) from the decoder.");
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            observations?.Fail($"Decoder output read failed: {ex.Message}");
            live?.Fail($"Decoder output read failed: {ex.Message}");
            Write($"The decoder's output ended: {ex.Message}");
        }
    }

    /// <summary>Returns false when the line was malformed or the run's identity was refused.</summary>
    bool OnLine(string line, IDecoderProcess process, DecoderWatchdog watchdog, RunIdentity identity,
        RfObservationSession? observations)
    {
        var message = DecoderProtocol.Parse(line, out var error);
        // A native record during an ordinary launch refuses the run, faults the supervisor for
        // good, and kills the process.
        if (message is GenisysDecoderMessage)
        {
            identity.Rejected = true;
            FailNative("Native record received without a native launch profile.");
            process.Kill();
            return false;
        }
        if (message is null)
        {
            observations?.Fail("Malformed decoder output: " + error);
            // Malformed text at a progress position still counts as a sign of life, but only for the global
            // stall test: no lane count is known.
            if (DecoderProtocol.StatusSamples(line) is { } progress)
            {
                lock (watchdog) watchdog.OnStatus(progress);
                // Warned once per run, with the first such line, then the watchdog goes on
                // quietly.
                if (!_runStatusUnread)
                {
                    _runStatusUnread = true;
                    Write($"The decoder's status lines cannot be read ({error}): its counts are not shown, and the watchdog follows " +
                        $"their samples alone. The first: {Shorten(line)}");
                }
                return false;
            }
            Write("Decoder line not understood (" + error + "): " + Shorten(line));
            return false;
        }
        if (_expectedSdrSerial is not null)
        {
            // Once refused, a run stays refused: every later line is dropped here.
            if (identity.Rejected) return false;
            // A hello whose radio and serial match accepts the run. A second, non-matching hello
            // refuses it even after acceptance, as does any line that comes before a matching
            // hello.
            if (message is HelloMessage { Sdr: { } sdr } && SdrSettings.SameSerial(sdr.Radio, sdr.Serial, _expectedSdrSerial)) identity.Accepted = true;
            else if (!identity.Accepted || message is HelloMessage)
            {
                observations?.Fail("SDR identity refused.");
                // Identity failed (mismatch, or no hello at all): nothing of this run is published or monitored.
                identity.Rejected = true;
                // The refused run's hello, status and bye recording are cleared, so readers never
                // see data from the wrong radio.
                LastHello = null;
                LastStatus = null;
                LastByeRecording = null;
                Write("SDR identity refused: expected serial '" + _expectedSdrSerial + "', " + (message is HelloMessage h
                    ? "hello reported '" + (h.Sdr?.Serial ?? "missing") + "'."
                    : "output arrived before a matching hello."));
                if (message is HelloMessage refused)
                    try { HelloRefused?.Invoke(refused); }
                    catch (Exception ex) { Write("A listener of the refused hello failed: " + ex.Message); }
                // Set before the kill, and the later hello transition only moves from Starting, so
                // nothing reports this run as Running.
                SetState(DecoderState.Restarting);
                process.Kill();
                return false;
            }
        }
        switch (message)
        {
            case HelloMessage hello:
                LastHello = hello;
                // Only Starting → Running, so a refused SDR identity keeps its Restarting.
                SetState(DecoderState.Starting, DecoderState.Running);
                OnHello(hello);
                break;
            case StatusMessage status:
                // Lane counts, when present, let the watchdog judge each IQ lane separately.
                lock (watchdog) watchdog.OnStatus(status.Samples, status.IqOnly?.Lanes);
                // The warning runs before _runStatus moves to this line, so it compares against
                // the previous status.
                WarnOutputDropped(status.OutputDropped);
                LastStatus = status;
                _runStatus = status;
                if (process.PeakMemoryBytes is { } used) PeakMemoryBytes = used;
                OnStatus(status);
                break;
            case ByeMessage bye:
                WarnOutputDropped(bye.OutputDropped);
                _runBye = true;
                LastByeRecording = bye.Recording;
                Write("Decoder bye (" + bye.Reason + "): " + bye.Raw);
                break;
        }
        // Listener exceptions are not caught here; ReadStdoutAsync catches and logs them and fails
        // the run's observations.
        Message?.Invoke(message);
        observations?.Offer(message, line);
        return true;
    }

    /// <summary>Warns when the decoder's dropped-output count has advanced since the last status.</summary>
    void WarnOutputDropped(long total)
    {
        // The first status of a run compares against zero. Example: the last status had 10
        // dropped, this one 14, so the warning says 4; a bye compares against the run's last
        // status.
        var dropped = total - (_runStatus?.OutputDropped ?? 0);
        if (dropped > 0)
            Write($"WARNING: the decoder dropped {dropped} output lines (its output queue was full): frames may be missing.");
    }

    void OnHello(HelloMessage hello)
    {
        // The resume checkpoint is shown only when the hello names one.
        var resume = hello.StateCheckpoint is { } resumed ? $" checkpoint {resumed}" : "";
        Write($"Decoder hello: run {hello.Run}, {hello.Input}, state {hello.StateLoaded}{resume}, " +
            $"archive {hello.Archive ?? "off"}, exe SHA-256 {hello.ExeSha256 ?? "unknown"}.");
        foreach (var skipped in hello.SkippedCheckpoints)
            Write($"Decoder skipped checkpoint {skipped}.");
        foreach (var lane in hello.Lanes ?? [])
        {
            var laneResume = lane.State.Checkpoint is { } laneResumed ? $" checkpoint {laneResumed}" : "";
            Write($"Decoder channel {lane.Channel}: state {lane.State.Loaded}{laneResume}, archive {lane.Archive ?? "off"}.");
            foreach (var skipped in lane.State.SkippedCheckpoints)
                Write($"Decoder channel {lane.Channel}: skipped checkpoint {skipped}.");
        }
        // A mismatch is only logged here; the decoder keeps running.
        if (_expectedSha256 is not null && !string.Equals(hello.ExeSha256, _expectedSha256, StringComparison.OrdinalIgnoreCase))
            Write($"WARNING: the decoder is not the gated build (SHA-256 {hello.ExeSha256 ?? "unknown"}; the gate passed {_expectedSha256}).");
    }

    void OnStatus(StatusMessage status)
    {
        // Channels are walked in order, so the per-lane log lines come out in a steady order.
        foreach (var lane in (status.Lanes ?? []).OrderBy(l => l.Channel))
        {
            var laneProblems = lane.Stages.Where(s => s.Failed)
                .Select(s => (s.Stage == "ares" ? "ARES" : s.Stage == "ldx" ? "LDX" : s.Stage) + " failed (" + s.FailedReason + ")")
                .ToList();
            if (lane.SaveError is { } laneSaveError) laneProblems.Add("save error: " + laneSaveError);
            if (lane.ArchiveError is { } laneArchiveError) laneProblems.Add("archive error: " + laneArchiveError);
            var currentProblems = laneProblems.Count == 0 ? null : string.Join("; ", laneProblems);
            // A channel not seen before compares against null, so a new lane with no problems logs
            // nothing.
            _laneProblems.TryGetValue(lane.Channel, out var lastProblems);
            if (currentProblems != lastProblems)
                Write($"Decoder channel {lane.Channel}: {currentProblems ?? "problems cleared"}.");
            _laneProblems[lane.Channel] = currentProblems;
            // Each lane's checkpoint is logged once, when it first appears or changes.
            if (lane.LastSave is { } save && (!_laneCheckpoints.TryGetValue(lane.Channel, out var lastCheckpoint) || lastCheckpoint != save.Checkpoint))
            {
                _laneCheckpoints[lane.Channel] = save.Checkpoint;
                Write($"Decoder channel {lane.Channel}: checkpoint {save.Checkpoint}: {status.Raw}");
            }
        }

        // Run-wide problems are logged when they change.
        var problems = new List<string>();
        problems.AddRange(status.Stages.Where(s => s.Failed).Select(s => s.Stage + " failed (" + s.FailedReason + ")"));
        if (status.SaveError is { } saveError) problems.Add("save error: " + saveError);
        if (status.ArchiveError is { } archiveError) problems.Add("archive error: " + archiveError);
        var current = problems.Count == 0 ? null : string.Join("; ", problems);
        if (current != _problems)
        {
            Write(current is null ? "Decoder problems cleared." : "Decoder: " + current + ".");
            _problems = current;
        }

        // Each new checkpoint is logged with the peak memory seen so far.
        if (status.LastSave is { } last && last.Checkpoint != _loggedCheckpoint)
        {
            _loggedCheckpoint = last.Checkpoint;
            var memory = PeakMemoryBytes is { } peak ? $" (peak memory {Megabytes(peak)} MB)" : "";
            Write($"Decoder status at checkpoint {last.Checkpoint}{memory}: {status.Raw}");
        }

        var now = _time.GetUtcNow();
        // The hourly line rides on a status line; with no status nothing is logged, and the next
        // one is due an hour after this one.
        if (now >= _nextHourlyStatus)
        {
            _nextHourlyStatus = now + HourlyStatus;
            Write("Decoder status (hourly): " + status.Raw);
        }
    }

    /// <summary>
    /// Rounds to the nearest mebibyte: 1,572,864 bytes gives (1,572,864 + 524,288) / 1,048,576 = 2,
    /// while 1,500,000 bytes gives 1.
    /// </summary>
    static long Megabytes(long bytes) => (bytes + 1024 * 1024 / 2) / (1024 * 1024);

    static string Describe(DecoderLaunch launch) =>
        string.Join(" ", new[] { Path.GetFileName(launch.ExePath) }.Concat(launch.Arguments.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));

    /// <summary>A transient failure that never held a radio: the right job for the short restart budget.</summary>
    public static bool RadioAway(string? reason) => reason is not null
        && RadioAwayReasons.Any(r => reason.Contains(r, StringComparison.Ordinal));

    private static readonly string[] RadioAwayReasons =
    [
        "no AirSpy has ", "no HydraSDR has ", "no SDRplay radio has ", " has no serial read",
        "did not start within ", "Failed to open SDRplay API", "Failed to lock SDRplay API",
        " to become ready (last: ",
    ];

    /// <summary>Cuts a line to 200 characters for the log.</summary>
    private static string Shorten(string line) => line.Length > 200 ? line[..200] + "…" : line;

    private void SetState(DecoderState state)
    {
        lock (_stateGate) _state = state;
        Notify(state);
    }

    /// <summary>Like <see cref="SetState(DecoderState)"/>, but only when the supervisor has not already left
    /// <paramref name="from"/>: one atomic transition, so a stop or a refused identity during a start is not
    /// overwritten, and a report of one state does not claim the one a stop has since set.</summary>
    private void SetState(DecoderState from, DecoderState to)
    {
        lock (_stateGate)
        {
            // Checked and set under one lock, so a state already moved by another thread is left
            // as it is and no event fires.
            if (_state != from) return;
            _state = to;
        }
        Notify(to);
    }

    private void Notify(DecoderState state)
    {
        try { StateChanged?.Invoke(state); }
        catch (Exception ex) { Write("A decoder state listener failed: " + ex.Message); }
    }

    private void Write(string line)
    {
        // Log listener exceptions are swallowed: Write is called from the other handlers' catch
        // blocks, so a failing listener cannot break supervision.
        try { Log?.Invoke(line); }
        catch (Exception) { }
    }

    /// <summary>Longest single wait for the decoder process to exit gracefully after stdin closes.</summary>
    public static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(10);
    /// <summary>Longest graceful wait for an IQ-only decoder, which first finishes what it has queued.</summary>
    public static readonly TimeSpan IqStopTimeout = TimeSpan.FromSeconds(75);
    /// <summary>Extra graceful time once stdin closes, for a decoder that records baseband.</summary>
    public static readonly TimeSpan RecordingStopMargin = TimeSpan.FromSeconds(15);
    /// <summary>How long to wait after Kill before giving up on the process ever ending: a driver call inside the
    /// decoder cannot be cut short, and the wait must not outlive the shutdown.</summary>
    public static readonly TimeSpan KillTimeout = TimeSpan.FromSeconds(10);
    /// <summary>How often the status-silence watchdog is checked.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(1);
    /// <summary>Time from its bye to the native process's clean exit.</summary>
    public static readonly TimeSpan NativeByeExitTimeout = TimeSpan.FromSeconds(10);
    /// <summary>Interval of the hourly status log line.</summary>
    public static readonly TimeSpan HourlyStatus = TimeSpan.FromHours(1);
    /// <summary>How soon a radio-away decoder exit is judged an attach failure (a radio never opened) rather than a
    /// mid-run unplug: the restart starts from the short first delay.</summary>
    public static readonly TimeSpan InputAwayWithin = TimeSpan.FromSeconds(5);

    /// <summary>Graceful stop window for a launch: longer for an IQ-only decoder, plus a margin when it records baseband.</summary>
    public static TimeSpan StopWait(DecoderLaunch launch) => (launch.IqOnly() ? IqStopTimeout : StopTimeout)
        + (launch.RecordsBaseband() ? RecordingStopMargin : TimeSpan.Zero);
}
