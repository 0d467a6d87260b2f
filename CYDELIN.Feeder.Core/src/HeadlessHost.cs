/*
 * Runs the forwarding service headless. RunAsync opens the daily log behind one queued line writer
 * and hands it to RunLoggedAsync. RunLoggedAsync loads and migrates the settings, starts
 * FeederService, and starts the optional update checker. It then rewrites status.json on every
 * StatusInterval tick until the token fires. Shutdown runs in a fixed order: stop the update
 * check, stop the service, flush the log, write a final not-running status, then dispose. The
 * result is an exit code: 0 for a stop, ConfigurationError when the service cannot start, and
 * Failed for anything thrown.
 */
using System.Reflection;
using CYDELIN.Feeder.Core.Update;

namespace CYDELIN.Feeder.Core;

/// <summary>Tray-free host: configure, forward, and report status until stopped.</summary>
/// <remarks>
/// <para>Everything the tray draws is here too: the service, the daily log, the status file. A stop exits 0
/// and lets the forward in flight finish first.</para>
/// </remarks>
public static class HeadlessHost
{
    /// <summary>The service could not start with these settings; the log has the reason.</summary>
    public const int ConfigurationError = 2;

    /// <summary>The host failed; the log has the reason.</summary>
    public const int Failed = 3;

    /// <summary>
    /// The period between status.json rewrites while running; the first write happens at once, not
    /// after one interval.
    /// </summary>
    public static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(10);

