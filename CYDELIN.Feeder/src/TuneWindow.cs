/*
 * Runs a recording-level comparison for one Windows sound-card input by driving a separate helper
 * process through files in a per-run folder. On open, PrepareAsync reads the input's current level
 * and looks for an unfinished earlier run on the same input, which it offers to resume. StartAsync
 * either reattaches to that run or writes a request and launches a worker, polls journal.json for
 * progress, and reads the final journal and summary.json when the process exits. Stop only asks
 * the helper to stop by writing a "stop" file. While a run is active, closing is deferred until
 * StartAsync's finally block finishes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CYDELIN.Feeder.Core;
using CYDELIN.Feeder.Core.Tuning;

namespace CYDELIN.Feeder;

public sealed class TuneWindow : Window
{
    private readonly string _deviceName;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _report = new() { TextWrapping = TextWrapping.Wrap, FontSize=12 };
    private readonly Button _start = new() { Content = "Compare recording levels" };
    private readonly Button _stop = new() { Content = "Stop and restore", IsEnabled=false };
    private readonly Button _close = new() { Content="Close" };
    /// <summary>
    /// Stays null until PrepareAsync reads the input, and StartAsync does nothing while it is null.
    /// </summary>
    private AudioEndpointSetting _endpoint;
    /// <summary>
    /// The run folder shared with the helper; it is set when a resumable run is found or a new one
    /// is created, and Stop needs it.
    /// </summary>
    private string _folder;
    /// <summary>
    /// _finished is replaced on every run, and its continuations run asynchronously so that
    /// awaiters do not resume inline inside StartAsync's finally block.
    /// </summary>
    private bool _busy, _closeAfter; private TaskCompletionSource _finished =
           new(TaskCreationOptions.RunContinuationsAsynchronously);
    public bool IsComparing => _busy;
    /// <summary>
    /// Returns a task that finishes once the active run's cleanup has completed, or a completed
    /// task when no run is active.
    /// </summary>
    public Task StopAndWaitAsync()
    {
        Stop();
        return _busy ? _finished.Task : Task.CompletedTask;
    }

    private readonly bool _ares;
    public TuneWindow(string deviceName, bool ares)
    {
        _deviceName=deviceName; _ares=ares;
        Title="Tune reception"; Width=580; Height=390; MinWidth=480;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var text=new TextBlock{TextWrapping=TextWrapping.Wrap,Text=
            "Compare the current recording level with nearby settings, then restore the original level. "+
            "This temporarily changes the input level for every app using this sound card. Your live feed "+
            "keeps running. The comparison records audio and decoded packets locally; it does not send "+
            "replayed packets. The results show audio activity and reception, but cannot yet recommend a "+
            "gain or identify radio interference."};
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10};
        buttons.Children.Add(_start); buttons.Children.Add(_stop); buttons.Children.Add(_close);
        Content=new ScrollViewer{Content=new StackPanel
        {
            Margin = new Avalonia.Thickness(22),
            Spacing = 18,
            Children = {
                new TextBlock
                {
                    Text = "Recording-level comparison",
                    FontSize = 20,
                    FontWeight = FontWeight.SemiBold
                },
                text,
                _status,
                _report,
                buttons
            }
        }};
        // Start stays disabled until PrepareAsync has read the input.
        _start.IsEnabled=false;
        _start.Click+=async(_,_)=>await StartAsync();
        _stop.Click+=(_,_)=>Stop();
        _close.Click+=(_,_)=>Close();
        Closing+=(_,e)=>
        {
            // Cancels this close and asks for a stop. Once the run ends, StartAsync calls Close
            // again with _busy false, so that second close goes through.
            if(_busy){e.Cancel=true;_closeAfter=true;Stop();}
        };
        Opened+=async(_,_)=>await PrepareAsync();
    }

    private async Task PrepareAsync()
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(_deviceName))
        {
            _status.Text = "Recording-level comparison requires a selected Windows sound-card input. SDR gain tuning and the ARES/Genisys quality measurements are still being validated.";
            return;
        }
        try
        {
            _status.Text = "Checking the selected recording input…";
            // Reads the endpoint off the UI thread and disposes the meter right after reading its
            // current level.
            _endpoint = await Task.Run(() =>
            {
                if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
                var wave = WindowsAudioEndpoint.Resolve(_deviceName);
                using var meter = new WindowsAudioEndpoint(wave.EndpointId, wave.Name);
                return meter.Read();
            });
            var plan = AudioTrial.Plan(_endpoint);
            var root = Path.Combine(Program.Folder, "tune");
            // Searches earlier run folders. A journal for the same endpoint whose phase is not
            // "restored" means the level may still be changed, so a new run is blocked and Start
            // becomes resume/recover.
            if (Directory.Exists(root))
            {
                foreach (string folder in Directory.EnumerateDirectories(root))
                {
                    string journalPath = Path.Combine(folder, "journal.json");
                    if (!File.Exists(journalPath)) continue;
                    var old = AudioTrialFiles.Read<AudioTrialJournal>(journalPath);
                    if (old.Original.EndpointId == _endpoint.EndpointId && old.Phase != "restored")
                    {
                        _folder = folder; _report.Text = "Existing comparison: " + folder;
                        _status.Text = "A previous comparison needs observation or recovery before a new one can start.";
                        _start.Content = "Resume / recover"; _start.IsEnabled = true; return;
                    }
                }
            }
            // Counts 37 seconds per period. For example, 5 periods give 185/60 = 3.08, which is
            // shown as 4 minutes.
            _status.Text = $"{_endpoint.DeviceName}\nCurrent setting: {_endpoint.Db:0.##} dB. {plan.Count} fixed measurement periods; allow about {Math.Ceiling(plan.Count*37.0/60)} minutes. "+
                "Quiet periods may leave insufficient evidence.";
            _start.IsEnabled = true;
        }
        catch (Exception ex) { _status.Text = "Cannot compare this input: " + ex.Message; }
    }

    private void Stop()
    {
        // Before any run folder exists there is nothing to signal.
        if (_folder == null) return;
        try
        {
            File.WriteAllText(Path.Combine(_folder, "stop"), "stop");
            _status.Text = "Stopping; waiting for the original recording level to be restored…";
        }
        catch (Exception ex) { _status.Text = "Could not request Stop: " + ex.Message; }
        // Disabled even when the write fails, so Stop is requested at most once per click path.
        _stop.IsEnabled = false;
    }

    private async Task StartAsync()
    {
        if (_busy || _endpoint == null || !OperatingSystem.IsWindows()) return;
        // Gives each run a fresh completion source so that StopAndWaitAsync waits on the current
        // run.
        _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _busy = true; _start.IsEnabled = false; _stop.IsEnabled = true;
        try
        {
            System.Diagnostics.Process worker;
            // When resuming, this attaches to the worker PID recorded in the journal if it is
            // still alive, and otherwise launches the process in guard mode on the existing
            // folder.
            if (_folder != null)
            {
                var old = AudioTrialFiles.Read<AudioTrialJournal>(Path.Combine(_folder, "journal.json"));
                worker = AudioTrialGuard.IsWorkerAlive(old)
                    ? System.Diagnostics.Process.GetProcessById(old.WorkerPid)
                    : AudioTuneHost.StartSelf(["--audio-tune-guard", _folder]);
            }
            else
            {
                // A UTC timestamp plus a GUID keeps each run folder unique and sortable.
                _folder = Path.Combine(Program.Folder, "tune",
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(_folder);
                var request = new AudioTrialRequest(_endpoint.EndpointId, _endpoint.DeviceName,
                    GatedDecoder.DefaultPath, AudioTrialReplay.Hash(GatedDecoder.DefaultPath), _ares, 30, 5);
                string requestPath = Path.Combine(_folder, "request.json");
                // The request is saved before launch because the worker receives only its path.
                AudioTrialFiles.Save(requestPath, request);
                worker = AudioTuneHost.StartSelf(["--audio-tune-worker", requestPath]);
            }
            _report.Text = "Report and recordings: " + _folder;
            using (worker)
            {
                // The journal reader returns null until the worker creates journal.json. A phase
                // such as "measuring_2_of_5" is shown as "Measuring 2 of 5 at … dB", and any other
                // phase has its underscores turned into spaces.
                await AudioTrialObservation.WaitAsync(worker.WaitForExitAsync(),
                    () => File.Exists(Path.Combine(_folder, "journal.json")) ?
                        AudioTrialFiles.Read<AudioTrialJournal>(Path.Combine(_folder,"journal.json")) : null,
                    journal => _status.Text = journal.Phase.StartsWith("measuring_", StringComparison.Ordinal) ?
                        journal.Phase.Replace("measuring_","Measuring ").Replace("_of_"," of ") + $" at {journal.Expected.Db:0.##} dB; original setting will be restored." :
                        journal.Phase.Replace('_',' ') + (journal.Error == null ? "" : "\n" + journal.Error),
                    error => _status.Text = "Waiting for the comparison; Stop remains available. Could not read progress: " + error);
            }
            string finalJournal = Path.Combine(_folder, "journal.json");
            if (File.Exists(finalJournal))
            {
                var journal = AudioTrialFiles.Read<AudioTrialJournal>(finalJournal);
                // The worker has exited but the phase is not "restored", so the journal is re-read
                // every 100 ms for up to 30 tries, about 3 seconds, before recovery is reported.
                if (journal.Phase != "restored" && !AudioTrialGuard.IsWorkerAlive(journal))
                {
                    for (int i=0;i<30 && journal.Phase!="restored";i++)
                    {
                        await Task.Delay(100);
                        journal=AudioTrialFiles.Read<AudioTrialJournal>(finalJournal);
                    }
                }
                string summaryPath=Path.Combine(_folder,"summary.json");
                // The run counts as stopped only when summary.json exists and its Outcome is
                // "stopped".
                bool stopped = File.Exists(summaryPath)
                    && AudioTrialFiles.Read<System.Text.Json.JsonElement>(summaryPath)
                        .GetProperty("Outcome").GetString() == "stopped";
                // Any error in the journal replaces the stopped or insufficient-evidence text.
                _status.Text = journal.Phase == "restored" ?
                    "Original recording level restored. " + (journal.Error ?? (stopped ? "Comparison stopped." : "Insufficient evidence to recommend a setting.")) :
                    $"Recovery needs attention. Original level: {journal.Original.Db:0.##} dB. {journal.Error}";
                if (File.Exists(summaryPath))
                {
                    var summary = AudioTrialFiles.Read<System.Text.Json.JsonElement>(summaryPath);
                    // Activities counts energy intervals, which the message separates from
                    // accepted packets.
                    _status.Text += $"\n{summary.GetProperty("Runs").GetInt32()} complete periods, {summary.GetProperty("Frames").GetInt32()} accepted packets. "+
                        $"{summary.GetProperty("Activities").GetInt32()} energy intervals (not a packet count).";
                }
            }
            else
            {
                // Without a journal, the worker is treated as never having reached the point of
                // changing the level.
                _status.Text = "The comparison did not start. No recording setting was changed. See the report folder for the worker error.";
            }
        }
        catch (Exception ex)
        {
            // Reading or launching failures land here, and restoration is left to the guard
            // process.
            _status.Text = "Comparison needs attention: " + ex.Message +
                " The independent recovery guard remains responsible for restoration.";
        }
        finally
        {
            // Always runs, so closing and StopAndWaitAsync are released whether the run succeeded,
            // failed or threw.
            _busy=false;_stop.IsEnabled=false;
            _finished.TrySetResult();
            if (_closeAfter) Close();
        }
    }
}
