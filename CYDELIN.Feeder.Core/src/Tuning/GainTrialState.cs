/*
 * Holds one gain trial at a time behind a single lock: a trial is begun, hands out numbered runs,
 * and binds each run to its lanes. It then collects per-block lines, sync-timeout counts, listener
 * reports and capture failures as evidence. Only complete, unvoided rounds with one block per arm
 * feed the analysis input, the per-arm report and the round count the view shows. The trial moves
 * from choosing to decided, optionally through applying, to applied, and finished trials land in a
 * history capped at twenty. Snapshot turns the live trial into an open record, with an apply
 * record while applying, so a reloaded journal must settle or close it before a new trial may
 * begin.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>The journal of the one gain trial, shared across threads and kept across restarts.</summary>
/// <remarks>
/// Every mutation happens under one lock, so the journal can move between the wire thread, the
/// tick task and the persistence thread at any time. Everything it returns is a copy, and it
/// never hands its dictionaries out.
/// </remarks>
public sealed partial class GainTrialState
{
    /// <summary>The journal's file name.</summary>
    public const string FileName = "sdr-tune.json";

    /// <summary>Finished trials kept on disk; the console is about what the tune is, not an archive.</summary>
    public const int HistoryKept = 20;

    /// <summary>
    /// Guards every field below; private helpers such as Bound, Evidence, CompleteRounds and
    /// AddResult read state without locking and rely on their callers holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Kept blocks by run and block number; the first line for a key wins, and voiding replaces the
    /// entry with a void copy rather than removing it.
    /// </summary>
    private readonly Dictionary<(int Run, long Block), GainTrialBlock> _blocks = new();
    /// <summary>
    /// Sync-timeout counts per block and sender, compared ordinally; they feed the analysis input
    /// and the summary, never the round filter.
    /// </summary>
    private readonly Dictionary<(int Run, long Block), Dictionary<string, long>> _counts = new();
    /// <summary>
    /// Per block, the two tallies Report adds to; ReportPerArm sums them over complete rounds only.
    /// </summary>
    private readonly Dictionary<(int Run, long Block), (long History, long Holds)> _reported = [];
    /// <summary>
    /// Multipliers per receiver serial, each channel at least one; unlike the per-trial sets they
    /// survive Begin and are saved with the journal.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, double>> _multipliers = new(StringComparer.Ordinal);
    private readonly List<GainTrialResult> _history = [];
    /// <summary>
    /// Runs that already counted a capture failure, so a run adds to the trial's count at most
    /// once.
    /// </summary>
    private readonly HashSet<int> _captureFailed = [];
    /// <summary>
    /// Blocks reported lost at the queue, remembered so a block that arrives later is still voided
    /// with LostAtQueue.
    /// </summary>
    private readonly HashSet<(int, long)> _lost = [];
    /// <summary>
    /// Lanes each run bound to; a run's presence here is what Bound checks, and a run binds once.
    /// </summary>
    private readonly Dictionary<int, HashSet<int>> _bound = [];
    /// <summary>
    /// First void reason per run, applied to blocks already kept and read by AddBlock for blocks
    /// that come later.
    /// </summary>
    private readonly Dictionary<int, string> _voidRuns = [];
    /// <summary>
    /// The _blocksRevision at which _rounds was last counted; starting at -1 forces the first View
    /// to count, since that revision starts at zero and only grows.
    /// </summary>
    private long _roundsAt = -1;

    private GainTrial? _trial;
    /// <summary>
    /// Set only when the journal is loaded from a file; while it is set Begin refuses, until
    /// CloseOpen or FinalizeApplying settles it.
    /// </summary>
    private GainTrialOpen? _open;
    /// <summary>
    /// Last run number handed out; TakeRun pre-increments, so runs are numbered from one, and Bind
    /// accepts only numbers up to this.
    /// </summary>
    private int _runs;
    private long _revision;
    /// <summary>
    /// Bumped only when kept blocks change, unlike _revision, which sync-timeout counts also move;
    /// View uses it to tell when the cached round count is stale.
    /// </summary>
    private long _blocksRevision;
    /// <summary>
    /// Cached complete-round count for View, valid while _roundsAt equals _blocksRevision.
    /// </summary>
    private int _rounds;

    /// <summary>The finished trial being chosen, if there is one.</summary>
    public GainTrial? Trial
    {
        get
        {
            lock (_gate) return _trial;
        }
    }

    /// <summary>The trial whose effect is on air now, if there is one.</summary>
    public GainTrialOpen? Open
    {
        get
        {
            lock (_gate) return _open;
        }
    }

    /// <summary>The finished trials this run knows of, oldest first, at most <see cref="HistoryKept"/>.</summary>
    public IReadOnlyList<GainTrialResult> History
    {
        get
        {
            // Copies the list under the lock, so callers never enumerate the live history.
            lock (_gate) return [.. _history];
        }
    }

    /// <summary>Bumps when a trial begins and when its evidence changes.</summary>
    public long Revision
    {
        get
        {
            lock (_gate) return _revision;
        }
    }

    /// <summary>Starts the one trial the journal took from the console; one at a time.</summary>
    public void Begin(GainTrial trial)
    {
        // A trial the journal cannot use is refused before it becomes the answer for the
        // client's whole window.
        if (Problem(trial) is { } problem) throw new ArgumentException(problem, nameof(trial));
        lock (_gate)
        {
            // An open trial loaded from disk must first be closed or finalized, which adds it to
            // the history, before another trial replaces the current one.
            if (_open is not null) throw new InvalidOperationException("The journal's open trial is not closed yet.");
            _trial = trial;
            // Everything tied to the previous trial's runs and blocks is reset here; multipliers
            // and history are kept.
            _runs = 0;
            _blocks.Clear();
            _counts.Clear();
            _reported.Clear();
            _captureFailed.Clear();
            _lost.Clear();
            _bound.Clear();
            _voidRuns.Clear();
            _revision++;
            // Moving _blocksRevision also makes View recount rounds, since its cache stamp no
            // longer matches.
            _blocksRevision++;
        }
    }

    /// <summary>Writes the phase or a stop note into the trial, which ends nothing by itself.</summary>
    public void Update(Func<GainTrial, GainTrial> change)
    {
        lock (_gate)
        {
            // The change sees the current trial under the lock, and its result is validated as
            // fully as Begin validates; Update does not move Revision.
            var before = _trial ?? throw new InvalidOperationException("No gain trial has begun.");
            var after = change(before);
            // Swapping in another trial here would bypass Begin's reset of runs and blocks, so the
            // id must stay.
            if (after.Id != before.Id) throw new ArgumentException("A trial keeps its id.", nameof(change));
            if (Problem(after) is { } problem) throw new ArgumentException(problem, nameof(change));
            _trial = after;
        }
    }

    /// <summary>
    /// Hands the next capture a tag, on any thread that builds one: the trial's id with the run the
    /// journal assigns it, or <c>null</c> while nothing is being chosen, which is also the tag a
    /// capture ends with once the phase has stopped choosing.
    /// </summary>
    public TrialRun? TakeRun(Guid trial)
    {
        lock (_gate)
        {
            // Runs are handed out only while choosing and only for the current trial's id; a
            // capture built for an older trial or after End gets null.
            if (_trial is not { Phase: GainTrialPhase.Running or GainTrialPhase.Tail } current || current.Id != trial) return null;
            // The first call after Begin returns run 1 and the next run 2; numbers are never
            // reused within a trial.
            return new TrialRun(current.Id, ++_runs);
        }
    }

    /// <summary>Records that a run got past its own gates, on air with these lanes, ending its acceptance.</summary>
    public bool Bind(TrialRun run, IEnumerable<int> lanes)
    {
        // Rejects runs not yet handed out, runs of another trial and a second bind of the same
        // run, since TryAdd keeps the first lane set; repeated lanes collapse in the set.
        lock (_gate) return _trial?.Id == run.Trial && run.Run >= 1 && run.Run <= _runs
            && _bound.TryAdd(run.Run, [.. lanes]);
    }

    /// <summary>
    /// Caller holds the lock. A run from an earlier trial fails the id check even if its number is
    /// bound in the current one.
    /// </summary>
    private bool Bound(TrialRun run) => _trial?.Id == run.Trial && _bound.ContainsKey(run.Run);

    /// <summary>Whether the phase is still choosing the gain, so that evidence counts.</summary>
    private bool Evidence => _trial is { Phase: GainTrialPhase.Running or GainTrialPhase.Tail };

    /// <summary>Whether the journal holds the run's block.</summary>
    public bool HasBlock(int run, long block) { lock (_gate) return _blocks.ContainsKey((run, block)); }

    /// <summary>The blocks the trial kept, defects included, in run and block order.</summary>
    internal IReadOnlyList<GainTrialBlock> KeptBlocks()
    {
        lock (_gate)
        {
            var blocks = new List<GainTrialBlock>();
            // Sorted by the (run, block) tuple, so all of run 2's blocks come before run 3's,
            // whatever order they arrived in.
            blocks.AddRange(from block in _blocks.Values
                            orderby (block.Run, block.Block)
                            select block);
            return [.. blocks];
        }
    }

    /// <summary>
    /// Rewrites one run's hardware condition for a reason the message lines cannot carry, such as a
    /// base that took after the run had already finished its blocks.
    /// </summary>
    /// <remarks>
    /// The first reason is the one a run keeps, like the first extreme in a block: later rounds must
    /// not reassign a defect the console already explained. Blocks the run bound after the void was
    /// recorded read it too, the way a run's later blocks read the current base.
    /// </remarks>
    public bool VoidRun(TrialRun run, string reason)
    {
        lock (_gate)
        {
            // Only bound runs are voided, and only while choosing, so decided evidence stays as it
            // was judged.
            if (!Bound(run) || !Evidence) return false;
            // A run voided already keeps its first reason, and this call changes nothing.
            if (!_voidRuns.TryAdd(run.Run, reason)) return false;
            // ToList copies the keys so the dictionary can be written during the loop; blocks
            // already void keep their own reason.
            foreach (var key in _blocks.Keys.Where(k => k.Run == run.Run).ToList())
                if (!_blocks[key].Void) _blocks[key] = _blocks[key] with { Void = true, VoidReason = reason };
            _revision++;
            _blocksRevision++;
            return true;
        }
    }

    /// <summary>Whether the run was bound: a tuning run, before the phase closed it.</summary>
    public bool IsBound(TrialRun run) { lock (_gate) return Bound(run); }

    /// <summary>Ends the choosing, writing the verdict in as a finished trial.</summary>
    public bool End(GainTrialVerdict verdict)
    {
        lock (_gate)
        {
            // Only a trial still choosing can be decided; a second End, or one after
            // CaptureFailure aborted, returns false.
            if (_trial is not { Phase: GainTrialPhase.Running or GainTrialPhase.Tail } current) return false;
            _trial = current with { Phase = GainTrialPhase.Decided, Decision = verdict };
            return true;
        }
    }

    /// <summary>
    /// Marks the trial for commit before anything is written to the client, so the journal keeps
    /// telling the truth across a crash. Only a trial that chose a gain commits one.
    /// </summary>
    public bool BeginApplying()
    {
        lock (_gate)
        {
            // Requires the Applied outcome and a winner, so OpenNow can always build the apply
            // record for the snapshot.
            if (_trial is not { Phase: GainTrialPhase.Decided } current || current.Decision is not
            {
                Outcome: GainTrialOutcome.Applied,
                Analysis.WinnerTenthDb: not null,
            }) return false;
            _trial = current with { Phase = GainTrialPhase.Applying };
            return true;
        }
    }

    /// <summary>
    /// Ends a decided or applying trial, recording the multipliers its commit wrote when they are given.
    /// </summary>
    /// <remarks>A given reason replaces the verdict's own.</remarks>
    public bool MarkApplied(IReadOnlyDictionary<string, double>? multipliers = null, string? reason = null)
    {
        lock (_gate)
        {
            // Accepts Decided as well, so a verdict that applies nothing can finish without
            // passing through Applying.
            if (_trial is not { Phase: GainTrialPhase.Decided or GainTrialPhase.Applying } current
                || current.Decision is not { } verdict) return false;
            // Written before the phase changes; if SetMultipliers throws on a bad value, the trial
            // stays as it was. SetMultipliers takes the lock again, which is allowed on the same
            // thread.
            if (multipliers is not null) SetMultipliers(current.Binding.Serial, multipliers);
            if (reason is not null) verdict = verdict with { Reason = reason };
            _trial = current with { Phase = GainTrialPhase.Applied, Decision = verdict };
            // The history keeps the trial's id and window with the final verdict, including any
            // replaced reason.
            AddResult(new(current.Id, current.Started, current.Ends, verdict));
            return true;
        }
    }

    /// <summary>Ends the open trial with a closing verdict, usually one that says nothing was committed.</summary>
    public bool CloseOpen(GainTrialVerdict verdict)
    {
        lock (_gate)
        {
            // Only an open trial with no apply record closes this way; one caught mid-apply must
            // go through FinalizeApplying.
            if (_open is not { Applying: null } open) return false;
            AddResult(new(open.Id, open.Started, open.Ends, verdict));
            _open = null;
            return true;
        }
    }

    /// <summary>
    /// Settles the commit the open trial was applying: if it landed, the multipliers become what the
    /// trial recorded; either way the trial joins the history.
    /// </summary>
    public bool FinalizeApplying(bool applied)
    {
        lock (_gate)
        {
            // Needs the apply record that OpenNow saved while the trial was Applying.
            if (_open is not { Applying: { } applying } open) return false;
            if (applied) SetMultipliers(open.Binding.Serial, applying.MultipliersAfter);
            // An interrupted commit keeps the chosen decision but records its reason as not
            // applied, and the stored multipliers stay as they were.
            AddResult(new(open.Id, open.Started, open.Ends, applied
                ? applying.Decision
                : applying.Decision with { Reason = "not applied: interrupted" }));
            _open = null;
            return true;
        }
    }

    /// <summary>
    /// Caller holds the lock. With 20 results, adding one makes 21 and RemoveRange drops the single
    /// oldest.
    /// </summary>
    private void AddResult(GainTrialResult result)
    {
        _history.Add(result);
        if (_history.Count > HistoryKept) _history.RemoveRange(0, _history.Count - HistoryKept);
    }

    /// <summary>Records a block's line as the run's evidence, voiding it if its own condition is a defect.</summary>
    public bool AddBlock(TrialRun run, GainBlockMessage line)
    {
        lock (_gate)
        {
            // Lines from unbound runs, or arriving after the choosing ended, are not evidence and
            // are dropped.
            if (!Bound(run) || !Evidence) return false;
            var block = GainTrialBlock.From(run.Run, line);
            // The channels the line carries are compared with those the run bound, in both
            // directions.
            var channels = line.Lanes.Select(l => l.Channel).ToHashSet();
            var missing = _bound[run.Run].Except(channels).Order().ToList();
            var unknown = channels.Except(_bound[run.Run]).Order().ToList();
            // Only the first matching defect is recorded, in this order: a gain outside the arms,
            // missing lanes, unbound lanes, the run's void reason, then a queue loss. With bound
            // lanes {1,2} and a line carrying {2,3}, the reason reads "lanes missing: channel 1".
            var defect = !_trial!.ArmsTenthDb.Contains(line.GainTenthDb)
                ? "a gain that is none of the trial's arms"
                : missing.Count > 0
                    ? "lanes missing: channel " + string.Join(',', missing)
                    : unknown.Count > 0
                        ? "lanes not bound: channel " + string.Join(',', unknown)
                        : _voidRuns.GetValueOrDefault(run.Run)
                          ?? (_lost.Contains((run.Run, line.Block)) ? LostAtQueue : null);
            // A block that From already marked void keeps its own reason.
            if (defect is not null && !block.Void) block = block with { Void = true, VoidReason = defect };
            // A repeated (run, block) is refused, and the kept block stays as first recorded.
            if (!_blocks.TryAdd((run.Run, line.Block), block)) return false;
            _revision++;
            _blocksRevision++;
            return true;
        }
    }

    /// <summary>
    /// Records a run's capture the client saw fail, once per run, and at the cap decides the trial
    /// with the abort verdict rather than guessing a winner.
    /// </summary>
    public (bool Counted, int Failures, bool Aborted) CaptureFailure(
        TrialRun run, bool counts, int cap, Func<int, GainTrialVerdict> abort)
    {
        lock (_gate)
        {
            // No trial or an unbound run gives not counted and zero failures.
            if (_trial is not { } current || !Bound(run)) return (false, 0, false);
            // A run counts once, only when the caller says it counts and only while choosing;
            // otherwise the current total comes back unchanged.
            if (!counts || !Evidence || !_captureFailed.Add(run.Run)) return (false, current.CaptureFailures, false);
            var failures = current.CaptureFailures + 1;
            // With cap 3, the third distinct run to fail decides the trial with abort(3), which
            // also ends Evidence, so later failures are not counted.
            _trial = failures >= cap
                ? current with { CaptureFailures = failures, Phase = GainTrialPhase.Decided, Decision = abort(failures) }
                : current with { CaptureFailures = failures };
            return (true, failures, failures >= cap);
        }
    }

    /// <summary>
    /// Records a run's block the client never delivered: it handed the capture to a queue that was
    /// already behind. A block already kept is voided.
    /// </summary>
    public void Lose(TrialTag tag)
    {
        // A tag without a block number names nothing to lose.
        if (tag is not { Block: { } block }) return;
        lock (_gate)
        {
            // Each lost block is recorded once, so a repeat does not move the revisions.
            if (!Bound(tag.Run) || !Evidence || !_lost.Add((tag.Run.Run, block))) return;
            // A block already kept is voided here; one that arrives later is voided by AddBlock
            // from _lost.
            if (_blocks.TryGetValue((tag.Run.Run, block), out var existing) && !existing.Void)
                _blocks[(tag.Run.Run, block)] = existing with { Void = true, VoidReason = LostAtQueue };
            _revision++;
            _blocksRevision++;
        }
    }

    /// <summary>Counts a scored FCS/IQ sync timeout against the block and the lane's own condition.</summary>
    public bool Count(TrialTag tag, string sender, int? channel)
    {
        // Only scored tags with a block number count.
        if (tag is not { Score: true, Block: { } block }) return false;
        lock (_gate)
        {
            if (!Evidence || !Bound(tag.Run)) return false;
            var lanes = _bound[tag.Run.Run];
            // A timeout without a channel is pinned to the run only when the run bound exactly one
            // lane; with a channel, that lane must be among the bound ones.
            if (channel is not { } lane ? lanes.Count != 1 : !lanes.Contains(lane)) return false;
            // Creates the block's sender map on its first count, comparing sender names ordinally.
            if (!_counts.TryGetValue((tag.Run.Run, block), out var senders)) _counts[(tag.Run.Run, block)] = senders = new(StringComparer.Ordinal);
            senders[sender] = senders.GetValueOrDefault(sender) + 1;
            // Only _revision moves, since counts do not change which rounds are complete.
            _revision++;
            return true;
        }
    }

    /// <summary>Counts against the block a hold when held is true, else a history-path frame.</summary>
    public void Report(TrialTag tag, bool held)
    {
        // Tags without a block number are ignored.
        if (tag is not { Block: { } block }) return;
        lock (_gate)
        {
            if (!Evidence || !Bound(tag.Run)) return;
            // A block with no report yet starts at (0, 0); reports touch no revision.
            var (historySoFar, holdsSoFar) = _reported.GetValueOrDefault((tag.Run.Run, block));
            _reported[(tag.Run.Run, block)] = held ? (historySoFar, holdsSoFar + 1) : (historySoFar + 1, holdsSoFar);
        }
    }

    /// <summary>The reports per arm, in the trial's arm order, over the complete rounds.</summary>
    public IReadOnlyList<(int Gain, long History, long Holds)> ReportPerArm()
    {
        lock (_gate)
        {
            if (_trial is not { } trial) return [];
            // One total pair per arm index, filled from the complete rounds, which CompleteRounds
            // returns in arm order.
            var totals = new (long, long)[trial.ArmsTenthDb.Count];
            foreach (var blocks in CompleteRounds(trial.ArmsTenthDb))
                for (var i = 0; i < blocks.Count; i++)
                {
                    var (history, holds) = _reported.GetValueOrDefault((blocks[i].Run, blocks[i].Block));
                    totals[i] = (totals[i].Item1 + history, totals[i].Item2 + holds);
                }
            List<(int, long, long)> arms = [];
            // Arms with no complete round still appear, with zero totals.
            arms.AddRange(trial.ArmsTenthDb.Select((gain, i) => (gain, totals[i].Item1, totals[i].Item2)));
            return arms;
        }
    }

    /// <summary>What the journal holds right now: bound runs, kept blocks, void ones, counts.</summary>
    public (int Runs, int Blocks, int Void, long Failures) Summary()
    {
        // Counts bound runs rather than runs handed out, and sums every sender's timeouts across
        // all blocks.
        lock (_gate) return (_bound.Count, _blocks.Count, _blocks.Values.Count(b => b.Void), _counts.Values.Sum(s => s.Values.Sum()));
    }

    /// <summary>
    /// Caller holds the lock. Groups blocks by run and round; a round qualifies only with exactly
    /// one unvoided, scored block per arm, and comes back ordered by arm. With arms [300, 280,
    /// 320], a round holding 300, 300 and 320 has the right size but no 280, so it is dropped.
    /// </summary>
    private List<List<GainTrialBlock>> CompleteRounds(IReadOnlyList<int> arms) => [.. from block in _blocks.Values
        group block by (block.Run, block.Round) into round
        orderby round.Key
        where round.Count() == arms.Count && round.All(b => !b.Void && b.ScoredSeconds > 0)
        select arms.Select(arm => round.Where(b => b.GainTenthDb == arm).ToList()).ToList() into blocks
        where blocks.TrueForAll(b => b.Count == 1)
        select blocks.ConvertAll(b => b[0])];

    /// <summary>The multipliers the trial recorded for the receiver, a copy, or none yet.</summary>
    public IReadOnlyDictionary<string, double> Multipliers(string receiver)
    {
        // A receiver with no record yields an empty map; either way the caller gets a fresh copy.
        lock (_gate) return _multipliers.TryGetValue(receiver, out var chosen) ? new Dictionary<string, double>(chosen, StringComparer.Ordinal) : new(StringComparer.Ordinal);
    }

    /// <summary>Records the multipliers for one receiver's channels, each kept at one at least.</summary>
    public void SetMultipliers(string receiver, IReadOnlyDictionary<string, double> multipliers)
    {
        // Every value is checked before the lock is taken, so a bad map leaves the stored one
        // untouched; NaN, infinities, zero and negatives are refused.
        foreach (var value in multipliers.Values) if (!double.IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(nameof(multipliers), value, "A multiplier is a positive number.");
        // Values below one are raised to one, so 0.5 is stored as 1; the receiver's previous map
        // is replaced, not merged.
        lock (_gate) _multipliers[receiver] = multipliers.ToDictionary(m => m.Key, m => Math.Max(1, m.Value), StringComparer.Ordinal);
    }

    /// <summary>The data the analysis reads, or none while there is no trial.</summary>
    public GainTrialData? AnalysisInput(double exposureLimit)
    {
        // The trial and its multipliers are read under their own brief locks, and the rest works
        // from that trial object.
        if (Trial is not { } trial) return null;
        var multipliers = Multipliers(trial.Binding.Serial);
        lock (_gate)
        {
            var arms = trial.ArmsTenthDb;
            var rounds = ImmutableArray.CreateBuilder<ImmutableArray<GainTrialBlockCounts>>();
            var byArm = arms.Select(_ => new List<GainTrialBlock>()).ToArray();
            // Each complete round becomes one row of per-arm counts, and its blocks join each
            // arm's evidence list in the same arm order.
            foreach (var blocks in CompleteRounds(arms))
            {
                // checked makes a count beyond int range throw OverflowException rather than wrap.
                rounds.Add(blocks.Select(b => new GainTrialBlockCounts(b.ScoredSeconds,
                    _counts.TryGetValue((b.Run, b.Block), out var senders)
                        ? senders.ToDictionary(c => c.Key, c => checked((int)c.Value), StringComparer.Ordinal)
                        : new(StringComparer.Ordinal))).ToImmutableArray());
                for (var i = 0; i < arms.Count; i++) byArm[i].Add(blocks[i]);
            }
            var armOrder = arms.ToImmutableArray();
            var roundCounts = rounds.ToImmutable();
            var known = trial.KnownAtStart.ToHashSet(StringComparer.Ordinal);
            var evidence = byArm.Select(blocks => new GainTrialArmEvidence(
                GainTrialBlock.Sum(blocks.Select(b => b.FcsFailures)),
                blocks.Sum(b => b.LaneHours),
                blocks.Sum(b => b.ClippedScored),
                blocks.Sum(b => b.ScoredIq))).ToImmutableArray();
            // The seed comes from the first eight bytes of the trial id, so the same trial always
            // yields the same seed.
            var seed = BitConverter.ToInt64(trial.Id.ToByteArray());
            return new(armOrder, roundCounts, known, evidence, multipliers, seed, exposureLimit);
        }
    }

    /// <summary>What the client shows: the running trial while one runs, else the last finished one.</summary>
    public GainTrialView View()
    {
        lock (_gate)
        {
            // An applied trial counts as finished, so the view falls back to the last history
            // entry.
            var running = _trial is { Phase: not GainTrialPhase.Applied } current ? current : null;
            // Counting rounds walks every block, so the count is redone only when kept blocks
            // changed since the last view.
            if (running is not null && _roundsAt != _blocksRevision)
            {
                (_rounds, _roundsAt) = (CompleteRounds(running.ArmsTenthDb).Count, _blocksRevision);
            }
            // Rounds and runs read zero when nothing runs; the last history entry is included
            // either way.
            return new(running, running is null ? 0 : _rounds, running is null ? 0 : _runs, null, _history.LastOrDefault());
        }
    }

    /// <summary>
    /// The file's shape; Multipliers may be absent and is then treated as none when loaded.
    /// </summary>
    private sealed record Saved(
        int Version, GainTrialOpen? Open, List<GainTrialResult> History,
        Dictionary<string, Dictionary<string, double>>? Multipliers = null);

    /// <summary>The blocks a run never delivered, for the reason in its conditions.</summary>
    private const string LostAtQueue = "frames lost at the packet queue";

    /// <summary>
    /// From rejects any file whose version is not this one.
    /// </summary>
    private const int Version = 3;

    /// <summary>
    /// Snake-case names, with enums written as snake-case strings and integer enum values refused;
    /// named floating literals are parsed, so NaN or Infinity reaches the multiplier check in From
    /// and is refused there.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, false) },
    };

    /// <summary>Reads the journal a previous run left, without deciding what to do with it.</summary>
    public static GainTrialState? Peek(string path)
    {
        try
        {
            // Any failure to read or use the file, a missing one included, yields null; unlike
            // Read it gives no note.
            return From(JsonSerializer.Deserialize<Saved>(File.ReadAllText(path), Json)
                ?? throw new JsonException("it holds no state"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The journal as it stands, as the JSON file holds it.</summary>
    public byte[] Snapshot()
    {
        // Serialized under the lock, so the open record, history and multipliers form one
        // consistent picture.
        lock (_gate) return JsonSerializer.SerializeToUtf8Bytes(
            new Saved(Version, OpenNow(), _history, _multipliers), Json);
    }

    /// <summary>The trial as it stands, with its apply record while it is applying a winner.</summary>
    private GainTrialOpen? OpenNow()
    {
        // With no trial, or one already applied and in the history, the saved open trial is the
        // loaded one still awaiting settlement, if any.
        if (_trial is not { } trial || trial.Phase == GainTrialPhase.Applied) return _open;
        // Only an applying trial carries an apply record, holding its winner, the multipliers its
        // analysis computed and the decision; a choosing or decided trial is saved without one, so
        // after a reload CloseOpen, not FinalizeApplying, settles it.
        GainTrialApplying? applying = trial is { Phase: GainTrialPhase.Applying, Decision:
        {
            Analysis: { WinnerTenthDb: { } winner } analysis,
        } decision }
            ? new(winner, analysis.MultipliersAfter, decision)
            : null;
        return new(trial.Id, trial.Started, trial.Ends, trial.BaseTenthDb, trial.Binding, applying);
    }

    /// <summary>Writes the journal next to the client's files.</summary>
    public string Save(string path) => Write(path, Snapshot());

    /// <summary>
    /// Reads the journal a previous run left. A missing file yields an empty journal; an unreadable
    /// or unusable one yields none, with a note that says why.
    /// </summary>
    public static GainTrialState Load(string path, out string? note) => Read(path, out _, out note);

    /// <summary>What <see cref="Load"/> also says about the file itself, for taking over the sidecars.</summary>
    internal static GainTrialState? Read(string path, out bool there, out string? note)
    {
        // there stays true for any file that exists, even one that then fails to read or parse.
        there = true;
        note = null;
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or folder means an empty journal and no note; these two are caught
            // before the broader IOException they derive from.
            there = false;
            return new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Other read failures yield no journal, only a note.
            note = $"{FileName} could not be read ({e.Message}): no gain trial until it can be.";
            return null;
        }

        try
        {
            return From(JsonSerializer.Deserialize<Saved>(text, Json)
                ?? throw new JsonException("it holds no state"));
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException)
        {
            // Validation failures in From arrive here too, thrown as JsonException.
            note = $"{FileName} could not be used ({e.Message}): no gain trial until the CYDELIN session repairs or deletes it, with CYDELIN Feeder stopped.";
            return null;
        }
    }

    private static GainTrialState From(Saved saved)
    {
        // Checks run before any state is built, and each failure throws JsonException, which Read
        // and Peek turn into null.
        if (saved.Version != Version) throw new JsonException($"version {saved.Version}, not {Version}");
        if (saved.Open is { } open && OpenProblem(open) is { } problem) throw new JsonException(problem);
        if (saved.History.Exists(h => h is null)) throw new JsonException("a result that is null");
        // Only the open trial, history and multipliers come back; a loaded journal has no current
        // trial until Begin.
        var state = new GainTrialState { _open = saved.Open };
        foreach (var (receiver, multipliers) in saved.Multipliers ?? [])
        {
            // Only what the device can hold is evidence of what the gains ran at.
            if (multipliers is null || multipliers.Values.Any(m => !double.IsFinite(m) || m <= 0))
                throw new JsonException("a multiplier that is not a positive number");
            // Same check and floor of one as SetMultipliers, applied to what the file holds.
            state._multipliers[receiver] = multipliers.ToDictionary(m => m.Key, m => Math.Max(1, m.Value), StringComparer.Ordinal);
        }
        state._history.AddRange(saved.History);
        return state;
    }

    private static string? OpenProblem(GainTrialOpen open)
    {
        if (open.Id == Guid.Empty) return "an open trial without its id";
        // An apply record must carry an Applied decision whose winner matches its own, and
        // multipliers that pass the same check SetMultipliers makes, so FinalizeApplying can use
        // it as it stands.
        if (open.Applying is { } applying && !(applying.Decision is
            {
                Outcome: GainTrialOutcome.Applied,
                Analysis.WinnerTenthDb: { } winner,
            } && winner == applying.WinnerTenthDb && applying.MultipliersAfter.Values.All(m => double.IsFinite(m) && m > 0)))
            return "an apply record that does not hold together";
        return null;
    }

    /// <summary>
    /// Returns the first problem found, or null. Arms need at least two entries, the first equal to
    /// the base and none repeated: base 300 with [300, 280, 320] passes, while [280, 300] and [300]
    /// fail. Later phases must carry their decision, and Applying needs an Applied winner, matching
    /// what BeginApplying requires.
    /// </summary>
    private static string? Problem(GainTrial trial)
    {
        // A trial built in code can miss what the console writes, so it is checked before it is taken.
        return trial.Id == Guid.Empty ? "a trial without its id"
            : trial.ArmsTenthDb is not [var start, _, ..] || start != trial.BaseTenthDb
              || trial.ArmsTenthDb.Distinct().Count() != trial.ArmsTenthDb.Count
            ? "a trial's arms are its base, then each neighbour once"
            : trial.KnownAtStart.Any(s => s is null)
            ? "a trial with a null sender"
            : !Enum.IsDefined(trial.Phase)
            ? "a trial in an unknown phase"
            : trial is { Phase: GainTrialPhase.Applying or GainTrialPhase.Applied or GainTrialPhase.Decided, Decision: null }
            ? "a decided trial without its decision"
            : trial is { Phase: GainTrialPhase.Applying } && trial.Decision is not { Outcome: GainTrialOutcome.Applied, Analysis.WinnerTenthDb: not null }
            ? "an applying trial without a winner"
            : trial.CaptureFailures < 0 || trial.StartExits < 0
            ? "a trial with negative capture failures or start exits"
            : null;
    }
}
