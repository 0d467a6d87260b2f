using System.Collections.Concurrent;
using System.Threading.Channels;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>
/// Serializes every read and write of the durable trial file. All reads and writes
/// of a path go through the one journal for it.
/// </summary>
internal sealed class GainTrialJournal
{
    public sealed record Attached(long Epoch, bool There, GainTrialState? State, string Note);

    private abstract record Request;

    private sealed record Attach(long Epoch, bool Look, TaskCompletionSource<Attached> Reply)
        : Request;

    private sealed record Save(long Epoch, byte[] Snapshot, TaskCompletionSource<string> Reply)
        : Request
    {
        public byte[] Snapshot { get; set; } = Snapshot;
    }

    /// <summary>
    /// Shared by every journal, so an epoch names one Attach across all of them.
    /// </summary>
    private static long _epochs;

    private readonly object _moving = new();

    private static readonly ConcurrentDictionary<string, GainTrialJournal> Writers =
        new(StringComparer.OrdinalIgnoreCase);

    public static GainTrialJournal For(string path) =>
        Writers.GetOrAdd(Path.GetFullPath(path), p => new GainTrialJournal(p));

    internal static object LockOf(string path) => For(path)._moving;

    private readonly string _path;
    private readonly Channel<Request> _requests = Channel.CreateUnbounded<Request>(
        new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// The writer runs asynchronously, so a save submitted after another is not
    /// proof that the earlier one has already been written.
    /// This names at most one save that no Attach or later save has displaced yet;
    /// writer and submitter read and write it under the same lock, so a newer save
    /// always finds the current one rather than a value it beat in transit.
    /// </summary>
    private long _epoch;
    private Save? _waiting;
    private int _queued;
    private readonly object _gate = new();

    private GainTrialJournal(string path)
    {
        _path = path;
        _ = Task.Run(RunAsync);
    }

    internal int Waiting => Volatile.Read(in _queued);

    /// <summary>
    /// Starts a new epoch and reports what the trial file holds. Without
    /// <paramref name="look"/> a file that is not there yields no state.
    /// </summary>
    public Task<Attached> AttachAsync(bool look)
    {
        var reply = new TaskCompletionSource<Attached>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            _waiting = null;
            if (!_requests.Writer.TryWrite(
                    new Attach(Interlocked.Increment(ref _epochs), look, reply)))
                reply.TrySetException(new InvalidOperationException(
                    "the journal's writer has stopped"));
        }
        return reply.Task;
    }

    /// <summary>
    /// Completes with what the write reported, or with the operator-facing reason
    /// it was not made. A save of the same epoch still waiting takes the newer
    /// snapshot instead of queueing another.
    /// </summary>
    public Task<string> WriteAsync(long epoch, byte[] snapshot)
    {
        lock (_gate)
        {
            if (_waiting is { } waiting && waiting.Epoch == epoch)
            {
                waiting.Snapshot = snapshot;
                return waiting.Reply.Task;
            }

            var save = new Save(epoch, snapshot,
                new TaskCompletionSource<string>(
                    TaskCreationOptions.RunContinuationsAsynchronously));
            if (!_requests.Writer.TryWrite(save))
                save.Reply.TrySetResult("sdr-tune.json: its writer has stopped");
            else
            {
                _waiting = save;
                Interlocked.Increment(ref _queued);
            }

            return save.Reply.Task;
        }
    }

    private async Task RunAsync()
    {
        await foreach (var request in _requests.Reader.ReadAllAsync().ConfigureAwait(false))
            if (request is Attach(var stamp, var look, var reply))
            {
                _epoch = stamp;
                try
                {
                    var state = GainTrialState.Read(_path, out var there, out var note);
                    reply.TrySetResult(
                        new Attached(stamp, there, there || look ? state : null, note));
                }
                catch (Exception ex)
                {
                    reply.TrySetException(ex);
                }
            }
            else if (request is Save save)
            {
                bool inTime;
                byte[] snapshot;
                lock (_gate)
                {
                    if (ReferenceEquals(_waiting, save))
                        _waiting = null;
                    snapshot = save.Snapshot;
                    inTime = save.Epoch == _epoch;
                    Interlocked.Decrement(ref _queued);
                }
                save.Reply.TrySetResult(
                    !inTime
                        ? "sdr-tune.json: not saved: a newer start holds it"
                        : GainTrialState.Write(_path, snapshot, _moving));
            }
    }
}