    /// <summary>Flushing the log after the service has stopped: fast, but a forward must trace.</summary>
    private static readonly TimeSpan LogStopWait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The bound on waiting for the final not-running status write to reach the disk.
    /// </summary>
    private static readonly TimeSpan StatusStopWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Without options, only the folder is set, so every other setting keeps the default of
    /// FeederServiceOptions.
    /// </summary>
    public static async Task<int> RunAsync(string folder, CancellationToken stop, FeederServiceOptions? options = null)
    {
        // The default is a copy with this folder, so the logs are in one place with the service's config.
        options ??= new FeederServiceOptions { Folder = folder };
        var logFolder = Path.Combine(folder, "logs");
        // options.OpenLog redirects where the log lines are written.
        DailyLog log = options.OpenLog is null ? new(logFolder, options.Time) : new(logFolder, options.Time, options.OpenLog);
        // One in-memory queue for the whole run; closed in this finally, whether the run ended or failed.
        var writer = new AsyncLineWriter(log, options.Time);
        // The finally stops the writer on every path, so the failure line written in the catch
        // also reaches the disk.
        try
        {
            return await RunLoggedAsync(folder, stop, options, writer).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Never let the host disappear without a trace.
            writer.Write($"CYDELIN Feeder failed: {error}");
            return Failed;
        }
        finally
        {
            await writer.StopAsync(LogStopWait).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The writer is stopped twice: inside FinishAsync, and again by RunAsync's finally.
    /// </summary>
    private static async Task<int> RunLoggedAsync(string folder, CancellationToken stop, FeederServiceOptions options, AsyncLineWriter log)
    {
        var time = options.Time;
        var configPath = Path.Combine(folder, "atcsfeeder.json");
        // Loads atcsfeeder.json and passes forwarder.json alongside it; a folded-in forwarder.json
        // sets cfg.Migrated.
        var cfg = CydelinFeederConfig.Load(configPath, Path.Combine(folder, "forwarder.json"), true);
        // Falls back to this assembly when there is no entry assembly; a missing attribute leaves
        // the version null, which prints as nothing.
        var version = (Assembly.GetEntryAssembly() ?? typeof(HeadlessHost).Assembly)
                      .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                      ?.InformationalVersion;
        log.Write($"CYDELIN Feeder {version} starting without a window in {Path.TrimEndingDirectorySeparator(folder)}.");

        if (options.StartNote is { } note)
        {
            log.Write(note);
        }

        // Runs after the start lines are logged and before any settings are saved or the service
        // starts.
        UpdateInstaller.Commit(folder);

        if (cfg.LoadNote is { } configNote)
        {
            log.Write(configNote);
        }

        // Only when a forwarder.json was folded in: the next run reads the new file.
        if (cfg.Migrated)
        {
            try
            {
                cfg.Save(configPath);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A failed save is only logged: this run still uses the migrated settings in
                // memory.
                log.Write($"Could not save the migrated settings: {error.Message}");
            }
        }

        var statusPath = Path.Combine(folder, "status.json");
        var service = new FeederService(cfg, options);
        try
        {
            // Service lines go into the same queue as the host's own lines, so both keep one order
            // in the daily log.
            service.Log += log.Write;
            // Off the service's worker: a slow disk must not hold the relay.
            string? statusError = null;
            // statusError is captured by the callback and only read and written there, so it
            // tracks the last write's outcome.
            var status = new LatestWriter<(FeederStatus Status, bool Running, DateTimeOffset Written, string Log)>(s =>
            {
                try
                {
                    StatusFile.Write(statusPath, s.Status, s.Running, s.Written, s.Log, options.OpenStatus);
                    if (statusError is not null)
                    {
                        statusError = null;
                        log.Write("status.json is written again.");
                    }
                }
                catch (Exception error)
                {
                    // Once per failure, not once per write.
                    if (error.Message != statusError)
                    {
                        statusError = error.Message;
                        log.Write($"Could not write status.json: {error.Message}");
                    }
                }
            });

            // Each report pairs a fresh service snapshot with the time and the log writer's error.
            void Report(bool running) => status.Write((service.Snapshot(), running, time.GetUtcNow(), log.Error));

            // The log is flushed first, so the final status carries the log writer's state after
            // its last line.
            async Task FinishAsync()
            {
                // Every line in the queue is on disk when the task returns, and the bound guarantees it returns.
                await log.StopAsync(LogStopWait).ConfigureAwait(false);
                Report(false);
                await status.StopAsync(StatusStopWait, time).ConfigureAwait(false);
            }

            try
            {
                await service.StartAsync(stop).ConfigureAwait(false);
            }
            catch (InvalidOperationException error)
            {
                // Listeners cannot bind; the users get a readable reason in the log.
                log.Write($"Cannot start: {error.Message}");
                await FinishAsync().ConfigureAwait(false);
                return ConfigurationError;
            }
            catch (OperationCanceledException)
            {
                // Stopped before the service was up: the outcome is decided, do not leave it running.
                log.Write("Stopped before it had started.");
                await FinishAsync().ConfigureAwait(false);
                return 0;
            }

            // The same updater as the tray.
            HttpClient? checkHttp = options.Updates is null && UpdateChecker.CanAutoUpdate(UpdateSource.CurrentVersion)
                ? UpdateSource.NewHttpClient()
                : null;
            try
            {
                UpdateChecker? updates = options.Updates
                    ?? (checkHttp is null ? null : new UpdateChecker(checkHttp, UpdateSource.CurrentVersion, time, log.Write, null, null));
                // The setting is passed as a delegate, so the checker reads cfg.CheckForUpdates
                // itself. Without a checker, a completed task makes the later await a no-op.
                Task updateTask = updates?.RunAsync(
                    () => cfg.CheckForUpdates,
                    found => log.Write($"CYDELIN Feeder {found.Version} is available (this is {updates!.Current}): https://downloads.example"),
                    stop) ?? Task.CompletedTask;

                Report(running: true);
                using (var ticker = new PeriodicTimer(StatusInterval, time))
                {
                    try
                    {
                        // Cancelling the stop token ends the wait with OperationCanceledException,
                        // which is the normal way out of this loop.
                        while (await ticker.WaitForNextTickAsync(stop).ConfigureAwait(false))
                        {
                            Report(running: true);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // The stop was requested.
                    }
                }

                log.Write("Stopping.");

                try
                {
                    // The update task shares the stop token, so its cancellation or failure
                    // surfaces here and is logged, not thrown.
                    await updateTask.ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    log.Write($"Update check: ended ({error.Message})");
                }

                // Graceful: the message in flight is forwarded before the host exits.
                await service.StopAsync().ConfigureAwait(false);
                await FinishAsync().ConfigureAwait(false);
                return 0;
            }
            finally
            {
                checkHttp?.Dispose();
            }
        }
        finally
        {
            if (service is not null)
            {
                await service.DisposeAsync();
            }
        }
    }
}
