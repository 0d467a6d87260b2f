/*
 * Stands in for the code a MainWindow.axaml would generate: InitializeComponent builds the control
 * tree with Populate and takes each named control from the NameScope Populate attaches to the
 * window. Beside it are the chip and log-row builders Populate asks for, the start rule Auto-Start
 * uses, the open-time housekeeping of the address book backup and the log file, and the update
 * row's Install and Restart.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using CYDELIN.Feeder.Core;
using CYDELIN.Feeder.Core.Update;

namespace CYDELIN.Feeder;

public partial class MainWindow
{
    Button StartStop = null!, SettingsButton = null!, TuneButton = null!;
    TextBlock SourceStatus = null!, PitchStatus = null!, Counters = null!;
    Border UpdateRow = null!;
    TextBlock UpdateTitle = null!, UpdateNotes = null!;
    Button UpdateInstallButton = null!, UpdateLaterButton = null!;
    Border MonitoringRow = null!;
    ItemsControl MonitoringChips = null!;
    DataGrid AddressGrid = null!;
    ListBox LogList = null!;
    TabItem LogTab = null!;
    TabControl Tabs = null!;
    TextBlock StateLabel = null!, DecoderStateText = null!, PacketsText = null!, SiteRulesLabel = null!,
        SiteRulesText = null!, DestinationsText = null!, ReceiverLabel = null!, SdrHealthText = null!,
        BehindHintText = null!, CaptureLabel = null!, CaptureText = null!, AudioLevelLabel = null!,
        AudioLevelText = null!, AudioDiversityLabel = null!, AudioDiversityText = null!, Sd9InputLabel = null!,
        Sd9InputText = null!, AresRulesLabel = null!, AresRulesText = null!, AggregatorDecoderNote = null!;
    Border OverviewCard = null!;
    StackPanel ChannelCards = null!;

    /// <summary>
    /// Builds the window with Populate, then fills every named-control field from its NameScope. A
    /// name Populate did not register throws here, at construction, not later at first use.
    /// </summary>
    private void InitializeComponent()
    {
        // Populate uses the service provider only to hand it to the chip and log-row builders,
        // which do not need one.
        Populate(null!, this);
        var scope = NameScope.GetNameScope(this)!;
        T Named<T>(string name) where T : class =>
            scope.Find<T>(name) ?? throw new InvalidOperationException("The main window has no control named " + name + ".");

        StartStop = Named<Button>(nameof(StartStop));
        SettingsButton = Named<Button>(nameof(SettingsButton));
        TuneButton = Named<Button>(nameof(TuneButton));
        SourceStatus = Named<TextBlock>(nameof(SourceStatus));
        PitchStatus = Named<TextBlock>(nameof(PitchStatus));
        Counters = Named<TextBlock>(nameof(Counters));
        UpdateRow = Named<Border>(nameof(UpdateRow));
        UpdateTitle = Named<TextBlock>(nameof(UpdateTitle));
        UpdateNotes = Named<TextBlock>(nameof(UpdateNotes));
        UpdateInstallButton = Named<Button>(nameof(UpdateInstallButton));
        UpdateLaterButton = Named<Button>(nameof(UpdateLaterButton));
        MonitoringRow = Named<Border>(nameof(MonitoringRow));
        MonitoringChips = Named<ItemsControl>(nameof(MonitoringChips));
        AddressGrid = Named<DataGrid>(nameof(AddressGrid));
        LogList = Named<ListBox>(nameof(LogList));
        LogTab = Named<TabItem>(nameof(LogTab));
        Tabs = Named<TabControl>(nameof(Tabs));
        StateLabel = Named<TextBlock>(nameof(StateLabel));
        DecoderStateText = Named<TextBlock>(nameof(DecoderStateText));
        PacketsText = Named<TextBlock>(nameof(PacketsText));
        SiteRulesLabel = Named<TextBlock>(nameof(SiteRulesLabel));
        SiteRulesText = Named<TextBlock>(nameof(SiteRulesText));
        DestinationsText = Named<TextBlock>(nameof(DestinationsText));
        ReceiverLabel = Named<TextBlock>(nameof(ReceiverLabel));
        SdrHealthText = Named<TextBlock>(nameof(SdrHealthText));
        BehindHintText = Named<TextBlock>(nameof(BehindHintText));
        CaptureLabel = Named<TextBlock>(nameof(CaptureLabel));
        CaptureText = Named<TextBlock>(nameof(CaptureText));
        AudioLevelLabel = Named<TextBlock>(nameof(AudioLevelLabel));
        AudioLevelText = Named<TextBlock>(nameof(AudioLevelText));
        AudioDiversityLabel = Named<TextBlock>(nameof(AudioDiversityLabel));
        AudioDiversityText = Named<TextBlock>(nameof(AudioDiversityText));
        Sd9InputLabel = Named<TextBlock>(nameof(Sd9InputLabel));
        Sd9InputText = Named<TextBlock>(nameof(Sd9InputText));
        AresRulesLabel = Named<TextBlock>(nameof(AresRulesLabel));
        AresRulesText = Named<TextBlock>(nameof(AresRulesText));
        AggregatorDecoderNote = Named<TextBlock>(nameof(AggregatorDecoderNote));
        OverviewCard = Named<Border>(nameof(OverviewCard));
        ChannelCards = Named<StackPanel>(nameof(ChannelCards));
    }

    /// <summary>The monitoring row's items panel: chips left to right, wrapping.</summary>
    private static object? BuildChipPanel(IServiceProvider serviceProvider) => WrapItemsPanel.Build();

    /// <summary>
    /// One monitoring chip: a Border.channelChip showing the item's Text with its Tooltip, its
    /// classes following the item's reception and whether it is parked.
    /// </summary>
    private static object BuildChipBorder(IServiceProvider serviceProvider)
    {
        var chip = new Border
        {
            Child = new TextBlock { FontSize = 12, [!TextBlock.TextProperty] = new Binding(nameof(MonitoredItem.Text)) },
            [!ToolTip.TipProperty] = new Binding(nameof(MonitoredItem.Tooltip)),
        };
        chip.Classes.Add("channelChip");
        chip.DataContextChanged += (_, _) =>
        {
            var item = chip.DataContext as MonitoredItem;
            chip.Classes.Set("active", item?.Active == true);
            chip.Classes.Set("quiet", item?.Quiet == true);
            chip.Classes.Set("never", item?.Never == true);
            chip.Classes.Set("parked", item?.Parked == true);
        };
        return chip;
    }

    /// <summary>One log row: its time in the logTimestamp tone, then its text.</summary>
    private static object BuildLogPanel(IServiceProvider serviceProvider)
    {
        var time = new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(LogRow.Time)) };
        time.Classes.Add("logTimestamp");
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { time, new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(LogRow.Text)) } },
        };
    }

    /// <summary>
    /// Auto-Start starts only a copy that owns the folder, with settings that loaded and pass
    /// validation; an SDR that is not listed yet is waited for by the caller.
    /// </summary>
    private static bool CanStart(CydelinFeederConfig cfg) =>
        Program.Instance is not null && !cfg.LoadFailed && cfg.Validate().Count == 0;

    /// <summary>
    /// Drops the backup of addresses.csv left by an earlier session's first save, once this
    /// session read the book: the file it copied has loaded, so the copy is no longer needed. A
    /// book that could not be read keeps its backup.
    /// </summary>
    private async Task DeleteBookBackupAsync()
    {
        if (_book.LoadNote is not null) return;
        var backup = Path.Combine(Program.Folder, AddressBook.FileName + ".bak");
        try { await Task.Run(() => File.Delete(backup)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppendLog($"Could not delete {Path.GetFileName(backup)}: {ex.Message}");
        }
    }

    /// <summary>
    /// Notices a log file that starts or stops failing while nothing is being logged, the same way
    /// ShowLog does for each line, every few seconds until the window closes.
    /// </summary>
    private async Task RefreshFileLog()
    {
        while (_fileLog is not null && !_closed)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (_closed || _fileLog.Error == _fileLogError) continue;
            _fileLogError = _fileLog.Error;
            AppendToView(_fileLogError == null ? "The log file is being written again."
                : "The log file is failing: " + _fileLogError);
            RefreshStatus();
        }
    }

    /// <summary>
    /// Install and Restart: downloads and checks the offered release, stops the feed, swaps the
    /// files and hands over to the new version (which resumes a feed that was running), then
    /// shuts this copy down. A failure shows in the update row with Try Again.
    /// </summary>
    private async void OnUpdateInstallClicked(object? sender, RoutedEventArgs e)
    {
        var update = _offered;
        if (update is null || _updating || _closing || _closed || _updateHttp is null || Program.Instance is null) return;
        _updating = true;
        StopAutoStartWait();
        UpdateInstallButton.IsEnabled = UpdateLaterButton.IsEnabled = false;
        UpdateTitle.Text = $"Installing CYDELIN Feeder {update.Version}";
        var running = false;
        try
        {
            var installer = new UpdateInstaller(Program.Folder, _updateHttp);
            var progress = new Progress<double>(done => UpdateNotes.Text = $"Downloading… {done:P0}");
            await installer.PrepareAsync(update, progress, _updateStop?.Token ?? CancellationToken.None);
            running = IsRunning;
            if (running && !await StopFeederAsync()) return;
            UpdateNotes.Text = "Starting the new version…";
            // From here the new version is this copy's successor, so a close request is refused
            // until the hand-over is decided.
            _handingOver = true;
            await Task.Run(() => installer.SwapAndHandOver(UpdateSource.CurrentVersion, running));
            _closed = true;
            if (_fileLog is { } disk) await disk.StopAsync(LogStopWait);
            (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
        catch (Exception ex)
        {
            _handingOver = false;
            _updating = false;
            AppendLog($"The update to {update.Version} failed: {ex.Message}");
            ShowUpdateOffer(ex.Message);
            // The swap put the old files back; a feed stopped for it starts again.
            if (running && !IsRunning) _ = StartFeederAsync();
        }
    }
}
