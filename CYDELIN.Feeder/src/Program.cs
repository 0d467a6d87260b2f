/*
 * Dispatches the command line into one of several start modes: standalone field-test and audio
 * helper runs that bypass locking, a stop request, a site memory merge, a headless service run, or
 * the Avalonia desktop app. For normal starts it reads the update markers, takes the instance lock
 * and runs the start-time update step, which may instead relaunch the previous executable. The
 * properties set here carry that start state to later code. Exit codes follow one scheme: 0
 * success, 1 no lock or no signal delivered, 2 bad usage or result, 3 failure.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Win32;
using CYDELIN.Feeder.Core;
using CYDELIN.Feeder.Core.Tuning;
using CYDELIN.Feeder.Core.Update;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CYDELIN.Feeder;

internal static class Program
{
    public static string Folder => AppContext.BaseDirectory;
    public static string SettingsPath => Path.Combine(Folder, CydelinFeederConfig.FileName);
    public static bool SdrFieldTest { get; private set; }
    public static InstanceLock? Instance { get; private set; }
    internal static string? AfterUpdate { get; private set; }
    internal static bool Resume { get; private set; }
    internal static string? UpdateFailed { get; private set; }
    internal static string? UpdateNote { get; private set; }
    internal static bool UpdateOwed { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // This mode is checked before anything else, so it takes no instance lock and skips all
        // update handling. It also needs exactly one argument and Windows.
        if (args.FirstOrDefault() == "--sd9-field-test")
        {
            if (args.Length != 2 || !OperatingSystem.IsWindows()) return 2;
            using var stop = new CancellationTokenSource();
            // Setting e.Cancel keeps Ctrl+C from killing the process, so the host sees a cancelled
            // token and can finish its own shutdown.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            // Task.Run moves the async host off the STA main thread. GetResult rethrows the host's
            // own exception, which is printed in full with exit code 3.
            try { return Task.Run(() => Sd9FieldHost.RunAsync(args[1], stop.Token)).GetAwaiter().GetResult(); }
            catch (Exception error) { Console.Error.WriteLine(error); return 3; }
        }
        // The flag can sit anywhere in the arguments. It only has an effect here when the headless
        // host is given its runtime folder.
        SdrFieldTest = args.Contains("--sdr-field-test");
        // Audio helpers, like the field test, run without the instance lock or update step. Any of
        // them returns 2 off Windows.
        if (args.FirstOrDefault()?.StartsWith("--audio-", StringComparison.Ordinal) == true)
        {
            if (!OperatingSystem.IsWindows()) return 2;
            try
            {
                switch (args[0])
                {
                    case "--audio-tune-worker" when args.Length == 2:
                        return Task.Run(() => OperatingSystem.IsWindows() ? AudioTuneHost.Worker(args[1]) : 2).GetAwaiter().GetResult();
                    case "--audio-tune-guard" when args.Length == 2:
                        return AudioTuneHost.Guard(args[1]);
                    case "--audio-tune-inputs" when args.Length == 2:
                        AudioTrialFiles.Save(args[1], WindowsAudioEndpoint.Inputs());
                        return 0;
                    // The endpoint is resolved from the user's argument, then opened by its id and
                    // name. One read is saved to the second path, and the using block closes the
                    // endpoint before returning.
                    case "--audio-tune-probe" when args.Length == 3:
                        var endpoint = WindowsAudioEndpoint.Resolve(args[1]);
                        using (var input = new WindowsAudioEndpoint(endpoint.EndpointId, endpoint.Name))
                            AudioTrialFiles.Save(args[2], input.Read());
                        return 0;
                    case "--audio-analyze" when args.Length is 3 or 4:
                        AudioTuneHost.AnalyzeFile(args[1], args[2], args.Length == 4 ? args[3] : null).GetAwaiter().GetResult();
                        return 0;
                }
                // An unknown audio switch, or a known one with the wrong argument count, ends here
                // with 2.
                return 2;
            }
            catch (Exception error)
            {
                // Only the message is printed here, unlike the field test, which prints the whole
                // exception.
                Console.Error.WriteLine(error.Message);
                return 3;
            }
        }
        // The stop request only signals a running instance through the shared folder. It returns 0
        // if the signal was sent and 1 if not.
        if (args.Contains("--stop")) return StopSignal.Send(Folder) ? 0 : 1;
        int after = Array.IndexOf(args, "--after-update");
        if (after >= 0 && after + 1 < args.Length)
            AfterUpdate = Version.TryParse(args[after + 1], out var behind) ? behind.ToString() : "an earlier version";
        int failed = Array.IndexOf(args, "--update-failed");
        // A failure marker without a parsable version is ignored entirely.
        if (failed >= 0 && failed + 1 < args.Length && Version.TryParse(args[failed + 1], out var failedVersion))
            UpdateFailed = failedVersion.ToString();
        // "--resume" counts only alongside one of the two update markers. A plain "--resume"
        // leaves Resume false.
        Resume = (AfterUpdate ?? UpdateFailed) != null && args.Contains("--resume");

        // An update-driven start holds its turn a little longer, while the process
        // that asked for the update is still on its way out.
        Instance = AfterUpdate != null
            ? InstanceLock.TryAcquire(Folder, UpdateInstaller.AfterUpdateWait)
            : InstanceLock.TryAcquire(Folder);
        try
        {
            // Merging is checked after the lock attempt, so MergeMemory can refuse to run without
            // the lock, and the finally block still releases it.
            if (args.FirstOrDefault() == "--merge-memory") return MergeMemory(args);
            if (Instance != null)
            {
                // Starting from default means a throwing BeforeStart leaves Relaunch, Resume and
                // Owed false, so start-up carries on with only the failure note.
                UpdateStart redone = default;
                try { redone = UpdateInstaller.BeforeStart(Folder, AfterUpdate != null, Resume, UpdateSource.CurrentVersion); UpdateNote = redone.Line; UpdateOwed = redone.Owed; }
                catch (Exception failure) { UpdateNote = "The start's update check failed (" + failure.Message + ")."; }
                // OR keeps a resume already requested on the command line from being cleared by
                // the update step.
                Resume |= redone.Resume;
                if (redone.Relaunch) return StartPreviousVersion(args, Resume);
            }
            if (args.Contains("--headless")) return RunHeadless();
            // The desktop path starts even when the lock was not taken, with Instance left null.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally { Instance?.Dispose(); }
    }

    private static int StartPreviousVersion(string[] args, bool resume)
    {
        try
        {
            // The log is written while this process still holds the lock.
            using (var start = new DailyLog(Path.Combine(Folder, "logs")))
                start.Write($"{UpdateNote} (This was {UpdateSource.CurrentVersion}.)");
            // The lock is released before the new process starts so that process can take it.
            // Nulling Instance stops the finally in Main from disposing it again.
            Instance?.Dispose();
            Instance = null;
            var process = new ProcessStartInfo(Path.Combine(Folder, "CYDELIN.Feeder.exe")) { UseShellExecute = false, WorkingDirectory = Folder };
            foreach (var argument in UpdateInstaller.RelaunchArguments(args, UpdateSource.CurrentVersion, resume)) process.ArgumentList.Add(argument);
            // Only the process handle is disposed. This process does not wait for the new one and
            // exits with 0 at once.
            Process.Start(process)?.Dispose();
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            Console.Error.WriteLine(error.Message);
            return 3;
        }
    }

    private static int RunHeadless()
    {
        if (Instance == null) return 1;
        // When an update is still owed, the headless host never starts. The note is logged and the
        // exit code is 3.
        if (UpdateOwed)
        {
            using var log = new DailyLog(Path.Combine(Folder, "logs"));
            log.Write(UpdateNote ?? "An update that did not start could not be undone.");
            return 3;
        }
        try
        {
            using var stopSignal = StopSignal.Create(Folder);
            using var interrupted = new CancellationTokenSource();
            // On Windows these registrations are null, and a using on null does nothing.
            using var unixTerminate = RegisterUnixStopSignal(PosixSignal.SIGTERM, interrupted);
            using var unixInterrupt = RegisterUnixStopSignal(PosixSignal.SIGINT, interrupted);
            // When the stop file signal fires, the same token the Unix signals use is cancelled,
            // so every stop route reaches the host the same way.
            _ = stopSignal.WaitAsync().ContinueWith(_ => interrupted.Cancel(), TaskScheduler.Default);
            return HeadlessHost.RunAsync(Folder, interrupted.Token, new FeederServiceOptions
            {
                Folder = Folder,
                StartNote = UpdateNote,
                SdrFieldRuntimeFolder = SdrFieldTest ? Path.Combine(Folder, "sdr-field-runtime") : null
            }).GetAwaiter().GetResult();
        }
        catch (Exception error)
        {
            using var log = new DailyLog(Path.Combine(Folder, "logs"));
            log.Write($"CYDELIN Feeder failed: {error}");
            return 3;
        }
    }

    private static int MergeMemory(string[] args)
    {
        if (Instance == null) return 1;
        bool merged;
        string note;
        // Exactly one folder argument is required, made absolute before merging into
        // site-memory.json beside the executable.
        try { (merged, note) = args.Length == 2 ? SiteMemory.MergeLogs(Path.Combine(Folder, "site-memory.json"), Path.GetFullPath(args[1]), DateTimeOffset.UtcNow) : (false, "Site memory not merged: --merge-memory takes one folder."); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or IOException) { note = "Site memory not merged: " + error.Message; merged = false; }
        using var log = new DailyLog(Path.Combine(Folder, "logs"));
        log.Write(note);
        // If writing the log failed, the exit code is 3 whatever happened. Otherwise it is 0 when
        // merged and 2 when not.
        return log.Error == null ? merged ? 0 : 2 : 3;
    }

    private static IDisposable? RegisterUnixStopSignal(PosixSignal signal, CancellationTokenSource stop)
        => OperatingSystem.IsWindows() ? null : PosixSignalRegistration.Create(signal, context =>
        {
            // Cancelling the default handling stops the runtime from terminating at once, leaving
            // shutdown to the cancelled token.
            context.Cancel = true;
            stop.Cancel();
        });

    /// <summary>Software rendering on a redirection surface for Windows
    /// before 10 and for the legacy package; null keeps the framework's
    /// normal Win32 policy.</summary>
    internal static Win32PlatformOptions? LegacyWin32Options(bool windows10OrNewer, bool legacyPackage = false)
        => windows10OrNewer && !legacyPackage ? null : new Win32PlatformOptions
        {
            RenderingMode = [Win32RenderingMode.Software],
            CompositionMode = [Win32CompositionMode.RedirectionSurface]
        };

    public static AppBuilder BuildAvaloniaApp()
    {
        var app = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
        // On Windows 8 this yields software rendering. On Windows 11 outside the legacy package it
        // yields null and the builder is unchanged. Off Windows the version check is false, so
        // options are always built there.
        var options = LegacyWin32Options(OperatingSystem.IsWindowsVersionAtLeast(10), UpdateSource.IsLegacyPackage);
        return options == null ? app : app.With(options);
    }
}
