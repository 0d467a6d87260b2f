/*
 * Runs one gain trial at a time on a single consumer task. The public methods are called from
 * other threads and only post records into an unbounded channel; Handle applies those records in
 * order, so the private fields need no locks. File, site-memory and settings work runs elsewhere
 * and comes back as events, and _pending counts what is still out so Settled can tell when nothing
 * is. A trial moves from Running to Tail once its schedule ends. It is decided when the tail
 * drains, or ended early by an abort, and then Apply rewrites the settings. Start comes first, and
 * StopAsync ends the consumer and waits for the last write.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Channels;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>
/// The coordinator's side of a gain trial, as one object and one thread.
/// All state lives on the consumer task that reads <see cref="_events"/>;
/// opening the file, writing settings, and writing the state file each run
/// as a task of their own, which posts back its result.
/// </summary>
/// <remarks>
/// Every transition is a case of <see cref="Handle"/>: a step that fails
/// reports it, and the consumer goes on. Nothing here computes the analysis
/// (that is <see cref="GainTrialAnalysis"/>), and nothing here touches the
/// decoder itself: it holds the plans, the file, and the evidence, and asks
/// the coordinator through <see cref="IGainTrialHost"/>.
/// </remarks>
internal sealed partial class GainTrialLifecycle
{
    /// <summary>
    /// Capture failures a trial tolerates. CountCaptureFailure hands this to the state's
    /// CaptureFailure, which says when the trial is over.
    /// </summary>
    public const int CaptureFailuresAllowed = 3;
    /// <summary>
    /// The CPU cap, as cores averaged over the last hour. Sample aborts the trial when the
    /// decoder's CPU time grows faster than this many seconds per second of monotonic time.
    /// </summary>
    private const double CpuCores = 1d;
    /// <summary>
    /// The private-bytes cap, 200 MiB. Sample counts consecutive on-time samples above it.
    /// </summary>
    private const long PrivateBytes = 200L * 1_048_576;
    /// <summary>
    /// Consecutive on-time samples over PrivateBytes that abort the trial. With one tick a minute,
    /// that is three minutes running over.
    /// </summary>
    private const int MemorySamples = 3;
    /// <summary>
    /// Exits before a hello, counted on the trial's scheduled launches, that abort the trial. A
    /// hello on a scheduled launch sets the count back to zero.
    /// </summary>
    private const int StartExitsAllowed = 3;
    /// <summary>
    /// The reason Decide records when it withholds a winner because EndUnconfirmed holds.
    /// </summary>
    private const string Unconfirmed = "the schedule's last block could not be confirmed";
    private const string UnreadableReason = "could not be read (the log says why)";
    /// <summary>
    /// The verdict reason when a start finds a trial still open in the file, unless that trial was
    /// cut off while applying.
    /// </summary>
    internal const string RestartedReason = "the Feeder restarted: a trial does not survive a Feeder restart; nothing applied";

    /// <summary>
    /// The time that follows the schedule's end, while the frames it held are
    /// still counted.
    /// </summary>
    public static readonly TimeSpan Tail = TimeSpan.FromMinutes(11);

    /// <summary>
    /// The tick period. Each tick drives save retries, closing a trial the file names open,
    /// resource sampling, end-of-schedule checks and apply retries.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// How long past the trial's end the decoder gets to report that its schedule ended, and how
    /// long a final block is awaited, before the tick acts without them.
    /// </summary>
    private static readonly TimeSpan EndWait = TimeSpan.FromMinutes(30);
    /// <summary>
    /// The allowance for each of the two site-memory steps, opening it and then reading its
    /// senders, so one read may take up to twice this.
    /// </summary>
    private static readonly TimeSpan SiteMemoryWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// How long the journal attach may take before OnOpened treats the file as unreadable. A real
    /// answer that arrives later is still taken.
    /// </summary>
    private static readonly TimeSpan JournalWait = TimeSpan.FromSeconds(10);

    private readonly IGainTrialHost _host;

    /// <summary>
    /// The host's time: a test that moves it moves the trial's clock too.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// The consumer task. StopAsync awaits it after completing the channel.
    /// </summary>
    private Task? _consumer;
    /// <summary>
    /// Created once, by Hold, when a state is first held. Its callback only posts a Tick, so tick
    /// work runs on the consumer.
    /// </summary>
    private ITimer? _tick;
    /// <summary>
    /// Volatile because State, Open, CanBegin and NewRun read it from other threads. Only the
    /// consumer assigns it.
    /// </summary>
    private volatile GainTrialState? _state;
    private volatile GainTrialView? _view;
    private volatile bool _unreadable;
    /// <summary>
    /// Whether this start runs trials at all. With it off, a file that names no open trial is not
    /// held.
    /// </summary>
    private bool _runsTrial;
    /// <summary>
    /// Whether this start asks for a new trial. RefuseStart clears it, so a late file answer cannot
    /// begin one.
    /// </summary>
    private bool _trialStart;
    private bool _stopping;
    private volatile bool _opened;
    /// <summary>
    /// The launch most recently reported as launched. Current checks hello, state, exit and stop
    /// events against it.
    /// </summary>
    private LaunchRecord? _current;
    private bool _currentExited;
    /// <summary>
    /// Set by a hello on the current launch. An exit of a trial launch before this is set counts as
    /// a start exit.
    /// </summary>
    private bool _helloRead;
    /// <summary>
    /// The last run bound from a launch that carried the schedule. EndUnconfirmed and the
    /// dropped-output restarts look at its run number.
    /// </summary>
    private TrialRun? _lastScheduledRun;
    /// <summary>
    /// Set by the first schedule-less launch that is retired. Any later one is only reported, once,
    /// through _faultSaid.
    /// </summary>
    private bool _fixedRetired;
    private bool _faultSaid;
    /// <summary>
    /// The run charged with a capture failure when the event names none, such as exit code 3. It is
    /// set only for a run whose hello announced the trial, and cleared on every launch.
    /// </summary>
    private TrialRun? _captureRun;
    /// <summary>
    /// The current launch's last reported trial state, with any fault stored as "fault". Live and
    /// Apply treat "ended" and "fault" as no longer running the schedule.
    /// </summary>
    private string? _runState;
    /// <summary>
    /// Set on the first RestartWithout and never cleared in this class, so at most one such restart
    /// is asked for.
    /// </summary>
    private bool _revived;
    /// <summary>
    /// The decoder CPU time summed over all the trial's launches. _charged records, per launch id,
    /// how much of that launch's own total is already in this sum.
    /// </summary>
    private TimeSpan _cpuTotal;
    /// <summary>
    /// The number of consecutive samples over PrivateBytes.
    /// </summary>
    private int _memoryOver;
    /// <summary>
    /// The timestamp of the previous sample, zero before the first. It is used to spot a tick that
    /// came off its interval.
    /// </summary>
    private long _sampledAt;
    private Guid _sampleFailed;
    /// <summary>
    /// The monotonic start and length of the tail. TailOver measures against this, so wall-clock
    /// jumps do not move the decision.
    /// </summary>
    private (long Started, TimeSpan Elapsed)? _tail;
    /// <summary>
    /// Set once the Drained barrier is admitted, so it is posted once per tail.
    /// </summary>
    private bool _barrierSent;
    /// <summary>
    /// Set when the decoder is restarted for not ending its schedule in time. PublishPlan then
    /// marks the schedule over.
    /// </summary>
    private bool _escaping;
    /// <summary>
    /// Set by EndSchedule, so the end runs once per trial and the plan shows the schedule over.
    /// </summary>
    private bool _endQueued;
    private bool _lateSaid;
    /// <summary>
    /// The final block still awaited before the tail starts, cleared when it comes or is given up.
    /// _expectedFinal keeps the block the decoder named, for EndUnconfirmed.
    /// </summary>
    private (Guid Trial, int Run, long Block)? _finalBlock;
    private (Guid Trial, int Run, long Block)? _expectedFinal;
    /// <summary>
    /// Why a decided winner will not be applied. It is set when the settings check refuses the
    /// receiver, and it turns Apply into the no-winner path.
    /// </summary>
    private string? _notApplied;
    /// <summary>
    /// True while an Apply's save or settings write is outstanding, so ticks do not start a second
    /// one.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Numbers each requested state-file write. _durable is the highest write that landed, so the
    /// two are equal when nothing is outstanding.
    /// </summary>
    private long _asked;
    private long _durable;
    /// <summary>
    /// The latest write's failure, null after a success. While it is set and writes are
    /// outstanding, each tick writes again.
    /// </summary>
    private string? _saveFailing;
    /// <summary>
    /// Numbers settings changes, so each SettingsSaved finds its own callback in _afterSettings.
    /// </summary>
    private long _settingsTickets;
    private GainTrialJournal? _journal;
    /// <summary>
    /// The epoch the journal returned on attach, passed to every write.
    /// </summary>
    private long _journalEpoch;
    /// <summary>
    /// The most recent journal write, which StopAsync waits for.
    /// </summary>
    private Task<string?>? _lastWrite;
    /// <summary>
    /// Evidence events posted but not yet handled. Producers increment it, Handle decrements it,
    /// and PostEvidence compares it with the host's EvidenceQueue.
    /// </summary>
    private int _evidence;
    /// <summary>
    /// Flipped once by the first overflow, so the full-queue report is made only once.
    /// </summary>
    private int _overflowSaid;
    /// <summary>
    /// Outstanding continuations: site-memory reads, saves with callbacks, settings changes and
    /// Later actions. Settled completes only when this is zero.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Set when the attach timed out, so the real answer that arrives afterwards is still handled,
    /// once.
    /// </summary>
    private bool _attachLate;
    /// <summary>
    /// True while a CloseAtStart settings change is out. A failed change clears it so the next tick
    /// tries again.
    /// </summary>
    private bool _closingOpen;
    private IReadOnlyList<double>? _scores;

    /// <summary>The one inbox: starts, the decoder's facts, ticks, closing.</summary>
    private readonly Channel<Event> _events = Channel.CreateUnbounded<Event>(new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// Read by launch code on other threads. PublishPlan and the abort paths replace it whole
    /// rather than changing it.
    /// </summary>
    private volatile LaunchPlan _plan = LaunchPlan.None;

    /// <summary>The coordinator's single consumer of <see cref="StartDecided"/>.</summary>
    private readonly TaskCompletionSource<string?> _decided = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Launch ids already restarted without the trial.</summary>
    private readonly HashSet<long> _retired = [];

    /// <summary>Runs whose hello announced the gain trial.</summary>
    private readonly HashSet<int> _announced = [];

    /// <summary>The CPU total at each sample, over the last hour.</summary>
    private readonly Queue<(long Time, TimeSpan Cpu)> _cpu = [];
    /// <summary>
    /// Per launch id, that launch's own CPU total at its last sample.
    /// </summary>
    private readonly Dictionary<long, TimeSpan> _charged = [];
    /// <summary>
    /// Bound runs whose decoder said goodbye. When no final block is expected, a missing bye leaves
    /// the end unconfirmed.
    /// </summary>
    private readonly HashSet<int> _byes = [];
    /// <summary>
    /// Runs that dropped output lines or lost a block line. Every block of such a run is void.
    /// </summary>
    private readonly HashSet<int> _dirty = [];
    /// <summary>
    /// Work waiting for a given write to land, or to fail, keyed by that write's sequence.
    /// </summary>
    private readonly List<(long Sequence, Action Then, Action<string> Failed)> _afterSave = [];
    /// <summary>
    /// Work waiting for any later write to land, keyed by the sequence current when it was
    /// registered.
    /// </summary>
    private readonly List<(long Sequence, Action Then)> _afterNextSave = [];
    private readonly Dictionary<long, Action<string?, string?>> _afterSettings = [];
    /// <summary>
    /// Concurrent because PostEvidence adds to it from producer threads while VoidOverflow reads it
    /// on the consumer. The byte value is not used.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid Trial, int Run), byte> _overflow = new();
    /// <summary>
    /// Completed after an event once the file is opened and nothing is pending, or once stopping.
    /// </summary>
    private readonly TaskCompletionSource _settled = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _scoredRounds = -1;
    private long _scoredRevision = -1;

    public GainTrialLifecycle(IGainTrialHost host)
    {
        _host = host;
        _time = host.Time;
    }

    private CydelinFeederConfig Cfg => _host.Config;

    private string Path => System.IO.Path.Combine(_host.Folder, "sdr-tune.json");

    public GainTrialState? State => _state;

    public LaunchPlan Plan => _plan;

    public GainTrialView? View => _view;

    /// <summary>
    /// A trial counts as open from Running through Applying. An Applied trial or no trial at all is
    /// not open.
    /// </summary>
    public bool Open =>
        _state?.Trial is { Phase: GainTrialPhase.Running or GainTrialPhase.Tail or GainTrialPhase.Decided or GainTrialPhase.Applying };

    /// <summary>
    /// Whether a trial may begin: the file was read, no trial is open, and
    /// every write asked for has landed.
    /// </summary>
    public bool CanBegin =>
        _opened
        && !_unreadable
        && !Open
        && _state?.Open is null
        && Volatile.Read(ref _durable) == Volatile.Read(ref _asked);

    /// <summary>
    /// Completes once: null when a trial began, otherwise why none did. The first Decided call
    /// wins, because TrySetResult ignores the later ones.
    /// </summary>
    public Task<string?> StartDecided => _decided.Task;

    public Task Settled => _settled.Task;

    /// <summary>
    /// Starts the consumer and opens the state file; a start that asks for
    /// no trial is decided at once.
    /// </summary>
    public void Start(bool runsTrial, bool trialStart)
    {
        // Both flags are set before the consumer starts, since the handlers read them.
        _runsTrial = runsTrial;
        _trialStart = trialStart;
        if (!trialStart)
        {
            // Settles StartDecided at once, before any file work, so the coordinator does not wait
            // on the journal.
            Decided("the start asked for no gain trial");
        }

        _consumer = Task.Run(ConsumeAsync);
        // Opening is the first event posted, so the file is attached before any other work is
        // handled.
        Post(new Opening());
    }

    /// <summary>
    /// Closes the inbox, lets the consumer finish what it has, drops the
    /// timer, and waits for the last write.
    /// </summary>
    /// <returns>
    /// The last write's failure, or why it was not waited for; null when it
    /// succeeded or there was none.
    /// </returns>
    public async Task<string?> StopAsync(TimeSpan wait)
    {
        // Stopping goes in before the writer closes. Everything posted earlier is still handled,
        // and anything after it but a flush is skipped.
        Post(new Stopping());
        // Closing the writer lets ReadAllAsync end once the queue drains. From here Post returns
        // false, which voids evidence runs and answers flushes at once.
        _events.Writer.TryComplete();

        if (_consumer is not null)
        {
            await _consumer.ConfigureAwait(false);
        }

        // Settles a start still waiting on the file or the site memory. It does nothing if the
        // start was already decided.
        Decided("reception stopped before the start decided");

        if (_tick is not null)
        {
            // The timer goes only after the consumer has ended. A tick that fires in between fails
            // to post and is dropped.
            await _tick.DisposeAsync().ConfigureAwait(false);
        }

        if (_lastWrite is not null)
        {
            try
            {
                // WaitAsync on the host's clock stops waiting after the given time and leaves the
                // write itself running.
                return await _lastWrite.WaitAsync(wait, _time).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return string.Create(CultureInfo.InvariantCulture, $"it did not finish within {wait.TotalSeconds} s");
            }
        }

        return null;
    }

    public void Launched(LaunchRecord launch) => Post(new LaunchedEvent(launch));

    public void Hello(LaunchRecord launch, HelloMessage hello, TrialRun? run) => Post(new HelloEvent(launch, hello, run));

    public void TrialStateRead(LaunchRecord launch, TrialRun? run, GainTrialStatus status, bool inStatus) =>
        Post(new StateEvent(launch, run, status, inStatus));

    public void Exited(LaunchRecord launch, int code, (int Code, TimeSpan Cpu)? cpu) => Post(new ExitEvent(launch, code, cpu));

    public void Stopped(LaunchRecord launch, (int Code, TimeSpan Cpu)? cpu) => Post(new StoppedEvent(launch, cpu));

    public void Failed(LaunchRecord launch) => Post(new FailedEvent(launch));

    public void Counted(TrialTag tag, string sender, bool history, int? channel) =>
        PostEvidence(new CountEvent(tag, sender, history, channel), tag);

    public void OutputDropped(LaunchRecord launch, TrialRun? run) => Post(new DroppedEvent(launch, run));

    public void Held(TrialTag tag) => PostEvidence(new HeldEvent(tag), tag);

    public void Lost(TrialTag tag) => PostEvidence(new LostEvent(tag), tag);

    public void RunRefused(TrialRun? run, string why) => Post(new RefusedEvent(run, why));

    public void BlockLost(TrialRun run) => Post(new BlockLostEvent(run));

    public void ByeRead(LaunchRecord launch, TrialRun? run) => Post(new ByeEvent(launch, run));

    /// <summary>
    /// Posts a frame's evidence while the queue has room; past it, the frame's
    /// run is voided instead.
    /// </summary>
    private void PostEvidence(Event e, TrialTag tag)
    {
        // The slot is taken before posting. Example: with EvidenceQueue 1000 and 1000 queued, the
        // next increment reaches 1001, fails the test and is undone below. A Post refused after
        // stopping takes the same path.
        if (Interlocked.Increment(ref _evidence) <= _host.EvidenceQueue && Post(e))
        {
            return;
        }

        Interlocked.Decrement(ref _evidence);
        // The run is voided later, by VoidOverflow on the consumer. A tag with no run loses only
        // its own frame.
        if (tag.Run != TrialRun.None)
        {
            _overflow.TryAdd((tag.Run.Trial, tag.Run.Run), 0);
        }

        if (Interlocked.Exchange(ref _overflowSaid, 1) == 0)
        {
            _host.Report("SDR auto-tune: the gain trial's queue was full: the runs of the frames it could not take are void.");
        }
    }

    public void BlockPassed(TrialRun run, GainBlockMessage block) => Post(new BlockEvent(run, block));

    /// <summary>
    /// Stops the running trial: nothing of it is applied.
    /// </summary>
    public void StopTrial() => Post(new StopEvent());

    /// <summary>
    /// Waits until every event already posted has reached its end.
    /// </summary>
    internal Task FlushAsync()
    {
        TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The channel is first-in first-out with one reader, so when the flush is handled every
        // earlier event has been. Work those events started elsewhere may still be out.
        if (!Post(new FlushEvent(done)))
        {
            done.TrySetResult();
        }

        return done.Task;
    }

    /// <summary>
    /// Numbers a run of a launch that carries the trial's schedule; null
    /// otherwise.
    /// </summary>
    public TrialRun? NewRun(LaunchRecord? launch) =>
        launch?.Schedule is not null && launch.ForTrial is { } trial
            ? _state?.TakeRun(trial)
            : null;

    private bool Post(Event e) => _events.Writer.TryWrite(e);

    private async Task ConsumeAsync()
    {
        await foreach (Event e in _events.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            if (_stopping && e is not Stopping)
            {
                // Once stopping, nothing more is handled; a flush is still answered.
                if (e is FlushEvent stoppingFlush)
                {
                    stoppingFlush.Done.TrySetResult();
                }

                continue;
            }

            // A throwing step is reported and the loop goes on, so one bad event does not stop the
            // consumer.
            try
            {
                Handle(e);
            }
            catch (Exception ex)
            {
                _host.Report($"SDR auto-tune: a step of the gain trial failed ({ex.Message}).");
            }
        }
    }

    private void Handle(Event e)
    {
        // Evidence frees its queue slot as soon as it is taken off, whatever its handler then
        // does.
        if (e is CountEvent or HeldEvent or LostEvent)
        {
            Interlocked.Decrement(ref _evidence);
        }

        // Runs before each event, so a run bound during this event is voided at the next one.
        VoidOverflow();
        switch (e)
        {
            case Opening:
                OnOpening();
                break;

            case Opened opened:
                OnOpened(opened);
                break;

            case SiteMemoryRead read:
                // Each SiteMemoryRead answers one _pending increment made in WhenSiteMemory. Its
                // continuation runs here, on the consumer.
                _pending--;
                read.Then(read.Known, read.None);
                break;

            case LaunchedEvent launched:
                OnLaunched(launched.Launch);
                break;

            case HelloEvent hello:
                OnHello(hello);
                break;

            case StateEvent state:
                OnTrialState(state);
                break;

            case ExitEvent exit:
                OnExit(exit);
                break;

            case StoppedEvent stopped:
                OnStopped(stopped);
                break;

            case FailedEvent failed:
                OnFailed(failed.Launch);
                break;

            case CountEvent count:
                OnCount(count);
                break;

            case DroppedEvent dropped:
                OnDropped(dropped);
                break;

            case RefusedEvent refused:
                Refuse(refused.Run, refused.Why);
                break;

            case BlockLostEvent blockLost:
                OnBlockLost(blockLost.Run);
                break;

            case ByeEvent bye:
                // A bye counts only for a run bound to the held state.
                if (bye.Run is { } byeRun && (_state?.IsBound(byeRun) ?? false))
                {
                    _byes.Add(byeRun.Run);
                }

                break;

            case HeldEvent held:
                // Holds, and in OnCount history-path frames, go to the state's per-arm report,
                // with true marking a hold.
                _state?.Report(held.Tag, true);
                break;

            case LostEvent lostTag:
                _state?.Lose(lostTag.Tag);
                break;

            case BlockEvent block:
                OnBlock(block);
                break;

            case TailStart tailStart:
                OnTailStart(tailStart.Trial);
                break;

            case Drained drained:
                Decide(drained.Trial);
                break;

            case Tick:
                OnTick();
                break;

            case StopEvent:
                // The trial ends as stopped, with nothing applied.
                Abort(GainTrialOutcome.Stopped, "stopped");
                break;

            case Saved saved:
                OnSaved(saved.Sequence, saved.Error);
                break;

            case SettingsSaved settingsSaved:
                _pending--;
                // A ticket with no callback is ignored.
                if (_afterSettings.Remove(settingsSaved.Ticket, out Action<string?, string?>? then))
                {
                    then(settingsSaved.Error, settingsSaved.Refused);
                }

                break;

            case Continue next:
                _pending--;
                next.Then();
                break;

            case FlushEvent flush:
                flush.Done.TrySetResult();
                break;

            case Stopping:
                _stopping = true;
                break;
        }

        Publish(e is Tick);
        // Settled also completes on stopping, so a waiter is released even with work still
        // pending.
        if (_stopping || (_opened && _pending == 0))
        {
            _settled.TrySetResult();
        }
    }

    /// <summary>
    /// Voids the runs whose frames did not fit the queue, once they are bound;
    /// a run of the open trial that is not bound yet waits.
    /// </summary>
    private void VoidOverflow()
    {
        if (_overflow.IsEmpty || _state is not { } state)
        {
            return;
        }

        // Enumerating a ConcurrentDictionary while producers add to it is allowed. A key added
        // meanwhile is seen now or at the next event.
        foreach ((Guid Trial, int Run) key in _overflow.Keys)
        {
            TrialRun run = new(key.Trial, key.Run);
            // Example: run 4 of the open trial overflows before its hello. It stays here until the
            // hello binds it, is then voided and removed. A run of a closed or other trial is
            // dropped without voiding.
            if (state.IsBound(run))
            {
                state.VoidRun(run, "frames lost at the gain trial's queue");
            }
            else if (state.Trial is { Phase: GainTrialPhase.Running or GainTrialPhase.Tail } open && open.Id == key.Trial)
            {
                continue;
            }

            _overflow.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Counts the continuation now and returns a callback, callable from any thread, that posts it
    /// back. Settled waits until the action has run.
    /// </summary>
    private Action Later(Action then)
    {
        _pending++;
        return () => Post(new Continue(then));
    }

    private void OnOpening()
    {
        // Both the attach and the timeout below post Opened. OnOpened takes the first of them and,
        // after a timeout, the one late real answer.
        _journal = GainTrialJournal.For(Path);
        _journal.AttachAsync(_trialStart).ContinueWith(
            t => Post(t.IsCompletedSuccessfully
                ? new Opened(t.Result.Epoch, t.Result.There, t.Result.State, t.Result.Note, null)
                : new Opened(0, false, null, null, t.Exception?.GetBaseException().Message ?? "it could not be read")),
            TaskScheduler.Default);
        Task.Delay(JournalWait, _time).ContinueWith(
            _ => Post(new Opened(0, false, null, null, $"did not answer within {JournalWait.TotalSeconds:0} s", TimedOut: true)),
            TaskScheduler.Default);
    }

    private void OnOpened(Opened o)
    {
        // A timeout after the real answer is ignored. A timeout before it marks the file
        // unreadable and refuses a trial start, but sets _attachLate so the real answer can still
        // be taken.
        if (o.TimedOut)
        {
            if (_opened)
            {
                return;
            }

            _opened = true;
            _unreadable = true;
            _attachLate = true;
            if (_trialStart)
            {
                RefuseStart("sdr-tune.json " + o.Failure);
            }

            return;
        }

        // Any further answer after one has been handled is ignored.
        if (_opened && !_attachLate)
        {
            return;
        }

        _opened = true;
        _attachLate = false;
        // A read failure is reported only when a trial was asked for or the file exists, so a site
        // that never used trials hears nothing.
        if (o.Failure is { } failure)
        {
            if (_trialStart || o.There)
            {
                _host.Report($"SDR auto-tune: sdr-tune.json {failure}: no gain trial.");
            }

            _unreadable = true;
            if (_trialStart)
            {
                RefuseStart("sdr-tune.json " + UnreadableReason);
            }

            return;
        }

        _unreadable = false;
        _journalEpoch = o.Epoch;
        if (o.There)
        {
            if (o.Note is not null)
            {
                _host.Report("SDR auto-tune: " + o.Note);
            }

            // A file that exists but yields no state is unreadable, the same as a failed read.
            if (o.State is not { } state)
            {
                _unreadable = true;
                if (_trialStart)
                {
                    RefuseStart("sdr-tune.json " + UnreadableReason);
                }

                return;
            }

            // Without trials enabled, a file with no open trial is not held: no state and no
            // timer.
            if (!_runsTrial && state.Open is null)
            {
                return;
            }

            _host.Report("SDR auto-tune: sdr-tune.json read"
                + (state.Open is { } named ? $" (trial {named.Id} open)" : "")
                + ". Edit it only while CYDELIN Feeder is stopped.");
            // Holding starts the minute timer, which also retries a close below that fails.
            Hold(state);
            if (state.Open is { } open)
            {
                // A start never begins a trial while the file names one open; CloseAtStart decides
                // the start instead.
                CloseAtStart(state, open);
                return;
            }
        }

        // Reached when the file is absent, or held with no open trial.
        if (_trialStart)
        {
            BeginAtStart();
        }
    }

    /// <summary>
    /// Closes a trial the file still names open: one cut off while applying
    /// is finalized by what the settings hold, any other is aborted.
    /// </summary>
    private void CloseAtStart(GainTrialState state, GainTrialOpen open)
    {
        // Set before the change, so the tick does not start a second close while this one is out.
        _closingOpen = true;
        ChangeSettings(
            c => c.SdrTuneTrial = false,
            (failed, _) =>
            {
                // The start is decided first in the callback, whatever the close's outcome.
                Decided("sdr-tune.json named a trial open: a start closes it and begins none");
                if (failed is not null)
                {
                    _closingOpen = false;
                    _host.Report($"SDR auto-tune: the gain trial {open.Id}, open in sdr-tune.json, could not be closed: SdrTuneTrial could not be turned off ({failed}). "
                        + "No trial runs; it is tried again in a minute.");
                    return;
                }

                if (open.Applying is { } applying)
                {
                    // The winner counts as applied only if the settings still describe the same
                    // receiver, compared with the recorded decoder identity cleared, and the gain
                    // in tenths equals the recorded winner, for example 336 for 33.6 dB.
                    bool applied = Cfg is { Source: SourceKind.Sdr, IsReplay: false }
                        && GainTrialBinding.Of(Cfg) == open.Binding with { Decoder = null }
                        && BaseTenths(Cfg) == applying.WinnerTenthDb;
                    state.FinalizeApplying(applied);
                    _host.Report(applied
                        ? $"SDR auto-tune: the gain trial {open.Id} was applied before the restart: SdrGain is its winner, {Format(applying.WinnerTenthDb)} dB, and its exposure multipliers are committed. SdrTuneTrial is off."
                        : $"SDR auto-tune: the gain trial {open.Id} was cut off while its winner, {Format(applying.WinnerTenthDb)} dB, was being applied: not applied (interrupted); the gain stays and SdrTuneTrial is off.");
                }
                else
                {
                    state.CloseOpen(new GainTrialVerdict(GainTrialOutcome.Aborted, RestartedReason, null, _time.GetUtcNow()));
                    _host.Report($"SDR auto-tune: the gain trial {open.Id} is aborted ({RestartedReason}). SdrTuneTrial is off: turn it on again for a new trial.");
                }

                // Saved with no callback. A failed write is retried by the tick.
                Save(() => { });
            });
    }

    private void Hold(GainTrialState state)
    {
        _state = state;
        // The first tick comes one interval after holding, not at once.
        _tick = _time.CreateTimer(_ => Post(new Tick()), null, TickInterval, TickInterval);
    }

    /// <summary>
    /// Reads the senders the site memory knows, within its allowance, and
    /// hands them on the consumer; none, and why, when it cannot.
    /// </summary>
    private void WhenSiteMemory(Action<IReadOnlyList<string>, string?> then)
    {
        Task<SiteMemory>? opening = _host.SiteMemory;
        if (opening is null)
        {
            // With no site memory, the continuation runs at once on the consumer and adds nothing
            // to _pending.
            then(System.Array.Empty<string>(), "the site rules are off, so the site memory knows no sender");
            return;
        }

        // Counted once here and balanced by exactly one SiteMemoryRead, whichever of the paths
        // below posts it.
        _pending++;
        opening.WaitAsync(SiteMemoryWait, _time).ContinueWith(
            t =>
            {
                // Covers a failed open and one that ran past the allowance alike.
                if (!t.IsCompletedSuccessfully)
                {
                    Post(new SiteMemoryRead(System.Array.Empty<string>(), $"the site memory did not open within {SiteMemoryWait.TotalSeconds} s, so it knows no sender", then));
                    return;
                }

                Task<(IReadOnlyList<string>, string?)>? reading;
                try
                {
                    // Runs on a pool thread. A throw becomes an empty answer carrying its message,
                    // and null means reception is stopping.
                    reading = _host.KnownSendersNow();
                }
                catch (Exception ex)
                {
                    reading = Task.FromResult<(IReadOnlyList<string>, string?)>(
                        (System.Array.Empty<string>(), "the site memory could not be read (" + ex.Message + ")"));
                }

                if (reading is null)
                {
                    Post(new SiteMemoryRead(System.Array.Empty<string>(), "reception is stopping", then));
                    return;
                }

                reading.WaitAsync(SiteMemoryWait, _time).ContinueWith(
                    r => Post(r.IsCompletedSuccessfully
                        ? new SiteMemoryRead(r.Result.Item1, r.Result.Item2, then)
                        : r.Exception?.InnerException is TimeoutException
                            ? new SiteMemoryRead(System.Array.Empty<string>(), $"the site memory was not read within {SiteMemoryWait.TotalSeconds} s, so it knows no sender", then)
                            : new SiteMemoryRead(System.Array.Empty<string>(), "the site memory could not be read", then)),
                    TaskScheduler.Default);
            },
            TaskScheduler.Default);
    }

    private void BeginAtStart()
    {
        // Whichever of the two checks finds a problem first refuses the start.
        string? problem = SdrSettings.GainTrialEligibility(Cfg) ?? SdrSettings.GainTrialSettingsProblem(Cfg);
        if (problem is not null)
        {
            RefuseStart(problem);
            return;
        }

        WhenSiteMemory((known, none) =>
        {
            // Checked again after the site-memory wait, since a trial may have been opened
            // meanwhile.
            if (_state?.Trial is { } open && open.Phase != GainTrialPhase.Applied)
            {
                Decided("a trial is open");
                return;
            }

            GainTrial? trial = NewTrial(known, none, out string? why);
            if (trial is null)
            {
                // NewTrial sets why whenever it returns null.
                RefuseStart(why!);
                return;
            }

            BeginSaved(trial);
        });
    }

    private void RefuseStart(string why)
    {
        // Cleared at once, so a late Opened cannot begin a trial.
        _trialStart = false;
        ChangeSettings(
            c => c.SdrTuneTrial = false,
            (failed, _) =>
            {
                // A why that ends in a period is followed by a space, any other by "; ", and then
                // by the settings result.
                _host.Report("SDR auto-tune: no gain trial: " + why + (why.EndsWith('.') ? " " : "; ")
                    + (failed is not null
                        ? "SdrTuneTrial could not be turned off: the settings could not be saved (" + failed + ")."
                        : "SdrTuneTrial is turned off."));
                // StartDecided completes only after SdrTuneTrial has been written off, or the
                // write has failed.
                Decided(why);
            });
    }

    private void Decided(string? why) => _decided.TrySetResult(why);

    private void Begin(GainTrial trial)
    {
        // Reuses the held state if there is one. A new state is held only now, which starts the
        // timer.
        GainTrialState state = _state ?? new GainTrialState();
        state.Begin(trial);
        // Watch fields left from a previous trial are cleared before the new one runs.
        ResetWatch();
        if (_state is null)
        {
            Hold(state);
        }

        _host.Report(
            string.Create(CultureInfo.InvariantCulture, $"SDR auto-tune: a gain trial starts: {DescribeArms(trial)}; it ends {trial.Ends.UtcDateTime:yyyy-MM-dd HH:mm} UTC ({trial.Hours} h). ")
            + $"It scores the {trial.KnownAtStart.Count} senders the site memory knows.");
        // Null settles the start as one that began a trial, before the trial is even saved.
        Decided(null);
    }

    /// <summary>
    /// Once the new trial is saved, publishes its plan and restarts the
    /// decoder onto its schedule.
    /// </summary>
    private void LaunchBegun(GainTrial trial)
    {
        // The trial may have been stopped or aborted while its save was out; then nothing is
        // launched.
        if (_state?.Trial is not { Phase: GainTrialPhase.Running } pending || pending.Id != trial.Id)
        {
            return;
        }

        PublishPlan();
        // The plan is published first so the restarted launch carries the schedule. The predicate
        // is true for launches that do not carry this trial's schedule, and Later keeps Settled
        // from completing until the host calls back.
        _host.Restart(
            "to start the gain trial",
            r => r?.ForTrial != trial.Id || r.Schedule is null,
            Later(() => { }),
            false);
    }

    private void BeginSaved(GainTrial trial)
    {
        Begin(trial);
        // The decoder moves onto the schedule only once the trial is written. A failed save defers
        // the launch to the next write that lands, which the tick retries.
        Save(
            () => LaunchBegun(trial),
            error =>
            {
                _host.Report("SDR auto-tune: the new trial could not be saved (" + error + "); it runs once it is.");
                WhenNextSaved(() => LaunchBegun(trial));
            });
    }

    private void WhenNextSaved(Action then)
    {
        _pending++;
        // Keyed by the latest sequence asked for, so any later write that lands runs it. Example:
        // write 4 fails, the tick's write 5 lands, and 5 is at least 4.
        _afterNextSave.Add((_asked, then));
    }

    private GainTrial? NewTrial(IReadOnlyList<string> known, string? none, out string? why)
    {
        int baseTenths = BaseTenths(Cfg).Value;
        IReadOnlyList<decimal> neighbours = SdrSettings.Neighbours(baseTenths / 10m, Cfg.SdrTuneDirection);
        // Example: with 3 known senders and no reason given, why reads "the site memory knows 3
        // senders, and a trial scores at least 5". A reason given replaces the count.
        why = known.Count >= GainTrialAnalysis.MinimumPopulation
            ? null
            : (none ?? $"the site memory knows {known.Count} sender{(known.Count == 1 ? "" : "s")}") + ", and a trial scores at least 5";
        if (why is not null)
        {
            return null;
        }

        DateTimeOffset now = _time.GetUtcNow();
        // The host's trial length, when set, replaces the configured hours.
        DateTimeOffset ends = now + (_host.TrialLength ?? TimeSpan.FromHours(Cfg.SdrTuneHours));
        // The base is always the first arm, which ScheduleMismatch checks for. Neighbours in dB
        // become tenths, so 29.7 gives 297.
        List<int> arms = [baseTenths];
        arms.AddRange(neighbours.Select(n => (int)(n * 10)));
        return new GainTrial(
            Guid.NewGuid(),
            now,
            ends,
            baseTenths,
            new ValueList<int>(arms),
            Cfg.SdrTuneDirection,
            Cfg.SdrTuneHours,
            GainTrialBinding.Of(Cfg),
            known,
            GainTrialPhase.Running,
            null,
            null,
            0,
            0);
    }

    private bool Current(LaunchRecord launch) => _current?.Id == launch.Id;

    /// <summary>
    /// Whether the current launch still runs the trial's schedule.
    /// </summary>
    private bool Live(GainTrial trial) =>
        _current is { Schedule: not null } current
        && current.ForTrial == trial.Id
        && !_currentExited
        && _runState is not ("ended" or "fault");

    private void OnLaunched(LaunchRecord launch)
    {
        // Per-launch facts start over with every launch.
        _current = launch;
        _currentExited = false;
        _helloRead = false;
        _captureRun = null;
        _runState = null;
        // A launch with a schedule is kept only when the plan is a running trial with the same id
        // and a schedule not yet over. Otherwise it is restarted without the trial.
        if (launch.Schedule is not null
            && !(_plan is { Trial: { Phase: GainTrialPhase.Running } planned, ScheduleOver: false } && planned.Id == launch.ForTrial))
        {
            Retire(launch, "it was launched with a schedule the trial's plan no longer holds");
        }
    }

    /// <summary>
    /// Restarts a launch without the trial, once per launch; a launch without
    /// a schedule is retired only once, after which it is reported as a fault.
    /// </summary>
    private void Retire(LaunchRecord launch, string why)
    {
        // Only the first schedule-less launch that is retired gets a restart. Any later one is
        // reported once as a decoder fault and left running.
        if (launch.Schedule is null)
        {
            if (_fixedRetired)
            {
                if (!_faultSaid)
                {
                    _host.Report("SDR auto-tune: the decoder announces a gain schedule it was not launched with again: a decoder fault. It is not started again for it; it runs on, and no trial counts its frames.");
                }

                _faultSaid = true;
                return;
            }

            _fixedRetired = true;
        }

        // Each launch id is restarted at most once, however many reasons come in.
        if (_retired.Add(launch.Id))
        {
            _host.Restart("without the trial: " + why, r => r?.Id == launch.Id, null, false);
        }
    }

    private void OnHello(HelloEvent h)
    {
        if (!Current(h.Launch))
        {
            // A hello from a launch that has already been replaced binds nothing.
            Refuse(h.Run, "its launch is no longer the decoder's");
            return;
        }

        _helloRead = true;
        bool written = h.Hello.Sdr?.GainTrialWritten ?? false;
        // With no running or tail trial, or a launch for another trial, the run counts nothing. A
        // hello that says it wrote a schedule also retires its launch.
        if (_state is not { Trial: { Phase: GainTrialPhase.Running or GainTrialPhase.Tail } trial } state
            || h.Launch.ForTrial != trial.Id)
        {
            Refuse(h.Run, "its trial is no longer open");
            if (written)
            {
                Retire(h.Launch, "its hello announces a schedule no trial holds");
            }

            return;
        }

        HelloMessage hello = h.Hello;
        // The build identity is the executable hash when the hello gives one, otherwise the
        // version.
        string identity = hello.ExeSha256 ?? hello.Version;
        (string Why, string? Schedule)? mismatch = null;
        // Checked in this order, and the first difference wins: decoder build, then dongle,
        // channels and gain, then schedule. Only a schedule difference is also reported in detail.
        if (trial.Binding.Decoder is { } decoder && decoder != identity)
        {
            mismatch = ("setup changed: another decoder build", null);
        }
        else if (HelloMismatch(hello, trial) is { } setup)
        {
            mismatch = ("setup changed: " + setup, null);
        }
        else if (ScheduleMismatch(hello.Sdr, h.Launch.Schedule) is { } schedule)
        {
            mismatch = ("the decoder did not start the trial", schedule);
        }

        if (mismatch is { } found)
        {
            if (found.Schedule is not null)
            {
                _host.Report("SDR auto-tune: the decoder's hello announces another schedule than its launch passed: " + found.Schedule + ".");
            }

            Refuse(h.Run, found.Why);
            // Any mismatch on a trial launch aborts the whole trial, not just the run.
            Abort(GainTrialOutcome.Aborted, found.Why);
            if (written && h.Launch.Schedule is null)
            {
                Retire(h.Launch, "its hello announces a schedule its launch was not built with");
            }

            return;
        }

        // The first accepted hello fixes the decoder build. Later hellos, and the check before
        // applying, must match it.
        if (trial.Binding.Decoder is null)
        {
            state.Update(t => t with { Binding = t.Binding with { Decoder = identity } });
        }

        // Only a run the state agrees to bind is tracked, and its lanes' channels go with it.
        if (h.Run is { } run
            && state.Bind(run, hello.Lanes?.Select(l => l.Channel) ?? System.Array.Empty<int>()))
        {
            if (h.Launch.Schedule is not null)
            {
                _lastScheduledRun = run;
            }

            // Only a run whose hello announced the trial becomes _captureRun and is marked
            // announced for CountCaptureFailure.
            if (hello.Sdr?.GainTrial is not null)
            {
                _captureRun = run;
                _announced.Add(run.Run);
            }
        }

        // A hello on a scheduled launch shows the decoder did start, so earlier start exits are
        // cleared.
        if (h.Launch.Schedule is not null && trial.StartExits > 0)
        {
            state.Update(t => t with { StartExits = 0 });
        }
    }

    private void Refuse(TrialRun? run, string why)
    {
        // Nothing is reported for an event that has no run.
        if (run is not null)
        {
            _host.Report($"SDR auto-tune: run {run.Run} is refused ({why}): its frames count nothing.");
        }
    }

    /// <summary>
    /// How the schedule the decoder announces differs from the one its launch
    /// passed; null when they agree.
    /// </summary>
    private static string? ScheduleMismatch(SdrInput? sdr, GainTrialSchedule? passed)
    {
        // A decoder that says it wrote a trial but gave none readable differs from any launch.
        if (sdr is { GainTrialWritten: true, GainTrial: null })
        {
            return "one that cannot be read";
        }

        GainTrialInfo? announced = sdr?.GainTrial;
        if (announced is null)
        {
            return passed is null ? null : "none, where its launch passed one";
        }

        if (passed is null)
        {
            return "one, where its launch passed none";
        }

        // Arms must match in order, and the announced base must be the first passed arm. Example:
        // passed 328,297,360 with base 328 agrees; announced arms 297,328,360 give "arms
        // 297,328,360, not 328,297,360".
        if (!announced.ArmsTenthDb.SequenceEqual(passed.ArmsTenthDb) || announced.BaseTenthDb != passed.ArmsTenthDb[0])
        {
            return string.Create(CultureInfo.InvariantCulture, $"arms {string.Join(",", announced.ArmsTenthDb)}, not {string.Join(",", passed.ArmsTenthDb)}");
        }

        if (announced.BlockSeconds != passed.BlockSeconds)
        {
            return string.Create(CultureInfo.InvariantCulture, $"blocks of {announced.BlockSeconds} s, not {passed.BlockSeconds} s");
        }

        if (announced.SettleSeconds != passed.SettleSeconds)
        {
            return string.Create(CultureInfo.InvariantCulture, $"a settle of {announced.SettleSeconds} s, not {passed.SettleSeconds} s");
        }

        if (announced.Seconds != passed.Seconds)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{announced.Seconds} s of schedule, not the {passed.Seconds} s passed");
        }

        return null;
    }

    /// <summary>
    /// How the decoder's dongle, frequencies or channels, and gain differ from
    /// the trial's binding and base; null when they agree.
    /// </summary>
    private static string? HelloMismatch(HelloMessage hello, GainTrial trial)
    {
        if (hello.Sdr is not { } sdr)
        {
            return "the decoder reports no dongle";
        }

        GainTrialBinding binding = trial.Binding;
        // The decoder's serial is trimmed before comparing; the binding's is compared as stored.
        if (sdr.Serial.Trim() != binding.Serial)
        {
            return "the decoder's dongle is " + sdr.Serial + ", not " + binding.Serial;
        }

        IReadOnlyList<LaneHello> lanes = hello.Lanes ?? System.Array.Empty<LaneHello>();
        // A binding with one frequency needs exactly one lane, on that frequency. Otherwise the
        // side must match and so must the channels, sorted and joined by commas, so lanes on 3 and
        // 1 give "1,3".
        if (binding.FrequencyHz is { } frequency)
        {
            if (lanes.Count != 1 || lanes[0].FrequencyHz != frequency)
            {
                return string.Create(CultureInfo.InvariantCulture, $"the decoder's frequencies are {string.Join(",", lanes.Select(l => l.FrequencyHz))}, not {frequency}");
            }
        }
        else
        {
            if (sdr.Side != binding.Side)
            {
                return "the decoder's side is " + sdr.Side + ", not " + binding.Side;
            }

            string channels = string.Join(",", lanes.Select(l => l.Channel).Order().Select(c => c.ToString(CultureInfo.InvariantCulture)));
            if (channels != binding.Channels)
            {
                return "the decoder's channels are " + channels + ", not " + binding.Channels;
            }
        }

        if (sdr.GainDb is { } gain)
        {
            // The reported gain is rounded to tenths before comparing. Example: 32.84 dB gives 328
            // and matches a base of 328, while 32.9 gives 329 and does not.
            return (int)Math.Round(gain * 10) == trial.BaseTenthDb
                ? null
                : string.Create(CultureInfo.InvariantCulture, $"the decoder's gain is {gain:0.0} dB, not the base {Format(trial.BaseTenthDb)} dB");
        }

        return $"the decoder reports no gain, not the base {Format(trial.BaseTenthDb)} dB";
    }

    private void OnTrialState(StateEvent s)
    {
        // A fault state or any fault text counts as a fault. The current launch's state is
        // recorded even for runs this trial does not hold.
        bool fault = s.Status.State == "fault" || s.Status.Fault is not null;
        if (Current(s.Launch))
        {
            _runState = fault ? "fault" : s.Status.State;
        }

        if (_state is not { } state || s.Run is not { } run || !state.IsBound(run) || state.Trial?.Id != run.Trial)
        {
            return;
        }

        // Only gaps and device loss count as capture failures; any other fault aborts the trial.
        if (fault)
        {
            string what = s.Status.Fault ?? "fault";
            if (what is not ("gap" or "device_lost"))
            {
                Abort(GainTrialOutcome.Aborted, what);
                return;
            }

            // A gap that was counted, with the trial going on and the event's InStatus set,
            // restarts the same launch so the schedule resumes.
            if (CountCaptureFailure(what, run) && what == "gap" && s.InStatus)
            {
                _host.Restart("to go on with the gain trial after a capture gap", r => r?.Id == s.Launch.Id, null, false);
            }
        }
        else if (s.Status.State == "ended")
        {
            (int Run, long Block)? final = s.Status.Block is { } block ? (run.Run, block) : null;
            // The decoder ending its schedule starts the end. The block it names, if any, becomes
            // the final block awaited.
            EndSchedule(run.Trial, final);
        }
    }

    private void OnExit(ExitEvent x)
    {
        // CPU is folded for every launch, current or not, because the launch leaves the sample set
        // when it exits.
        FoldExitCpu(x.Cpu, x.Launch);
        if (!Current(x.Launch))
        {
            return;
        }

        _currentExited = true;
        FinalBlockGone();
        GainTrial? trial = _state?.Trial;
        bool ours = x.Launch is { Schedule: not null, ForTrial: { } id } && trial?.Id == id;
        // Exit 2 of a scheduled launch is checked first, so it never counts as a start exit. It
        // aborts the trial only when the launch was for this trial.
        if (x.Code == 2 && x.Launch.Schedule is not null)
        {
            RestartWithout(x.Launch, "without the trial: the decoder refused its launch (exit 2)");
            if (ours)
            {
                Abort(GainTrialOutcome.Aborted, "the decoder refused the trial's launch (exit 2)");
            }
        }
        else if (ours && !_helloRead)
        {
            // An exit of this trial's scheduled launch before any hello counts toward
            // StartExitsAllowed.
            CountStartExit();
        }
        else if (x.Code == 3)
        {
            // Exit code 3 is charged to _captureRun. With none, nothing is counted.
            CountCaptureFailure("exit code 3");
        }
    }

    private void OnStopped(StoppedEvent s)
    {
        // A stop folds CPU like an exit but counts no failure.
        FoldExitCpu(s.Cpu, s.Launch);
        if (!Current(s.Launch))
        {
            return;
        }

        _currentExited = true;
        FinalBlockGone();
    }

    /// <summary>
    /// The final block awaited will not come: the tail starts without it.
    /// </summary>
    private void FinalBlockGone()
    {
        if (_finalBlock is null || _state?.Trial is not { Phase: GainTrialPhase.Running } trial)
        {
            return;
        }

        // Cleared before posting, so a second exit or tick does not start the tail twice.
        _finalBlock = null;
        Guid id = trial.Id;
        _host.Admit(() => Post(new TailStart(id)));
    }

    private void OnFailed(LaunchRecord launch)
    {
        // A launch without a schedule giving up does not concern the trial.
        if (launch.Schedule is null)
        {
            return;
        }

        RestartWithout(launch, "without the trial: its decoder gave up");
        if (_state?.Trial is { Phase: GainTrialPhase.Running or GainTrialPhase.Tail } trial && trial.Id == launch.ForTrial)
        {
            Abort(GainTrialOutcome.Aborted, "the decoder gave up on the trial's launch");
        }
    }

    private void RestartWithout(LaunchRecord launch, string why)
    {
        if (_revived)
        {
            return;
        }

        _revived = true;
        // The plan is dropped only when the failed launch belongs to the trial held now, so the
        // restart comes back without the schedule.
        if (_state?.Trial is { } trial && trial.Id == launch.ForTrial)
        {
            _plan = LaunchPlan.None;
        }

        _host.Restart(why, r => r?.Id == launch.Id, null, true);
    }

    /// <summary>
    /// Counts a capture failure against the run, and ends the trial once too
    /// many were counted.
    /// </summary>
    /// <returns>Whether the failure was counted and the trial goes on.</returns>
    private bool CountCaptureFailure(string what, TrialRun? run = null)
    {
        // Without a named run the failure goes to _captureRun; with neither, or no state, nothing
        // is counted. The state decides, from whether the run announced the trial, whether to
        // count it and whether the allowance is spent, building the abort verdict with the factory
        // below.
        if (_state is not { } state || (run ?? _captureRun) is not { } target)
        {
            return false;
        }

        (bool counted, int failures, bool over) = state.CaptureFailure(
            target,
            _announced.Contains(target.Run),
            CaptureFailuresAllowed,
            n => new GainTrialVerdict(GainTrialOutcome.Aborted, $"{n} capture failures", null, _time.GetUtcNow()));
        if (counted)
        {
            _host.Report($"SDR auto-tune: the decoder's capture failed ({what}): {failures} of the {CaptureFailuresAllowed} capture failures the trial allows.");
        }

        if (!over)
        {
            return counted;
        }

        // Past the allowance the trial is reported and ended, and the caller is told it does not
        // go on.
        _host.Report($"SDR auto-tune: the gain trial is aborted ({failures} capture failures): nothing is applied.");
        Ended();
        return false;
    }

    private void CountStartExit()
    {
        if (_state is not { Trial.Phase: GainTrialPhase.Running } state)
        {
            return;
        }

        // The phase is checked again inside the update. Example: a third exit before any hello
        // makes 3 and aborts the trial.
        state.Update(t => t.Phase != GainTrialPhase.Running ? t : t with { StartExits = t.StartExits + 1 });
        int exits = state.Trial!.StartExits;
        if (exits >= StartExitsAllowed)
        {
            Abort(GainTrialOutcome.Aborted, $"the decoder could not start the trial: {exits} exits before its hello");
        }
    }

    private void OnCount(CountEvent c)
    {
        if (_state is not { } state)
        {
            return;
        }

        // Every frame goes to the state's count with its sender and channel, whether or not it is
        // scored.
        state.Count(c.Tag, c.Sender, c.Channel);
        if (c.History)
        {
            state.Report(c.Tag, false);
        }

        // After the decision, a scored frame of a bound run is reported once as excluded.
        if (c.Tag.Score
            && !_lateSaid
            && state.Trial is { Phase: not (GainTrialPhase.Running or GainTrialPhase.Tail) }
            && state.IsBound(c.Tag.Run))
        {
            _lateSaid = true;
            _host.Report("SDR auto-tune: scored frames that come after the decision are excluded: its evidence was sealed.");
        }
    }

    private void OnDropped(DroppedEvent d)
    {
        if (_state is not { } state || d.Run is not { } run || !state.IsBound(run))
        {
            return;
        }

        // The run is marked dirty even when it was already void, so end confirmation and the
        // post-decision restart see it.
        _dirty.Add(run.Run);
        if (state.VoidRun(run, "the decoder dropped output lines"))
        {
            _host.Report($"SDR auto-tune: the decoder dropped output lines in run {run.Run}: every block of that run is void.");
        }

        RestartIfDropped();
    }

    /// <summary>
    /// After a decision that moved nothing, a decoder still running the
    /// trial's schedule whose last run dropped output is restarted without it.
    /// </summary>
    private void RestartIfDropped()
    {
        if (_state?.Trial is not { Phase: GainTrialPhase.Applied, Decision: { } verdict } trial)
        {
            return;
        }

        // An applied winner leaves the decoder to the restart made after a successful apply, so
        // nothing is done here.
        if (_notApplied is null && verdict is { Outcome: GainTrialOutcome.Applied, Analysis.WinnerTenthDb: not null })
        {
            return;
        }

        // Restarts only a live launch of this trial's schedule whose last scheduled run is dirty.
        if (_current is { Schedule: not null } current
            && current.ForTrial == trial.Id
            && !_currentExited
            && _lastScheduledRun is { } last
            && _dirty.Contains(last.Run))
        {
            _host.Restart("without the trial: its run dropped output after the decision", r => r?.Id == current.Id, null, false);
        }
    }

    private void OnBlockLost(TrialRun run)
    {
        if (_state is not { } state || !state.IsBound(run))
        {
            return;
        }

        // Marked dirty like a dropped-output run, but no restart follows here.
        _dirty.Add(run.Run);
        if (state.VoidRun(run, "a block line lost at the packet queue"))
        {
            _host.Report($"SDR auto-tune: a block line of run {run.Run} was lost at the packet queue: every block of that run is void.");
        }
    }

    private void OnBlock(BlockEvent b)
    {
        if (_state is not { } state)
        {
            return;
        }

        // The awaited final block is kept and starts the tail before the late-block check below
        // can exclude it.
        if (_finalBlock is { } final && final == (b.Run.Trial, b.Run.Run, b.Block.Block))
        {
            _finalBlock = null;
            OnBlockKept(state, b);
            StartTail(state);
            return;
        }

        // Any other block of a bound run after the decision is excluded. Blocks of unbound runs
        // still go to the state.
        if (state.Trial is { Phase: not (GainTrialPhase.Running or GainTrialPhase.Tail) } && state.IsBound(b.Run))
        {
            _host.Report(string.Create(CultureInfo.InvariantCulture, $"SDR auto-tune: block {b.Block.Block} of run {b.Run.Run} came after the decision: it is excluded."));
            return;
        }

        OnBlockKept(state, b);
    }

    private void OnBlockKept(GainTrialState state, BlockEvent b)
    {
        try
        {
            // AddBlock may reject a block by throwing. The block is then reported void and
            // handling goes on.
            state.AddBlock(b.Run, b.Block);
        }
        catch (Exception ex)
        {
            _host.Report(string.Create(CultureInfo.InvariantCulture, $"SDR auto-tune: block {b.Block.Block} is discarded (void): {ex.Message}."));
        }
    }

    /// <summary>
    /// Runs once a minute: retries a failed save, closes a trial the file
    /// names open, and carries the trial through its phases.
    /// </summary>
    private void OnTick()
    {
        GainTrialState? state = _state;
        if (state is null)
        {
            return;
        }

        if (_saveFailing is not null && Volatile.Read(ref _durable) < Volatile.Read(ref _asked))
        {
            // A failed write is retried from here, one a minute, until one lands.
            Save();
        }

        // A trial the file names open, whose close failed, is closed again, one attempt a minute.
        if (state.Open is { } open && !_closingOpen)
        {
            CloseAtStart(state, open);
        }

        GainTrial? trial = state.Trial;
        if (trial is null)
        {
            return;
        }

        DateTimeOffset now = _time.GetUtcNow();
        switch (trial.Phase)
        {
            case GainTrialPhase.Running:
                // Resources are sampled only while running, not during the tail.
                Sample(trial.Id);
                // Example: the trial's end passes and the decoder names a final block that never
                // arrives. From 30 minutes after the end, the first tick starts the tail without
                // it.
                if (_finalBlock is not null && now >= trial.Ends + EndWait)
                {
                    _host.Report("SDR auto-tune: the schedule's final block never came; its tail begins without it.");
                    FinalBlockGone();
                    return;
                }

                if (now >= trial.Ends && !_endQueued && state.Trial is { Phase: GainTrialPhase.Running })
                {
                    // A decoder that no longer runs the schedule cannot end it
                    // itself; one that still does gets until the end wait.
                    if (!Live(trial))
                    {
                        EndSchedule(trial.Id);
                        return;
                    }

                    if (now >= trial.Ends + EndWait && !_escaping)
                    {
                        // Escaping is marked before the plan is published, so the new plan shows
                        // the schedule over and the restarted launch runs without it. EndSchedule
                        // runs when the host calls back.
                        _escaping = true;
                        PublishPlan();
                        long running = _current!.Id;
                        Guid ending = trial.Id;
                        _host.Restart(
                            "without the trial: it had not ended its schedule 30 minutes past the trial's end",
                            launch => launch?.Id == running,
                            Later(() => EndSchedule(ending)),
                            false);
                        return;
                    }
                }

                break;

            case GainTrialPhase.Tail:
                // The tail is measured on the monotonic clock. If the host does not admit the
                // barrier, the flag is reset and the next tick tries again.
                if (TailOver() && !_barrierSent)
                {
                    _barrierSent = true;
                    Guid id = trial.Id;
                    if (!_host.Admit(() => Post(new Drained(id))))
                    {
                        _barrierSent = false;
                        return;
                    }
                }

                break;

            case GainTrialPhase.Decided or GainTrialPhase.Applying:
                // A failed apply leaves the phase as it is, so each tick tries again until an
                // apply is out.
                if (!_applying)
                {
                    Apply();
                }

                break;
        }
    }

    /// <summary>
    /// Starts the measured interval's end. The first publish that no longer
    /// carries the trial's schedule stops the decoder from being asked to go
    /// on with it.
    /// </summary>
    private void EndSchedule(Guid trial, (int Run, long Block)? final = null)
    {
        if (_endQueued || _state is not { Trial.Phase: GainTrialPhase.Running } state || state.Trial!.Id != trial)
        {
            return;
        }

        // Set before PublishPlan, which reads it, so the plan now marks the schedule over.
        _endQueued = true;
        PublishPlan();
        if (final is { } wanted)
        {
            _expectedFinal = (trial, wanted.Run, wanted.Block);
            // A final block already held starts the tail at once. Otherwise the tail waits for the
            // block, an exit, a stop or the end wait.
            if (state.HasBlock(wanted.Run, wanted.Block))
            {
                StartTail(state);
            }
            else
            {
                _finalBlock = _expectedFinal;
            }
        }
        else
        {
            // With no final block named, the tail starts through a TailStart event.
            _host.Admit(() => Post(new TailStart(trial)));
        }
    }

    /// <summary>
    /// True when the schedule's end cannot be confirmed: its last run dropped
    /// lines, its final block is missing, or its last run said no goodbye.
    /// </summary>
    private bool EndUnconfirmed(GainTrialState state)
    {
        // The run checked is the final block's run if one was named, else the last scheduled run.
        // Example: block 12 of run 3 named and held, with run 3 clean, is confirmed; a dirty run 3
        // is unconfirmed whatever was held.
        int? run = _expectedFinal?.Run ?? _lastScheduledRun?.Run;
        if (run is int r && _dirty.Contains(r))
        {
            return true;
        }

        if (_expectedFinal is { } final)
        {
            return !state.HasBlock(final.Run, final.Block);
        }

        // With neither a final block nor a scheduled run, the end counts as confirmed.
        return run is int n && !_byes.Contains(n);
    }

    private void StartTail(GainTrialState state)
    {
        // The wall-clock end only goes into the record and the report. The monotonic pair set
        // below decides TailOver.
        DateTimeOffset tailEnds = _time.GetUtcNow() + Tail;
        bool began = false;
        // The phase changes only if the trial is still running, so a repeated call does not
        // restart the tail.
        state.Update(t =>
        {
            if (t.Phase != GainTrialPhase.Running)
            {
                return t;
            }

            began = true;
            return t with { Phase = GainTrialPhase.Tail, TailEnds = tailEnds };
        });

        if (!began)
        {
            // It was no longer running: no tail.
            return;
        }

        _tail = (_time.GetTimestamp(), Tail);
        // Publishing during the tail marks the schedule over for any later launch.
        PublishPlan();
        _host.Report(string.Create(CultureInfo.InvariantCulture, $"SDR auto-tune: the gain trial's schedule is over; frames it held are counted until {tailEnds.UtcDateTime:HH:mm} UTC, then it is decided."));
    }

    private void OnTailStart(Guid trial)
    {
        // A TailStart for a trial no longer held is ignored. StartTail checks the phase itself.
        if (_state is { Trial.Id: var id } && id == trial)
        {
            StartTail(_state);
        }
    }

    private bool TailOver()
    {
        if (_tail is { } tail)
        {
            return _time.GetElapsedTime(tail.Started) >= tail.Elapsed;
        }

        // With no tail recorded, the tail counts as over.
        return true;
    }

    private void Decide(Guid trial)
    {
        // Only a Drained for the trial in its tail decides. A stale or repeated barrier is
        // ignored.
        if (_state is not { Trial: { Phase: GainTrialPhase.Tail } ending } state || ending.Id != trial)
        {
            return;
        }

        GainTrialVerdict verdict;
        try
        {
            // The analysis gets the state's evidence, built with the configured exposure limit.
            GainTrialDecision analysis = GainTrialAnalysis.Decide(
                state.AnalysisInput(Cfg.SdrTuneExposureLimit),
                GainTrialAnalysis.Resamples);
            verdict = new GainTrialVerdict(
                analysis.Outcome,
                null,
                analysis,
                _time.GetUtcNow());

            // If the end is not confirmed, the winner is withheld so the
            // evidence is reported without being applied.
            if (analysis is { Outcome: GainTrialOutcome.Applied, WinnerTenthDb: { } winner }
                && EndUnconfirmed(state))
            {
                _host.Report(
                    string.Create(CultureInfo.InvariantCulture, $"SDR auto-tune: the analysis chose {Format(winner)} dB, but {Unconfirmed}: the move is declined."));
                verdict = verdict with
                {
                    Outcome = GainTrialOutcome.Inconclusive,
                    Reason = Unconfirmed,
                    Analysis = analysis with { Outcome = GainTrialOutcome.Inconclusive, WinnerTenthDb = null }
                };
            }
        }
        catch (Exception ex)
        {
            // An analysis that throws becomes an abort, so the trial still ends and Apply turns
            // SdrTuneTrial off.
            verdict = new GainTrialVerdict(
                GainTrialOutcome.Aborted,
                $"the trial could not be decided ({ex.Message})",
                null,
                _time.GetUtcNow());
        }

        // When the state does not take the verdict, nothing is reported or applied.
        if (!state.End(verdict))
        {
            return;
        }

        foreach (string line in DescribeDecision(verdict))
        {
            _host.Report(line);
        }

        (int scoredRuns, int keptBlocks, int voidBlocks, long scoredLines) = state.Summary();
        _host.Report(
            string.Create(CultureInfo.InvariantCulture, $"SDR auto-tune: the evidence at the decision: {scoredRuns} decoder runs bound, {keptBlocks} blocks kept ({voidBlocks} void), {scoredLines} scored frames counted, {ending.CaptureFailures} capture failures."));
        if (verdict.Analysis is not null)
        {
            // The history-path frames and holds counted per arm, reported
            // whether or not they decided anything.
            IReadOnlyList<(int Tenth, long History, long Holds)> report = state.ReportPerArm();
            _host.Report(
                $"SDR auto-tune: reported, not applied, over the complete rounds: history-path frames {DescribeArmCounts(report.Select(a => (a.Tenth, a.History)))}; holds {DescribeArmCounts(report.Select(a => (a.Tenth, a.Holds)))}.");
        }

        // Ended drops the plan and goes straight to Apply, which either turns SdrTuneTrial off or
        // writes the winner.
        Ended();
    }

    /// <summary>
    /// Checks the decoder's memory each minute and its CPU over the last hour
    /// against their caps.
    /// </summary>
    private void Sample(Guid trial)
    {
        Func<int, (TimeSpan Cpu, long PrivateBytes)?>? sampler = _host.Sampler;
        // With no sampler from the host, the caps are not checked at all.
        if (sampler is null)
        {
            return;
        }

        long now = _time.GetTimestamp();

        // A tick that came far off its interval breaks the run of memory samples.
        TimeSpan since = _sampledAt == 0 ? TimeSpan.MaxValue : _time.GetElapsedTime(_sampledAt, now);
        _sampledAt = now;
        // Example: samples 60 s apart keep the run going. One after 100 s, or the first ever with
        // its MaxValue, resets it to zero before this sample counts.
        if (since < TickInterval / 2 || since > TickInterval * 1.5)
        {
            _memoryOver = 0;
        }

        // Only the current, unexited launch of this trial is sampled. Anything else breaks the
        // memory run.
        if (_host.DecoderProcess is not (int decoder, long launch)
            || _current?.Id != launch
            || _current.ForTrial != trial
            || _currentExited)
        {
            _memoryOver = 0;
            return;
        }

        if (sampler(decoder) is not (TimeSpan cpu, long bytes))
        {
            _memoryOver = 0;
            // The unreadable-process report is made once per trial.
            if (_sampleFailed != trial)
            {
                _sampleFailed = trial;
                _host.Report("SDR auto-tune: the decoder's process could not be read: its CPU and memory caps are not checked until it can be.");
            }

            return;
        }

        // Example: 210, 220 and 230 MB on three on-time ticks count 1, 2, 3 and abort the trial. A
        // 190 MB sample in between resets the count to 0.
        _memoryOver = bytes > PrivateBytes ? _memoryOver + 1 : 0;
        if (_memoryOver >= MemorySamples)
        {
            Abort(GainTrialOutcome.Aborted, string.Create(CultureInfo.InvariantCulture, $"the decoder's private bytes, {bytes / 1_048_576.0:0} MB, over {PrivateBytes / 1_048_576} MB for {MemorySamples} minutes"));
            return;
        }

        // Only what the launch used since its last charge is added, so the total carried across
        // launches never goes down.
        _cpuTotal += Since(cpu, _charged.GetValueOrDefault(launch));
        _charged[launch] = cpu;
        _cpu.Enqueue((now, _cpuTotal));
        // Front samples are dropped while the second is at least an hour old. This leaves the
        // newest sample an hour or more back as the start of the window.
        while (_cpu.Count > 1 && _time.GetElapsedTime(_cpu.ElementAt(1).Time, now) >= TimeSpan.FromHours(1))
        {
            _cpu.Dequeue();
        }

        (long start, TimeSpan begin) = _cpu.Peek();
        TimeSpan elapsed = _time.GetElapsedTime(start, now);
        // The rate is checked only once the window spans an hour. Example: 75 min of CPU over 60
        // min is 1.25 cores, over the cap of 1.
        if (elapsed >= TimeSpan.FromHours(1))
        {
            double rate = (_cpuTotal - begin) / elapsed;
            if (rate > CpuCores)
            {
                Abort(GainTrialOutcome.Aborted, string.Create(CultureInfo.InvariantCulture, $"the decoder's CPU, {rate:0.00} cores over the last hour, over {CpuCores:0.0} cores"));
            }
        }
    }

    /// <summary>
    /// Charges what a launch used since the last reading once, when its exit
    /// or stop closes it: the launch leaves the sample set, so anything
    /// counted later would be lost.
    /// </summary>
    private void FoldExitCpu((int Code, TimeSpan Cpu)? end, LaunchRecord launch)
    {
        // The launch's charge entry is removed even when nothing is added.
        TimeSpan charged = _charged.Remove(launch.Id, out TimeSpan last) ? last : TimeSpan.Zero;
        // Only a launch of the running trial adds to the total. Example: charged 40 s, exit
        // reports 42 s, so 2 s are added.
        if (end is var (_, cpu) && _state?.Trial is { Phase: GainTrialPhase.Running } trial && launch.ForTrial == trial.Id)
        {
            _cpuTotal += Since(cpu, charged);
        }
    }

    /// <summary>
    /// The CPU used since what was already charged, never negative.
    /// </summary>
    private static TimeSpan Since(TimeSpan cpu, TimeSpan charged) =>
        cpu > charged ? cpu - charged : TimeSpan.Zero;

    private void ResetWatch()
    {
        // Called from Begin, so every field that watches one trial starts clean for the next.
        _cpu.Clear();
        _charged.Clear();
        _cpuTotal = TimeSpan.Zero;
        _memoryOver = 0;
        _sampledAt = 0;
        _tail = null;
        _barrierSent = false;
        _escaping = false;
        _endQueued = false;
        _finalBlock = null;
        _expectedFinal = null;
        _lastScheduledRun = null;
        _lateSaid = false;
        _notApplied = null;
        _byes.Clear();
        _dirty.Clear();

        // The same run numbers may be told about again for a new trial.
        _announced.Clear();
    }

    private void Abort(GainTrialOutcome outcome, string reason)
    {
        // With no state held there is nothing to end.
        if (_state is not null)
        {
            End(outcome, reason);
        }
    }

    private void End(GainTrialOutcome outcome, string reason)
    {
        // When the state does not take the verdict, neither a report nor Ended follows, so a
        // second abort is silent.
        if (_state?.End(new GainTrialVerdict(outcome, reason, null, _time.GetUtcNow())) != true)
        {
            return;
        }

        _host.Report(
            $"SDR auto-tune: the gain trial is {(outcome == GainTrialOutcome.Stopped ? "stopped" : "aborted")} ({reason}): nothing is applied.");
        Ended();
    }

    /// <summary>The trial's record is final: its plan is dropped and it is applied.</summary>
    private void Ended()
    {
        // The plan is dropped first, so launches from here on carry no schedule.
        _plan = LaunchPlan.None;

        // Work that waited on the next save no longer runs.
        _pending -= _afterNextSave.Count;
        _afterNextSave.Clear();
        Apply();
    }

    private void Apply()
    {
        if (_applying
            || _state is not { } state
            || state.Trial is not { Phase: GainTrialPhase.Decided or GainTrialPhase.Applying, Decision: { } verdict } trial)
        {
            return;
        }

        // A winner is written only when nothing has refused it and the verdict is Applied with a
        // gain. Everything else takes the no-winner path.
        int? won = _notApplied is null && verdict is { Outcome: GainTrialOutcome.Applied, Analysis.WinnerTenthDb: { } tenths }
            ? tenths
            : null;

        // A decoder that may still count for the trial's schedule is
        // restarted without it, so its frames cannot change what was decided.
        if (won is null
            && _current is { Schedule: not null } live
            && live.ForTrial == trial.Id
            && (_currentExited
                || _runState is not ("ended" or "fault")
                || (_lastScheduledRun is { } last && _dirty.Contains(last.Run))))
        {
            long liveId = live.Id;
            _host.Restart("without the trial", candidate => candidate?.Id == liveId, null, false);
        }

        // Held until the settings or save callback clears it, so ticks and a refusal's own retry
        // never overlap.
        _applying = true;
        if (won is null)
        {
            // No site setting is rewritten from this state: only SdrTuneTrial
            // is turned off.
            string? notApplied = _notApplied;
            ChangeSettings(
                c => c.SdrTuneTrial = false,
                (failed, _) =>
                {
                    _applying = false;
                    if (failed is not null)
                    {
                        ReportUnchanged(failed);
                        return;
                    }

                    _host.Report(notApplied is not null
                        ? $"SDR auto-tune: {notApplied}: its result is not applied; SdrTuneTrial off is saved."
                        : verdict.Outcome is GainTrialOutcome.Aborted or GainTrialOutcome.Stopped
                            ? "SDR auto-tune: SdrTuneTrial off is saved; the gain stays."
                            : string.Create(CultureInfo.InvariantCulture, $"SDR auto-tune: the base {Format(trial.BaseTenthDb)} dB is kept: SdrTuneTrial off is saved."));

                    // The record gets no multipliers and carries any not-applied reason, and is
                    // then saved without a callback.
                    state.MarkApplied(null, notApplied);
                    Save();

                    // The close that unblocked this apply may leave a run
                    // that dropped output still running.
                    RestartIfDropped();
                });
            return;
        }

        int winner = won.Value;
        // The applying record is saved before the settings change. A restart between the two then
        // finds Applying, and CloseAtStart can tell from the settings whether the winner landed.
        state.BeginApplying();
        Save(
            () =>
            {
                string gain = Format(winner);
                // The gain and the trial switch are written in one change, with Verified as the
                // check.
                ChangeSettings(
                    c =>
                    {
                        c.SdrGain = gain;
                        c.SdrTuneTrial = false;
                    },
                    (failed, refused) =>
                    {
                        _applying = false;
                        if (refused is not null)
                        {
                            // The decoder's receiver is not the one decided
                            // for: the gain is not moved.
                            _notApplied = $"the decoder's receiver is not the one decided for ({refused})";
                            // Apply runs again at once, now on the no-winner path, which only
                            // turns SdrTuneTrial off.
                            Apply();
                            return;
                        }

                        if (failed is not null)
                        {
                            // The phase stays Applying, so the tick retries.
                            ReportUnchanged(failed);
                            return;
                        }

                        _host.Report(string.Create(CultureInfo.InvariantCulture, $"SDR auto-tune: applied {Format(winner)} dB (from {Format(trial.BaseTenthDb)} dB): SdrGain and SdrTuneTrial off are saved."));
                        state.MarkApplied(verdict.Analysis!.MultipliersAfter, null);
                        Save();
                        // The predicate picks launches whose base is not the winner, so the
                        // decoder comes back on the new gain.
                        _host.Restart("with the settings the trial left", launch => launch is not null && launch.BaseTenthDb != winner, null, false);
                    },
                    Verified(trial));
            },
            error =>
            {
                // Cleared so the next tick's Apply tries the save again.
                _applying = false;
                _host.Report("SDR auto-tune: the apply record could not be saved (" + error + "); nothing is applied until it is.");
            });
    }

    /// <summary>
    /// The check made before the winner is written: the receiver's hello must
    /// still match the trial's decoder build and setup.
    /// </summary>
    /// <returns>Why the write is refused; null when it may go ahead.</returns>
    private Func<string?> Verified(GainTrial trial) =>
        () =>
        {
            (HelloMessage? hello, string? why) = _host.Receiver;
            // With no hello, the host's reason refuses the write.
            if (hello is null)
            {
                return why;
            }

            return trial.Binding.Decoder is { } identity && identity != (hello.ExeSha256 ?? hello.Version)
                ? "another decoder build"
                : HelloMismatch(hello, trial);
        };

    /// <summary>
    /// Which report is made depends on whether the host still takes writes.
    /// </summary>
    private void ReportUnchanged(string failed) =>
        _host.Report(_host.WritesClosed
            ? "SDR auto-tune: an apply that reception no longer waits for writes no settings; the next start closes the trial without applying it."
            : $"SDR auto-tune: the settings could not be saved ({failed}); applying again in a minute.");

    /// <summary>The configured gain in tenths of a dB; null when it is not a number.</summary>
    internal static int? BaseTenths(CydelinFeederConfig cfg) =>
        SdrSettings.TryGain(cfg.SdrGain, out string? gain)
        && decimal.TryParse(gain, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value)
            ? (int)Math.Round(value * 10)
            : null;

    /// <summary>
    /// Example: arms 328, 297, 360 read "32.8 dB (the base) against 29.7 and 36.0 dB".
    /// </summary>
    private static string DescribeArms(GainTrial trial) =>
        $"{Format(trial.BaseTenthDb)} dB (the base) against {string.Join(" and ", trial.ArmsTenthDb.Skip(1).Select(a => Format(a)))} dB";

    /// <summary>
    /// Writes the state file; <paramref name="then"/> runs once the write has
    /// landed, <paramref name="failed"/> if it did not.
    /// </summary>
    private void Save(Action? then = null, Action<string>? failed = null)
    {
        // Without a held state or a journal nothing is written and no sequence is taken, so _asked
        // and _durable stay equal.
        if (_state is not { } state || _journal is null)
        {
            return;
        }

        // Every write takes the next sequence, and every write posts a Saved, with or without a
        // callback.
        long sequence = Interlocked.Increment(ref _asked);
        if (then is not null)
        {
            // Only a write with a callback adds to _pending; OnSaved takes it off again.
            _pending++;
            _afterSave.Add((sequence, then, failed ?? (_ => { })));
        }

        (_lastWrite = _journal.WriteAsync(_journalEpoch, state.Snapshot())).ContinueWith(
            t => Post(new Saved(sequence, t.IsCompletedSuccessfully ? t.Result : "the write failed")),
            TaskScheduler.Default);
    }

    /// <summary>
    /// A write's outcome: a change between failing and succeeding is reported
    /// once, and the work that waited on it runs.
    /// </summary>
    private void OnSaved(long sequence, string? error)
    {
        // A change of outcome is reported only for one of the two newest writes, so an old write
        // finishing late does not flip the message. Example: with 5 asked, write 3 failing is not
        // reported but write 4 failing is.
        if (error != _saveFailing && sequence >= _asked - 1)
        {
            _host.Report(error is null
                ? "The gain trial's state is being saved again."
                : "The gain trial's state could not be saved: " + error);
        }

        // The failure flag still follows every outcome, stale or not.
        _saveFailing = error;
        if (error is null)
        {
            // Durable only grows, so a late success of an older write leaves it as it is.
            Volatile.Write(ref _durable, Math.Max(_durable, sequence));
        }

        // A success runs every waiter up to what is durable. A failure fails the waiters of this
        // write and of earlier writes still waiting.
        List<(long Sequence, Action Then, Action<string> Failed)> done =
            _afterSave.Where(a => error is null ? a.Sequence <= _durable : a.Sequence <= sequence).ToList();
        _afterSave.RemoveAll(done.Contains);
        // Next-save waiters run only on a success at or past their sequence.
        List<(long Sequence, Action Then)> next = error is null
            ? _afterNextSave.Where(a => a.Sequence <= _durable).ToList()
            : [];
        _afterNextSave.RemoveAll(next.Contains);

        // Callbacks run after both lists are trimmed, so a callback that saves or registers again
        // never meets its own entry.
        foreach (var (_, then, failed) in done)
        {
            _pending--;
            if (error is null)
            {
                then();
            }
            else
            {
                failed(error);
            }
        }

        foreach (var (_, then) in next)
        {
            _pending--;
            then();
        }
    }

    /// <summary>
    /// Queues a settings change; <paramref name="then"/> gets the write's
    /// failure and, with <paramref name="verify"/>, why it was refused.
    /// </summary>
    private void ChangeSettings(Action<CydelinFeederConfig> change, Action<string?, string?> then, Func<string?>? verify = null)
    {
        // Each change gets a ticket and one _pending count, released when its SettingsSaved is
        // handled.
        long ticket = ++_settingsTickets;
        _afterSettings[ticket] = then;
        _pending++;
        string? refused = null;
        // The check both returns the refusal to the host and stores it in refused, which the
        // completion posts with the error.
        Func<string?>? check = verify is null ? null : () => refused = verify();
        // The change is queued with the config class and run through the host with the check, and
        // its outcome is posted back to the consumer.
        CydelinFeederConfig.QueueChange(
            () => _host.ChangeSettings(change, check),
            error => Post(new SettingsSaved(ticket, error, refused)));
    }

    private void PublishPlan()
    {
        // The plan names the trial while it runs or is in its tail, marked schedule-over during
        // the tail or once the end is queued or escaping. Example: a running trial before its end
        // has ScheduleOver false, so OnLaunched keeps its scheduled launches.
        _plan = _state?.Trial is { Phase: GainTrialPhase.Running or GainTrialPhase.Tail } trial
            ? new LaunchPlan(trial, trial.Phase == GainTrialPhase.Tail || _escaping || _endQueued)
            : LaunchPlan.None;
    }

    /// <summary>Each arm's count, as "gain dB count".</summary>
    internal static string DescribeArmCounts(IEnumerable<(int Tenth, long Count)> arms) =>
        string.Join(", ", arms.Select(a => $"{Format(a.Tenth)} dB {a.Count}"));

    /// <summary>A gain in tenths of a dB, as dB with one decimal.</summary>
    internal static string Format(int tenths) =>
        (tenths / 10m).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Three decimals in the invariant culture, so 1.5 gives "1.500".
    /// </summary>
    internal static string Format(double x) => x.ToString("0.000", CultureInfo.InvariantCulture);

    private static IEnumerable<string> DescribeDecision(GainTrialVerdict verdict)
    {
        if (verdict.Analysis is not { } analysis)
        {
            // Without an analysis there is a single line, with the outcome and the reason.
            yield return $"SDR auto-tune: the gain trial is {verdict.Outcome.ToString().ToLowerInvariant()} ({verdict.Reason}).";
            yield break;
        }

        // Otherwise a headline comes first, then one line per candidate with its figures, vetoes,
        // failing exposure families and clipping.
        yield return "SDR auto-tune: the gain trial is decided: "
            + verdict.Outcome.ToString().ToLowerInvariant()
            + (analysis.WinnerTenthDb is { } winner ? ", " + Format(winner) + " dB" : "")
            + $"; {analysis.CompleteRounds} complete rounds; "
            + $"{analysis.Population.Length} senders scored ({string.Join(", ", analysis.Population)}).";

        foreach (GainTrialCandidate candidate in analysis.Candidates)
        {
            // Names the exposure families whose check fails.
            List<string> failing = candidate.Exposure.Where(f => !f.Passes).Select(f => f.Family).ToList();
            yield return $"SDR auto-tune: {Format(candidate.GainTenthDb)} dB: S {Format(candidate.Score)}, LCB {Format(candidate.Lower)}, UCB {Format(candidate.Upper)}; "
                + $"vetoes {(candidate.Vetoes.IsEmpty ? "none" : string.Join(", ", candidate.Vetoes))}; exposure failing {(failing.Count == 0 ? "none" : string.Join(", ", failing))}; "
                + string.Create(CultureInfo.InvariantCulture, $"clipping {candidate.ClippingPpm:0.0} ppm")
                + (candidate.ExposureMeasured ? "" : "; no exposure measured")
                + (candidate.Eligible ? "; eligible." : ".");
        }
    }

    private abstract record Event;

    private sealed record Opening : Event;

    /// <summary>
    /// TimedOut marks the attach timeout; the other fields are then empty.
    /// </summary>
    private sealed record Opened(long Epoch, bool There, GainTrialState? State, string? Note, string? Failure, bool TimedOut = false) : Event;

    /// <summary>
    /// Carries the continuation, so it runs on the consumer and not on the pool thread that read
    /// the memory.
    /// </summary>
    private sealed record SiteMemoryRead(IReadOnlyList<string> Known, string? None, Action<IReadOnlyList<string>, string?> Then) : Event;

    private sealed record LaunchedEvent(LaunchRecord Launch) : Event;

    private sealed record HelloEvent(LaunchRecord Launch, HelloMessage Hello, TrialRun? Run) : Event;

    private sealed record StateEvent(LaunchRecord Launch, TrialRun? Run, GainTrialStatus Status, bool InStatus) : Event;

    private sealed record ExitEvent(LaunchRecord Launch, int Code, (int Code, TimeSpan Cpu)? Cpu) : Event;

    private sealed record StoppedEvent(LaunchRecord Launch, (int Code, TimeSpan Cpu)? Cpu) : Event;

    private sealed record FailedEvent(LaunchRecord Launch) : Event;

    private sealed record CountEvent(TrialTag Tag, string Sender, bool History, int? Channel) : Event;

    private sealed record DroppedEvent(LaunchRecord Launch, TrialRun? Run) : Event;

    private sealed record RefusedEvent(TrialRun? Run, string Why) : Event;

    private sealed record BlockLostEvent(TrialRun Run) : Event;

    private sealed record ByeEvent(LaunchRecord Launch, TrialRun? Run) : Event;

    private sealed record HeldEvent(TrialTag Tag) : Event;

    private sealed record LostEvent(TrialTag Tag) : Event;

    private sealed record BlockEvent(TrialRun Run, GainBlockMessage Block) : Event;

    private sealed record TailStart(Guid Trial) : Event;

    private sealed record Drained(Guid Trial) : Event;

    private sealed record Tick : Event;

    private sealed record StopEvent : Event;

    /// <summary>A state-file write's outcome: its sequence and its failure, if any.</summary>
    private sealed record Saved(long Sequence, string? Error) : Event;

    private sealed record SettingsSaved(long Ticket, string? Error, string? Refused) : Event;

    /// <summary>
    /// Posted by a Later callback. Handling it runs the action and releases its _pending count.
    /// </summary>
    private sealed record Continue(Action Then) : Event;

    /// <summary>
    /// Answered when handled, or at once once stopping.
    /// </summary>
    private sealed record FlushEvent(TaskCompletionSource Done) : Event;

    /// <summary>
    /// Ends handling: everything after it but a flush is skipped.
    /// </summary>
    private sealed record Stopping : Event;
}
