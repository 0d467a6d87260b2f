/*
 * Connects a receiver decoder's output lines and user clicks to one comparison engine through a
 * single background worker. Offer, Start and Cancel post timestamped items into a bounded queue.
 * The worker drains that queue in order, along with its own periodic ticks. It feeds each item to
 * the engine, forwards the commands the engine emits to the command writer, and records each step
 * in a JSON-lines log that is opened only when a trial starts. After each pass it publishes the
 * engine's snapshot, and it stops on completion, failure, abandonment or disposal.
 */
using System.Text.Json;
using System.Threading.Channels;

namespace CYDELIN.Feeder.Core.Tuning;

/// <summary>Asynchronous native-facing adapter around one nondestructive comparison.</summary>
public sealed class LiveSdrSession : IAsyncDisposable
{
    /// <summary>
    /// Kind is native, start, cancel or tick. At is the elapsed time at posting; it serves as the
    /// engine's event time and is also used to detect a reader that has fallen behind.
    /// </summary>
    private record Item(string Kind, string? Line, TimeSpan At);

    /// <summary>
    /// In Wait mode, TryWrite returns false when all 512 slots are taken. Post turns that into a
    /// recorded failure instead of blocking the caller.
    /// </summary>
    private readonly Channel<Item> inbox = Channel.CreateBounded<Item>(new BoundedChannelOptions(512)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait,
    });
    private readonly DecoderCommandWriter writer;
    private readonly LiveSdrComparison engine;
    private readonly TimeProvider clock;
    private readonly long origin;
    private readonly Task worker;
    private readonly object postGate = new();
    private readonly LiveSdrOptions options;
    private readonly string lease;
    /// <summary>
    /// The first reason wins, and the worker re-applies it to the engine on every pass.
    /// </summary>
    private string? failure;
    /// <summary>
    /// DisposeAsync sets this. Once it is set, Post drops items and the worker only drains what is
    /// already queued.
    /// </summary>
    private int ended;
    /// <summary>
    /// The worker sets this on exit so that later posts are dropped.
    /// </summary>
    private int finished;
    /// <summary>
    /// Holds 1 from an accepted Start until the worker has published the snapshot that follows
    /// handling it.
    /// </summary>
    private int pendingStart;
    private volatile LiveSdrSnapshot snapshot = new("Waiting", "Waiting for receiver.", false, []);
    /// <summary>
    /// Once set, it overrides the published snapshot and stops posting, queue reading and command
    /// sending.
    /// </summary>
    private volatile LiveSdrSnapshot? abandoned;

    public string LogPath { get; }
    public LiveSdrSnapshot Snapshot
    {
        get
        {
            var fault = abandoned;
            if (fault is not null) return fault;
            // A click is staged before the worker observes native events; show that
            // handoff at once without implying a decoder or log already exists.
            return Volatile.Read(ref pendingStart) != 0 && snapshot.State == "Ready"
                ? snapshot with
                {
                    State = "Opening",
                    Detail = "Starting comparison…",
                }
                : snapshot;
        }
    }

    public LiveSdrSession(LiveSdrOptions options, Stream commandInput, TimeProvider? time = null)
    {
        this.options = options;
        clock = time ?? TimeProvider.System;
        origin = clock.GetTimestamp();
        // The same id names the log file, identifies the engine run and serves as the lease in the
        // close command.
        var id = Guid.NewGuid().ToString("N"); lease = id;
        LogPath = Path.Combine(options.LogFolder, $"sdr-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{id}.ndjson");
        engine = new(options.Serial, options.DecoderSha256, id);
        writer = new(commandInput);
        // The worker starts at once, so every field it reads must already be assigned above.
        worker = Task.Run(Run);
    }

    private TimeSpan Now => clock.GetElapsedTime(origin);

    private void Post(string kind, string? line = null)
    {
        lock (postGate)
        {
            if (Volatile.Read(ref ended) != 0 || Volatile.Read(ref finished) != 0
                || abandoned is not null) return;
            // A line longer than 65,536 characters, or a full queue, is not queued; it records a
            // failure that the worker applies on its next pass.
            if (line?.Length > 65_536) Fail("Comparison output line too large.");
            else if (!inbox.Writer.TryWrite(new(kind, line, Now))) Fail("Comparison output queue overflow.");
        }
    }

    public void Offer(string line) => Post("native", line);
    public void Start()
    {
        // The exchange rejects any second click until the worker clears the flag, so only one
        // start is ever pending.
        if (snapshot.State != "Ready" || Interlocked.Exchange(ref pendingStart, 1) != 0) return;
        Post("start");
    }
    public void Cancel() => Post("cancel");
    public void Fail(string reason) => Interlocked.CompareExchange(ref failure, reason, null);
    public async Task CancelAndWaitAsync()
    {
        Cancel();
        // The deadline follows the injected clock, while each poll waits 100 ms of real time.
        var deadline = Task.Delay(TimeSpan.FromSeconds(10), clock);
        while (Snapshot.Active && !deadline.IsCompleted)
            _ = await Task.WhenAny(Task.Delay(100), deadline).ConfigureAwait(false);
        // If the comparison is still active after the deadline, this publishes a failure that
        // Snapshot returns from then on, and asks the native side to recover the lease directly.
        if (Snapshot.Active)
        {
            abandoned = new("Failed", "Comparison cancellation timed out. Restoration unconfirmed; native lease recovery requested.", false, snapshot.Periods);
            writer.TrySend(JsonSerializer.Serialize(new { kind = "close", lease }));
        }
    }

    private async Task Run()
    {
        StreamWriter? log = null; long bytes = 0;
        // Counts serialized characters, not encoded bytes; past 32 MiB it throws, and the catch
        // turns that into a failed comparison. While no trial log is open, records are discarded.
        static void Log(object value, ref StreamWriter? log, ref long bytes)
        {
            if (log is null) return;
            var text = JsonSerializer.Serialize(value); bytes += text.Length;
            if (bytes > 32L * 1024 * 1024) throw new IOException("Comparison log limit exceeded.");
            log.WriteLine(text); log.Flush();
        }
        string? hello = null, native = null, status = null;
        try
        {
            while (abandoned is null && (Volatile.Read(ref ended) == 0 || inbox.Reader.TryPeek(out _)))
            {
                // Ticks travel through the queue so that time advances in order with received
                // lines.
                Post("tick");
                var due = Now;
                if (failure is not null) engine.Fail(failure, due);
                if (writer.Error is { } transport) engine.Fail(transport, due);
                bool start = false;
                // At most 128 items are served per pass, so commands and the snapshot are
                // refreshed between batches.
                for (var served = 0; served < 128 && abandoned is null && inbox.Reader.TryRead(out var item); served++)
                {
                    due = Now;
                    // For example, an item posted at 5.0 s and read at 6.2 s fails the comparison.
                    if (due - item.At > TimeSpan.FromSeconds(1)) engine.Fail("Comparison reader fell behind reception.", due);
                    if (item.Kind == "tick") { engine.Advance(item.At); continue; }
                    if (item.Kind == "start")
                    {
                        // The log opens once, only when the engine is Ready. Its header carries
                        // the last hello, control-hello and status lines seen before the click.
                        // CreateNew throws into the catch if the file already exists.
                        if (engine.Snapshot.State == "Ready" && log is null)
                        {
                            Directory.CreateDirectory(options.LogFolder);
                            log = new StreamWriter(options.OpenLog?.Invoke(LogPath) ?? new FileStream(LogPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
                            Log(new
                            {
                                type = "trial",
                                format = "sdr-live-field/1",
                                serial = options.Serial,
                                decoder_sha256 = options.DecoderSha256,
                                timing = "guarded_host_arrival",
                                physical_boundary_qualified = false,
                                guard_seconds = 2,
                                observation_seconds = 30,
                                startup = hello,
                                control_startup = native,
                                startup_health = status,
                                elapsed_ms = item.At.TotalMilliseconds,
                            }, ref log, ref bytes);
                        }
                        // If no log could be opened the engine stays idle, but the pending flag is
                        // still cleared below.
                        if (log is not null) engine.Start(item.At);
                        start = true;
                        continue;
                    }
                    if (item.Kind == "cancel") { engine.Cancel(item.At); continue; }
                    // A line that is not JSON, or lacks type (or event.kind for rtl_control),
                    // throws and fails the whole comparison.
                    using var document = JsonDocument.Parse(item.Line!);
                    var root = document.RootElement;
                    if (root.GetProperty("type").GetString() == "hello") hello = item.Line;
                    if (root.GetProperty("type").GetString() == "status") status = item.Line;
                    if (root.GetProperty("type").GetString() == "rtl_control" &&
                        root.GetProperty("event").GetProperty("kind").GetString() == "hello") native = item.Line;
                    Log(new { type = "native", elapsed_ms = item.At.TotalMilliseconds, line = item.Line }, ref log, ref bytes);
                    engine.Accept(item.Line!, item.At);
                }

                foreach (var command in engine.DrainCommands())
                {
                    Log(new { type = "command", elapsed_ms = Now.TotalMilliseconds, line = command }, ref log, ref bytes);
                    // A refused send fails the engine before the snapshot below is read, so the
                    // failure shows up in this same pass.
                    if (abandoned is null && !writer.TrySend(command)) engine.Fail(writer.Error ?? "Command refused.", Now);
                }
                snapshot = engine.Snapshot;
                // The flag is cleared only after publishing, so Snapshot never drops from Opening
                // back to Ready in between.
                if (start) Interlocked.Exchange(ref pendingStart, 0);
                if (!snapshot.Active && snapshot.State is "Completed" or "Failed")
                {
                    Log(new { type = "result", elapsed_ms = Now.TotalMilliseconds, result = snapshot }, ref log, ref bytes);
                    log?.Dispose(); log = null;
                    break;
                }
                await Task.Delay(100).ConfigureAwait(false);
            }
            // On disposal, the engine is ended and its final result is logged if a log is open.
            if (Volatile.Read(ref ended) != 0)
            {
                engine.End(Now); snapshot = engine.Snapshot;
                Log(new { type = "result", result = snapshot }, ref log, ref bytes);
            }
        }
        catch (Exception ex)
        {
            engine.Fail("Comparison worker failed: " + ex.Message, Now);
            // Commands emitted by the failure are still sent unless the session was abandoned.
            foreach (var command in engine.DrainCommands()) if (abandoned is null) writer.TrySend(command);
            snapshot = new("Failed", "Comparison failed: " + ex.Message + " Restoration unconfirmed; native lease recovery requested.", false, engine.Snapshot.Periods);
        }
        finally
        {
            Interlocked.Exchange(ref finished, 1);
            try { log?.Dispose(); } catch { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Blocks new posts, then gives the worker two seconds to drain. A timeout only records a
        // failure, and the writer is disposed either way.
        Interlocked.Exchange(ref ended, 1);
        inbox.Writer.TryComplete();
        try { await worker.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
        catch (TimeoutException) { Fail("Comparison worker did not finish."); }
        await writer.DisposeAsync().ConfigureAwait(false);
    }
}
