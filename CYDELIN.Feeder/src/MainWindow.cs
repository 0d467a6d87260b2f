/*
 * Runs the main window: it starts and stops one feeder service, opens the settings and tuning
 * dialogs, lists capture devices, waits for an SDR before auto-start, and drives the update check.
 * Most actions are async handlers, so boolean flags (_starting, _stopping, _closing, _closed,
 * _updating, _tuning, _settingsOpen) stop them from overlapping, and CanEdit combines them. The
 * config object _cfg is shared by every path and is replaced wholesale when settings are accepted.
 * _service is null whenever the feed is stopped, and the last status and senders are kept so the
 * display survives a stop.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CYDELIN.Feeder.Core;
using CYDELIN.Feeder.Core.Update;

namespace CYDELIN.Feeder;

public partial class MainWindow : Window
{
    const string DongleNotListed = "Choose a connected, unambiguous SDR device from the list; refresh if needed.";
    string _fileLogError;
    /// <summary>
    /// Loads silently when this window owns the folder; Program.Instance is null only when another
    /// feeder already runs there.
    /// </summary>
    CydelinFeederConfig _cfg = CydelinFeederConfig.Load(owner: Program.Instance is not null);
    /// <summary>
    /// A second copy in the same folder gets no daily file log, so this field is null there.
    /// </summary>
    readonly AsyncLineWriter _fileLog = Program.Instance is null ? null : new AsyncLineWriter(new DailyLog(Path.Combine(Program.Folder, "logs")));
    Task _settingsSaving = Task.CompletedTask;
    FeederService _service;
    FeederStatus _lastStatus;
    readonly DispatcherTimer _uiTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DecoderDisplay _decoderDisplay = new();
    readonly List<ChannelCard> _channelCards = new();
    Task _refreshEnds = Task.CompletedTask;
    readonly ListingGuard _listings = new();
    readonly ObservableCollection<LogRow> _logRows = new();
    bool _followLog = true;
    IReadOnlyList<MonitoredItem> _chips = Array.Empty<MonitoredItem>();
    Dictionary<string, ChannelView> _cards = new(StringComparer.Ordinal);
    bool _closing, _canClose, _closed, _starting;
    CancellationTokenSource _autoStartWait;
    long _lastIn, _lastOut;
    const int LogRows = 5000;
    bool _settingsOpen;
    HttpClient _updateHttp;
    CancellationTokenSource _updateStop;
    UpdateManifest _offered;
    Version _updateLater;
    bool _updating, _handingOver, _updateKept;
    readonly ObservableCollection<AddressRow> _addressRows = new();
    readonly Dictionary<string, AddressRow> _addressByKey = new(StringComparer.Ordinal);
    IReadOnlyList<SenderCount> _lastSenders = Array.Empty<SenderCount>();
    readonly AddressBook _book = AddressBook.Load(Path.Combine(Program.Folder, "addresses.csv"));
    long _bookSaved = Stopwatch.GetTimestamp();
    DecoderInventory _inventory;
    ScrollViewer _logScroll;
    string _bookSaveError, _addressError;
    bool _editingName, _importing, _tuning;
    TuneWindow _tuneWindow;
    SdrTuneWindow _sdrTuneWindow;
    bool _waitingForTuneClose, _waitingForSave;
    bool _stopping;

    /// <summary>
    /// Settings may only change while the feed is idle and no start, stop, close or update is under
    /// way.
    /// </summary>
    bool CanEdit => !IsRunning && !_starting && !_stopping && !_closing && !_closed && !_updating;
    /// <summary>
    /// True only once a device listing exists, the saved radio is a defined enum value, and merging
    /// the listed SDRs with the saved serial and index for that radio selects an entry whose Index
    /// is not negative.
    /// </summary>
    bool SdrDongleListed =>
        _inventory is not null &&
        Enum.IsDefined(_cfg.SdrRadio) &&
        SdrDeviceChoice.Merge(_inventory.Sdr, _cfg.SdrSerial, _cfg.SdrIndex, SdrSettings.RadioKey(_cfg.SdrRadio)).Picked is { Index: not < 0 };
    bool Replay => _cfg.IsReplay;

    public MainWindow()
    {
        // Applied before InitializeComponent, so the controls are created under the chosen theme.
        App.ApplyDarkMode(_cfg.DarkMode);
        InitializeComponent();
        if (Program.SdrFieldTest) Title += " — SDR field test";
        LogList.ItemsSource = _logRows;
        AddressGrid.ItemsSource = _addressRows;
        // Marks a name edit in progress so that other code can commit it before the rows are
        // rebuilt.
        AddressGrid.BeginningEdit += (_, _) => _editingName = true;
        AddressGrid.CellEditEnded += OnAddressEdited;
        ShowBookRows();
        LogList.KeyDown += (_, e) =>
        {
            if (e.Key == Key.C && e.KeyModifiers.HasFlag(KeyModifiers.Control)) CopySelectedLog();
        };
        LogList.TemplateApplied += (_, _) =>
        {
            // Follow mode stays on while the viewport's bottom is within 2 px of the end: extent
            // 1000, viewport 300 and offset 698 give 998 ≥ 998, so it is true.
            _logScroll = LogList.FindDescendantOfType<ScrollViewer>();
            var scroll = _logScroll;
            if (scroll is not null) scroll.ScrollChanged += (_, _) =>
                _followLog = scroll.Offset.Y + scroll.Viewport.Height >= scroll.Extent.Height - 2;
        };
        Tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from nested lists, so only the tab control's own change
            // counts. The scroll is posted at Loaded priority so it runs after the log tab has
            // been laid out.
            if (e.Source == Tabs && Tabs.SelectedItem == LogTab && _followLog && _logRows.Count > 0)
                Dispatcher.UIThread.Post(() => LogList.ScrollIntoView(_logRows[^1]),
                    DispatcherPriority.Loaded);
        };
        UpdateSourceView();

        _uiTimer.Tick += (_, _) => RefreshStatus();
        Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;
        Opened += OnOpened;
        Closing += Window_Closing;
        RefreshStatus();
    }

    bool IsRunning => _service?.IsRunning == true;

    async void OnTuneClicked(object sender, RoutedEventArgs e)
    {
        // _tuning allows only one tuning dialog at a time, and a second copy of the program cannot
        // tune at all.
        if (_tuning || _starting || _closing || _closed || _updating || Program.Instance is null) return;
        _tuning = true;
        try
        {
            if (_cfg.Source == SourceKind.Sdr)
            {
                // The SDR tuner gets a getter instead of the service itself, because a gain trial
                // stops and recreates _service while the dialog is open.
                _sdrTuneWindow = new SdrTuneWindow(() => _service, _cfg, Program.Folder,
                    () => StartGainTrialAsync());
                await _sdrTuneWindow.ShowDialog(this);
            }
            else
            {
                // The audio tuner gets a device name only for a sound-card (Decoder) source, otherwise null.
                _tuneWindow = new TuneWindow(_cfg.Source == SourceKind.Decoder ? _cfg.DeviceName : null,
                    _cfg is { Ares: true, AudioVhf: true });
                await _tuneWindow.ShowDialog(this);
            }
        }
        finally { _tuning = false; _tuneWindow = null; _sdrTuneWindow = null; }
    }

    void UpdateSourceView()
    {
        // A replayed recording cannot be tuned, and for SDR the button is shown only for the Rtl
        // radio.
        TuneButton.IsEnabled = !_cfg.IsReplay;
        TuneButton.IsVisible = _cfg.Source != SourceKind.Sdr || _cfg.SdrRadio == SdrRadio.RtlSdr;
        RefreshStatus();
    }

    async void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        if (_settingsOpen || _closing || _closed || _updating) return;
        _settingsOpen = true;
        try
        {
            var editable = CanEdit && Program.Instance is not null;
            SettingsWindow dialog;
            try
            {
                // The dialog is read-only unless the feed is idle and this copy owns the folder.
                // Without editing it gets no device-refresh callback, and a second copy gets no
                // import callback.
                dialog = new SettingsWindow(_cfg, _inventory, editable,
                    editable ? radio => RefreshDevicesAsync(radio: radio) : null,
                    Program.Instance is not null ? owner => ImportNamesAsync(owner) : null);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException
                or InvalidOperationException or NotSupportedException)
            {
                AppendLog("The settings could not be opened: " + ex.Message);
                return;
            }
            await dialog.ShowDialog(this);
            var saveNeeded = false;
            // Dark mode, update checks and show-all-addresses are applied even from a read-only
            // dialog.
            if (dialog.DarkMode is { } dark && dark != _cfg.DarkMode)
            {
                _cfg.DarkMode = dark;
                saveNeeded = true;
            }
            if (dialog.CheckForUpdates is { } updates && updates != _cfg.CheckForUpdates)
            {
                _cfg.CheckForUpdates = updates;
                saveNeeded = true;
                // Turning update checks off hides a pending offer, but not while an update is
                // running.
                if (!updates && !_updating) { _offered = null; UpdateRow.IsVisible = false; }
            }
            if (dialog.ShowAllAddresses is { } everything && everything != _cfg.ShowAllAddresses)
            {
                _cfg.ShowAllAddresses = everything;
                saveNeeded = true;
                CommitNameEdit();
                ShowBookRows();
                ShowAddresses(_service?.Senders() ?? _lastSenders);
            }
            // Saves here only when no full result will be saved below, and never when the settings
            // file failed to load.
            if (saveNeeded && Program.Instance is not null && !_cfg.LoadFailed && (dialog.Result is null || !CanEdit))
                SaveSettings(_cfg);
            var settings = dialog.Result;
            // CanEdit is checked again because the feed may have started while the dialog was
            // open.
            if (settings is null || !CanEdit) return;
            // The auto-start wait is kept only if the new settings still auto-start the same SDR
            // radio, serial and index; any other change cancels it.
            if (settings.AutoStart && settings.Source == SourceKind.Sdr &&
                settings.SdrRadio == _cfg.SdrRadio && settings.SdrSerial == _cfg.SdrSerial &&
                settings.SdrIndex == _cfg.SdrIndex) { }
            else StopAutoStartWait();
            _cfg = settings;
            SaveSettings(_cfg);
            UpdateSourceView();
        }
        finally { _settingsOpen = false; }
    }

    async Task<DecoderInventory> RefreshDevicesAsync(bool quiet = false, string radio = null)
    {
        // Only one listing runs at a time. It is published in _refreshEnds before the first await,
        // so a Start (Auto-Start at open) waits for it instead of finding _updating set.
        while (!_refreshEnds.IsCompleted) await _refreshEnds;
        var ends = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _refreshEnds = ends.Task;
        // _updating blocks Start and Settings during the refresh. The earlier value is restored so
        // that a nested call does not clear an outer update's flag.
        var started = _updating;
        try
        {
            _updating = true;
            // An explicit radio from the settings dialog overrides the one derived from the saved
            // source and radio.
            var result = await Listings.RefreshAsync(_listings, () => FeederService.ListAudioInputAsync(), radio ?? SdrSettings.ListingRadio(_cfg.Source, _cfg.SdrRadio));
            _inventory = result.Inventory;
            if (result.Failure is null && _inventory.Audio.Count == 0)
            {
                if (!quiet) AppendLog("No audio capture device found. Connect an audio interface, then refresh.");
            }
            else
            {
                if (_inventory.Audio.Count > 0) AppendLog(_inventory.Audio.Count == 1 ? "Found 1 audio device." : $"Found {_inventory.Audio.Count} audio devices.");
                if (_inventory.Sdr.Count == 0) AppendLog(SdrSettings.NoneListedMessage(radio ?? SdrSettings.ListingRadio(_cfg.SdrRadio)));
                else
                {
                    AppendLog(_inventory.Sdr.Count == 1 ? "Found 1 SDR device." : $"Found {_inventory.Sdr.Count} SDR devices.");
                    if (_inventory.Message is not null) AppendLog(_inventory.Message);
                }
            }
            // The config adopts the new inventory and is saved only if the listing was applied
            // without failure, this copy owns the folder, the settings loaded, and Adopt reports a
            // change.
            if (result.Applied && result.Failure is null && Program.Instance is not null && !_cfg.LoadFailed && _cfg.Adopt(_inventory))
                SaveSettings(_cfg);
            UpdateSourceView();
            return _inventory;
        }
        catch (Exception ex)
        {
            if (!quiet || !_closed) AppendLog("Device refresh failed: " + ex.Message);
            // On failure the last known inventory is returned, which may be null before the first
            // listing.
            return _inventory;
        }
        finally
        {
            _updating = started;
            ends.SetResult();
        }
    }

    async void OnStartStopClicked(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        // A manual Start or Stop always cancels a pending auto-start wait.
        StopAutoStartWait();
        if (_closing || _closed) return;
        if (IsRunning) await StopFeederAsync();
        else await StartFeederAsync();
    }

    async Task<bool> StopFeederAsync()
    {
        var service = _service;
        StartStop.IsEnabled = false;
        // SDR IQ decoding needs time to finish when stopping, so the button says so while it is
        // disabled.
        if (_cfg is { Source: SourceKind.Sdr, SdrIqDecoding: true })
            StartStop.Content = "Stopping: Finishing IQ…";
        _stopping = true;
        try { await service.StopAsync(); }
        catch (Exception ex) { if (!_closed) AppendLog("Error stopping: " + ex.Message); }
        finally { _stopping = false; }
        // Returns false when the window began closing during the stop, so callers do not go on to
        // restart.
        if (_closing || _closed) return false;

        // The final snapshot and senders are kept so the status and address views still show data
        // after _service is cleared.
        _lastStatus = service.Snapshot();
        _lastSenders = service.Senders();
        _service = null;
        _uiTimer.Stop();
        SetStartStopRunning(false);
        StartStop.IsEnabled = true;
        RefreshStatus();
        SaveBook(now: true);
        return true;
    }

    /// <summary>
    /// Restarts the running feed with SdrTuneTrial set. It returns null when the trial began, and
    /// also without restarting when the feed is not running or the stop ended because of closing.
    /// </summary>
    async Task<string> StartGainTrialAsync()
    {
        StopAutoStartWait();
        if (!IsRunning || _starting || _stopping || _closing || _closed) return null;
        if (!await StopFeederAsync()) return null;
        // _stopping stays true across the restart, so CanEdit stays false between the stop and the
        // new start.
        _stopping = true;
        try
        {
            _cfg.SdrTuneTrial = true;
            await StartFeederAsync();
            var failure = _service is { } started
                ? await started.TrialBegunAsync()
                : "reception did not start";
            if (failure is null || _closed) return failure;

            // If no trial began, the flag is cleared and saved so that the next normal start does
            // not run a trial.
            _cfg.SdrTuneTrial = false;
            SaveSettings(_cfg);
            AppendLog("Start Gain Trial: no gain trial began (" + failure + "); SdrTuneTrial is off again.");
            return failure;
        }
        finally { _stopping = false; }
    }

    async Task<IReadOnlyList<string>> StartFeederAsync()
    {
        while (!_refreshEnds.IsCompleted) await _refreshEnds;
        if (_service is not null || _starting || _closing || _closed || _updating) return Array.Empty<string>();
        if (Program.Instance is null) { AppendLog("Another CYDELIN Feeder is running in this folder. Stop it before starting this one."); return Array.Empty<string>(); }
        // As in the headless host, an update that could not be undone keeps the feed from starting.
        if (Program.UpdateOwed) { AppendLog(Program.UpdateNote ?? "An update that did not start could not be undone."); return Array.Empty<string>(); }
        // Replay input decodes without sending.
        _cfg.Sending = !Replay;
        var problems = _cfg.Validate().ToList();
        // SDR input needs a listed device unless it replays an IQ wave file; validation problems
        // are logged and returned to the caller.
        if (_cfg.Source == SourceKind.Sdr && string.IsNullOrWhiteSpace(_cfg.SdrIqWavFile) && !SdrDongleListed) problems.Add(DongleNotListed);
        if (problems.Count > 0)
        {
            foreach (var item in problems) AppendLog(item);
            return problems;
        }
        SaveSettings(_cfg);
        _starting = true;
        _lastStatus = null;
        _lastSenders = Array.Empty<SenderCount>();
        CommitNameEdit();
        ShowBookRows();
        StartStop.IsEnabled = false;
        _service = new FeederService(_cfg, new FeederServiceOptions
        {
            Folder = Program.Folder,
            Listings = _listings,
            SdrFieldRuntimeFolder = Program.SdrFieldTest ? Path.Combine(Program.Folder, "sdr-field-runtime") : null
        });
        // StartAsync runs on the thread pool, so log events can arrive off the UI thread.
        _service.Log += AppendLogThreadSafe;
        var service = _service;
        try { await Task.Run(() => service.StartAsync()); }
        catch (Exception ex)
        {
            if (!_closed) AppendLog("Failed to start: " + ex.Message);
            // A failed start is still stopped, to release whatever it opened, before _service is
            // discarded.
            try { await service.StopAsync(); } catch { }
            _service = null;
            if (!_closed)
            {
                StartStop.IsEnabled = !_closing;
                RefreshStatus();
            }
            return Array.Empty<string>();
        }
        finally { _starting = false; }
        if (_closing || _closed) return Array.Empty<string>();
        SetStartStopRunning(true);
        StartStop.IsEnabled = true;
        // The in and out counters restart from zero for the new service.
        _lastIn = _lastOut = 0;
        _uiTimer.Start();
        RefreshStatus();
        return Array.Empty<string>();
    }

    async void OnOpened(object sender, EventArgs e)
    {
        Topmost = _cfg.StayOnTop;
        UpdateSourceView();
        // What the start's update step found: the version this one replaced or fell back from, and
        // its note.
        if (Program.AfterUpdate is { } from) AppendLog($"CYDELIN Feeder was updated from {from} to {UpdateSource.CurrentVersion}.");
        if (Program.UpdateFailed is { } failed) AppendLog($"The update to {failed} did not start: this is {UpdateSource.CurrentVersion} again.");
        if (Program.UpdateNote is { } note) AppendLog(note);
        // The load problem is only reported; the in-memory defaults are kept.
        if (_cfg.LoadFailed)
            AppendLog("Settings file " + Program.SettingsPath + " could not be read; defaults are shown until a field is changed or Start is used. " + (_cfg.LoadProblem?.Message ?? ""));
        if (Program.Instance is null)
        {
            AppendLog("Monitoring is stopped: another CYDELIN Feeder is running in this folder. Stop that copy, then reopen this one.");
            StartStop.IsEnabled = false;
            SettingsButton.IsEnabled = false;
        }
        else if (!_cfg.LoadFailed && _cfg.Adopt(null))
            SaveSettings(_cfg);
        if (Program.Instance is not null && _bookSaveError is null)
            _ = DeleteBookBackupAsync();
        var folder = Program.Folder!;
        // A non-null result names a location whose old executable has lost its write protection.
        if (UpdateInstaller.Reconcile(folder) is { } unfenced)
            AppendLog($"The CYDELINFeeder.exe left at {unfenced}'s update-sign reading the old version is unfenced: restore its write protection to hold it back.");
        void reportFences(string _, string message)
        {
            AppendLogThreadSafe(message);
        }
        // Keeps reporting fence messages until the window closes, or until this copy owns the
        // folder and the feed is neither running nor starting.
        _ = Task.Run(() => UpdateInstaller.ReportFencesUntilRestoredAsync(folder, reportFences,
            () => _closed || (Program.Instance is not null && !IsRunning && !_starting)));
        _ = RefreshFileLog();
        _ = RefreshDevicesAsync(quiet: true);
        // The update check runs in the background and offers what it finds in the update row.
        StartUpdateCheck();
        // A feed that ran before an update resumes, as Auto-Start would start it.
        if ((_cfg.AutoStart || Program.Resume) && CanStart(_cfg))
        {
            // For SDR, auto-start waits for the device to be listed instead of failing validation
            // at once.
            if (_cfg.Source == SourceKind.Sdr && !SdrDongleListed)
                WaitForSdrDongle();
            else
                _ = StartFeederAsync();
        }
    }

    void KeepUpdate()
    {
        // Commits the update only once per run; a failure to clear old files is logged and not
        // retried.
        if (_updateKept || Program.Instance is null) return;
        _updateKept = true;
        try { UpdateInstaller.Commit(Program.Folder); }
        catch (Exception ex) { AppendLog("The update's old files could not be cleared: " + ex.Message); }
    }

    async void WaitForSdrDongle()
    {
        AppendLog($"Auto-Start is waiting for the SDR device: looking for it again every {AutoStartWaiter.Period.TotalSeconds:0} s.");
        var wait = _autoStartWait = new CancellationTokenSource();
        try
        {
            // Each period re-lists devices for the configured radio. Once the SDR is listed, the
            // feed is started, and StopAutoStartWait cancels the loop through the token.
            await AutoStartWaiter.RunAsync(TimeProvider.System, AutoStartWaiter.Period, async () =>
            {
                await RefreshDevicesAsync(quiet: true, radio: SdrSettings.ListingRadio(_cfg.Source, _cfg.SdrRadio));
                return SdrDongleListed;
            }, () =>
            {
                AppendLog("The SDR device is listed: Auto-Start is starting.");
                return StartFeederAsync();
            }, wait.Token);
            _autoStartWait = null;
        }
        finally
        {
            // wait is local, so a newer wait that replaced _autoStartWait is not disposed here.
            wait?.Dispose();
        }
    }

    void StopAutoStartWait() => _autoStartWait?.Cancel();

    void SetStartStopRunning(bool running)
    {
        StartStop.Content = running ? "⏸  Stop Feed" : "▶  Start Feed";
        StartStop.Classes.Set("active", running);
    }

    static void SetStatus(TextBlock block, (string text, StatusTone tone) status)
    {
        block.Text = status.text;
        // Each tone class is set only for its matching tone, so the previous tone's class is
        // always removed.
        block.Classes.Set("toneMuted", status.tone == StatusTone.Muted);
        block.Classes.Set("toneGood", status.tone == StatusTone.Good);
        block.Classes.Set("toneWarn", status.tone == StatusTone.Warn);
        block.Classes.Set("toneFault", status.tone == StatusTone.Fault);
    }
}
