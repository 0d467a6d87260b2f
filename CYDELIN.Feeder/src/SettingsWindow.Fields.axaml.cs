/*
 * Edits one configuration draft, _draft, and returns it as Result once it passes the checks.
 * LoadFields copies the draft into the widgets, clamping or defaulting stored values the widgets
 * cannot show. SaveFields writes the widgets back into the same object. OnOkClicked then runs
 * Validate, the SDR input warnings and a device-choice check, and shows only the first problem.
 * The bound SDR device is kept in _sdrSerial and _sdrIndex, and _sdrHeld holds the known devices.
 * _updatingSdrList marks rebuilds of the device list made by code. A few checkboxes write to the
 * draft as soon as they are clicked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Styling;
using CYDELIN.Feeder.Core;

namespace CYDELIN.Feeder;

/// <summary>
/// A modal dialog to edit the feeder configuration. It validates when OK is
/// pressed and hands the accepted configuration back through <see cref="Result"/>.
/// </summary>
public partial class SettingsWindow : Window
{
    // Load the draft into the widgets, and turn widgets into the draft.
    void LoadFields(DecoderInventory inventory)
    {
        // Reads _draft, so it must be set before this runs; stored values outside the widget
        // ranges are replaced with defaults, not rejected.
        var cfg = _draft;
        DecoderSource.IsChecked = cfg.Source == SourceKind.Decoder;
        AggregatorSource.IsChecked = cfg.Source == SourceKind.Aggregator;
        SdrSource.IsChecked = cfg.Source == SourceKind.Sdr;
        Sd9Source.IsChecked = cfg.Source == SourceKind.Sd9Genisys;
        // The grid edits clones, so nothing reaches the draft's site list until SaveFields copies
        // them back.
        _sd9Sites = new ObservableCollection<Sd9SiteSettings>(cfg.Sd9Sites.Select(s => s.Clone()));
        Sd9SiteGrid.ItemsSource = _sd9Sites;
        Sd9ReplayFile.Text = cfg.Sd9ReplayFile;
        // A null inventory gives an empty held list; the list is kept so a later radio change can
        // rebuild the device list without a new inventory.
        _sdrHeld = inventory?.Sdr ?? [];
        SdrRadioList.ItemsSource = SdrSettings.RadioLabels;
        // The enum value is used directly as the list index, the same mapping SelectedRadio
        // reverses; an undefined value shows the first label.
        SdrRadioList.SelectedIndex = Enum.IsDefined(cfg.SdrRadio) ? (int)cfg.SdrRadio : 0;
        SdrGainStep.ItemsSource = SdrSettings.StepChoices;
        // A stored step that matches no choice falls back to the first choice, so it is replaced
        // on the next save.
        SdrGainStep.SelectedItem = SdrSettings.StepChoices.FirstOrDefault(c => c.Value == cfg.SdrGainStep)
                                   ?? SdrSettings.StepChoices[0];
        SdrLnaState.ItemsSource = SdrSettings.LnaStateChoices;
        // The index is the state itself, valid from 0 to 27; a stored 30 shows as 0.
        SdrLnaState.SelectedIndex = cfg.SdrLnaState is >= 0 and <= 27 ? cfg.SdrLnaState : 0;
        SdrIfGainReduction.ItemsSource = SdrSettings.IfGainReductionChoices;
        SdrIfGainReduction.SelectedItem = SdrSettings.IfGainReductionChoices
            .FirstOrDefault(c => c.Value == cfg.SdrIfGainReduction) ?? SdrSettings.IfGainReductionChoices[0];
        // These must be set before SetSdrDevices, because its Merge call reads them to pick the
        // selected device.
        _sdrSerial = cfg.SdrSerial;
        _sdrIndex = cfg.SdrIndex;
        SetSdrDevices(_sdrHeld);
        BcpSide.IsChecked = cfg.SdrSide == SdrSide.Bcp;
        McpSide.IsChecked = cfg.SdrSide == SdrSide.Mcp;
        ABlockBcpSide.IsChecked = cfg.SdrSide == SdrSide.ABlockBcp;
        ABlockMcpSide.IsChecked = cfg.SdrSide == SdrSide.ABlockMcp;
        // Box i stands for channel i + 1; a null channel list leaves every box unchecked.
        var boxes = ChannelBoxes();
        for (var i = 0; i < boxes.Length; i++)
            boxes[i].IsChecked = cfg.SdrChannels?.Contains(i + 1) == true;
        SdrPpm.Text = cfg.SdrPpm.ToString(CultureInfo.InvariantCulture);
        SdrGain.ItemsSource = SdrSettings.GainChoices;
        // Unlike the step lists, an unmatched gain leaves nothing selected, and SaveFields then
        // passes an empty gain string to TryApplyInput.
        SdrGain.SelectedItem = SdrSettings.GainChoices.FirstOrDefault(c => c.Value == cfg.SdrGain);
        // Hertz are shown as megahertz with at most six decimals and trailing zeros dropped, so
        // 160215000 shows as "160.215"; a null frequency shows an empty box.
        SdrFrequency.Text = cfg.SdrFrequencyHz is { } hz
            ? (hz / 1_000_000m).ToString("0.######", CultureInfo.InvariantCulture) : "";
        SdrIqCenter.Text = cfg.SdrIqCenterHz is { } center
            ? (center / 1_000_000m).ToString("0.######", CultureInfo.InvariantCulture) : "";
        SdrIqFile.Text = cfg.SdrIqWavFile;
        SdrIqFast.IsChecked = cfg.SdrIqFast;
        // Index 0 means decoding is on; SaveFields reads the same mapping.
        SdrDecodingList.SelectedIndex = cfg.SdrIqDecoding ? 0 : 1;
        RecordBasebandCheck.IsChecked = cfg.RecordBaseband;
        RecordBasebandFolder.Text = cfg.RecordBasebandFolder;
        RecordBasebandCapGb.Value = cfg.RecordBasebandCapGb is >= 1 and <= 2000
            ? cfg.RecordBasebandCapGb : 20;
        UpdateSdrFrequencies();

        var names = inventory?.Audio.Select(d => d.Name).ToList() ?? [];
        SetDevices(names, cfg.DeviceName);
        AudioTwoPassCheck.IsChecked = cfg.AudioTwoPass;
        RadioVhf.IsChecked = cfg.AudioVhf;
        // Both buttons come from one bool; UpdateSoundCardRadio then enables or disables two-pass
        // to match.
        Radio900.IsChecked = !cfg.AudioVhf;
        UpdateSoundCardRadio();

        ArchiveFolder.Text = cfg.ArchiveFolder;
        ArchiveHours.Value = cfg.ArchiveHours is >= 1 and <= 8760 ? cfg.ArchiveHours : 24;

        SourceHost.Text = cfg.SourceHost;
        SourcePort.Value = cfg.SourceControlPort is >= 1 and <= 65535 ? cfg.SourceControlPort : 4800;
        Username.Text = cfg.Username;

        // Row i shows destination i, and spare rows get port 6000. Destinations beyond the row
        // count are not shown, and because SaveFields rebuilds the list from the rows they are not
        // kept after OK.
        var rows = DestRows();
        for (var i = 0; i < rows.Length; i++)
        {
            var dest = i < cfg.Destinations.Count ? cfg.Destinations[i] : null;
            rows[i].Host.Text = dest?.Host ?? "";
            rows[i].Port.Value = dest is { Port: >= 1 and <= 65535 } ? dest.Port : 6000;
            rows[i].ChannelId.Text = dest?.Id ?? "";
        }

        AutoStartCheck.IsChecked = cfg.AutoStart;
        // A null setting follows the app's current theme; if there is no current application the
        // box is left unchecked.
        DarkModeCheck.IsChecked = cfg.DarkMode ?? Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
        AllAddressesCheck.IsChecked = cfg.ShowAllAddresses;
        CheckForUpdatesCheck.IsChecked = cfg.CheckForUpdates;
        // Runs last so panel visibility follows the source buttons set above, and the estimate and
        // input updates see the filled fields.
        UpdateSourcePanels();
    }

    // Read the widgets into the draft. Returns warnings rather than validating.
    IReadOnlyList<string> SaveFields()
    {
        // Writes straight into the draft. A rejected OK leaves it changed, which is harmless
        // because the next OK reads every widget again.
        var cfg = _draft;
        cfg.Source = SelectedSource;
        // Committing first makes sure a cell still being edited is part of the copy.
        Sd9SiteGrid.CommitEdit();
        cfg.Sd9Sites = _sd9Sites.Select(s => s.Clone()).ToList();
        cfg.Sd9ReplayFile = (Sd9ReplayFile.Text ?? "").Trim();
        cfg.SdrRadio = SelectedRadio;
        cfg.SdrGainStep = (SdrGainStep.SelectedItem as GainChoice)?.Value ?? "auto";
        cfg.SdrLnaState = SdrLnaState.SelectedIndex is >= 0 and <= 27 ? SdrLnaState.SelectedIndex : 0;
        cfg.SdrIfGainReduction = (SdrIfGainReduction.SelectedItem as GainChoice)?.Value ?? "auto";
        cfg.SdrSerial = _sdrSerial;
        cfg.SdrIndex = _sdrIndex;
        cfg.SdrSide = SelectedSide;
        // Only visible boxes count, so a checked channel whose box is hidden for the current
        // choice is dropped.
        cfg.SdrChannels = ChannelBoxes()
            .Select((box, i) => (box, chan: i + 1))
            .Where(x => x.box.IsChecked == true && x.box.IsVisible)
            .Select(x => x.chan).ToList();
        // Parses the text fields into cfg and collects problems as warnings; the return value is
        // ignored here, and OnOkClicked decides whether the warnings block.
        SdrSettings.TryApplyInput(cfg, SdrPpm.Text ?? "", (SdrGain.SelectedItem as GainChoice)?.Value ?? "",
            SdrFrequency.Text ?? "", SdrIqCenter.Text ?? "", SdrIqFile.Text ?? "", out var warnings);
        cfg.SdrIqFast = SdrIqFast.IsChecked == true;
        cfg.SdrIqDecoding = SdrDecodingList.SelectedIndex == 0;
        cfg.RecordBaseband = RecordBasebandCheck.IsChecked == true;
        cfg.RecordBasebandFolder = (RecordBasebandFolder.Text ?? "").Trim();
        // The cast truncates the decimal value, and an empty control gives the default.
        cfg.RecordBasebandCapGb = (int)(RecordBasebandCapGb.Value ?? 20);
        cfg.DeviceName = DeviceList.SelectedItem as string ?? "";
        cfg.AudioTwoPass = AudioTwoPassCheck.IsChecked == true;
        cfg.AudioVhf = RadioVhf.IsChecked == true;
        cfg.ArchiveFolder = (ArchiveFolder.Text ?? "").Trim();
        cfg.ArchiveHours = (int)(ArchiveHours.Value ?? 24);
        cfg.SourceHost = (SourceHost.Text ?? "").Trim();
        cfg.SourceControlPort = (int)(SourcePort.Value ?? 4800);
        cfg.Username = (Username.Text ?? "").Trim();
        // Rows with a blank host are dropped, so a blank middle row closes up when LoadFields
        // fills the rows in order next time.
        cfg.Destinations = DestRows()
            .Select(r => new PitchDestination
            {
                Host = (r.Host.Text ?? "").Trim(),
                Port = (int)(r.Port.Value ?? 6000),
                Id = (r.ChannelId.Text ?? "").Trim()
            })
            .Where(d => d.Host.Length > 0)
            .ToList();
        // No widget sets this; sending is on only for a live source with at least one destination
        // that has a host.
        cfg.Sending = !cfg.IsReplay && cfg.Destinations.Count > 0;
        cfg.AutoStart = AutoStartCheck.IsChecked == true;

        return warnings;
    }

    void OnOkClicked(object sender, RoutedEventArgs e)
    {
        // SaveFields must run first so that Validate checks what the widgets hold now.
        var warnings = SaveFields();
        var blocking = new List<string>(_draft.Validate());
        // SDR parse warnings block only when SDR is the source, because those fields are not used
        // otherwise.
        if (_draft.Source == SourceKind.Sdr)
            blocking.AddRange(warnings);
        // Runs only for live SDR input with a device selected; every listed device is passed so
        // ChoiceProblem can compare the choice against the others.
        if (_draft is { Source: SourceKind.Sdr, IsReplay: false }
            && SdrDeviceList.SelectedItem is SdrListItem item)
        {
            var problem = SdrDeviceChoice.ChoiceProblem(item.Device, item.UseIndex, _saved,
                SdrDeviceList.Items.OfType<SdrListItem>().Select(i => i.Device).ToList());
            if (problem != null)
                blocking.Add(problem);
        }
        if (blocking.Count > 0)
        {
            // Only the first problem is shown; the dialog stays open and Result is left unset.
            ValidationError.Text = blocking[0];
            return;
        }
        // The result is the draft object itself, not a copy.
        Result = _draft;
        Close();
    }

    /// <summary>
    /// Leaves Result unset, although the instant checkbox handlers may already have written to
    /// _draft and to the window's properties.
    /// </summary>
    void OnCancelClicked(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Apply theme immediately and keep the draft in sync, so the choice
    /// is never lost by a later SaveFields.
    /// </summary>
    void OnDarkModeClicked(object sender, RoutedEventArgs e)
    {
        // Sets both the draft and the window property and applies the theme at once; Cancel does
        // not undo it.
        _draft.DarkMode = DarkMode = DarkModeCheck.IsChecked == true;
        App.ApplyDarkMode(DarkMode);
    }

    /// <summary>As <see cref="OnDarkModeClicked"/>, and the same reason.</summary>
    /// <param name="sender">The checkbox.</param>
    /// <param name="e">The route event arguments.</param>
    void OnAllAddressesClicked(object sender, RoutedEventArgs e)
    {
        ShowAllAddresses = _draft.ShowAllAddresses = AllAddressesCheck.IsChecked == true;
    }

    /// <summary>As <see cref="OnDarkModeClicked"/>, and the same reason.</summary>
    /// <param name="sender">The checkbox.</param>
    /// <param name="e">The route event arguments.</param>
    void OnCheckForUpdatesClicked(object sender, RoutedEventArgs e)
    {
        CheckForUpdates = _draft.CheckForUpdates = CheckForUpdatesCheck.IsChecked == true;
    }

    /// <summary>
    /// On-demand name import button: runs the host's import, with the button
    /// disabled until it finishes.
    /// </summary>
    /// <param name="sender">The button.</param>
    /// <param name="e">The route event arguments.</param>
    async void OnImportNamesClicked(object sender, RoutedEventArgs e)
    {
        // Without an import callback the button does nothing.
        if (_importNames is null)
            return;
        // Disabled during the await so a second import cannot start; the finally block re-enables
        // it even if the import throws.
        ImportNamesButton.IsEnabled = false;
        try
        {
            await _importNames(this);
        }
        finally
        {
            ImportNamesButton.IsEnabled = true;
        }
    }

    void OnSourceChanged(object? sender, RoutedEventArgs e)
    {
        UpdateSourcePanels();
        // Passing false lists SDRplay devices only if none are held, in case the new source makes
        // it the listing radio.
        ListSdrPlay(false);
    }

    void OnSoundCardRadioChanged(object? sender, RoutedEventArgs e) => UpdateSoundCardRadio();

    /// <summary>
    /// Two-pass scanning is offered only when the VHF radio is not selected.
    /// </summary>
    void UpdateSoundCardRadio()
    {
        // A null checked state counts as not VHF, so two-pass stays enabled.
        AudioTwoPassCheck.IsEnabled = RadioVhf.IsChecked != true;
    }

    void UpdateSourcePanels()
    {
        var agg = AggregatorSource.IsChecked == true;
        var sdr = SdrSource.IsChecked == true;
        var sd9 = Sd9Source.IsChecked == true;
        // Decoder is the fallback whenever none of the other three is checked, including when
        // nothing is checked.
        var decoder = !agg && !sdr && !sd9;
        DecoderFields.IsVisible = decoder;
        SdrFields.IsVisible = sdr;
        AggregatorFields.IsVisible = agg;
        Sd9Fields.IsVisible = Sd9RecordingFields.IsVisible = sd9;
        SdrRecordingFields.IsVisible = sdr;
        // The archive folder belongs to paths where the app owns the audio.
        LocalArchiveFields.IsVisible = decoder || sdr;
        AggregatorRecordingNote.IsVisible = agg;
        ArchiveEstimate.IsVisible = sdr;
        // Called here because the estimate's visibility may just have changed.
        UpdateArchiveEstimate();
        UpdateSdrInputFields();
    }

    void OnAddSd9SiteClicked(object? sender, RoutedEventArgs e)
    {
        // A new site binds to every IPv4 address and is selected so it can be edited at once.
        var site = new Sd9SiteSettings { BindAddress = "0.0.0.0" };
        _sd9Sites.Add(site);
        Sd9SiteGrid.SelectedItem = site;
    }

    void OnRemoveSd9SiteClicked(object? sender, RoutedEventArgs e)
    {
        if (Sd9SiteGrid.SelectedItem is not Sd9SiteSettings site)
            return;
        // Cancelling first stops a pending cell edit from being committed to a row that is being
        // removed.
        Sd9SiteGrid.CancelEdit();
        _sd9Sites.Remove(site);
    }

    // ---- sound-card device list ----------------------------------------------
    void SetDevices(List<string> names, string selected)
    {
        // Merge combines the found names with the saved name and returns both the list and the
        // item to select.
        var (list, sel) = DeviceChoice.Merge(names, selected);
        DeviceList.ItemsSource = list;
        DeviceList.SelectedItem = sel;
    }

    // ---- SDR input -------------------------------------------------------------

    SdrRadio SelectedRadio
    {
        get
        {
            var i = SdrRadioList.SelectedIndex;
            // A missing or out-of-range selection falls back to RtlSdr; otherwise the index is
            // cast straight to the enum.
            return i < 0 || i > SdrSettings.RadioLabels.Count - 1 ? SdrRadio.RtlSdr : (SdrRadio)i;
        }
    }

    /// <summary>Radio family changed: rebuild the device list for it.</summary>
    /// <param name="sender">The radio list.</param>
    /// <param name="e">The selection change.</param>
    void OnSdrRadioChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection can change while the controls are still being created, before these named
        // controls exist.
        if (SdrRtlGainFields is null || SdrDeviceList is null)
            return;
        // A user change drops the bound device so a stale serial can't stick.
        var userChange = !_updatingSdrList && e.RemovedItems.Count > 0;
        if (userChange)
        {
            _sdrSerial = "";
            _sdrIndex = null;
            SdrRadioHelp.IsVisible = false;
        }
        SetSdrDevices(_sdrHeld);
        UpdateSdrInputFields();
        // After a user switch the SDRplay list is requested again even if devices are held.
        ListSdrPlay(userChange);
    }

    /// <summary>
    /// When SDRplay is the listing radio, ask for its devices unless some are
    /// already held.
    /// </summary>
    /// <param name="always">Ask again even if one is already held.</param>
    void ListSdrPlay(bool always)
    {
        if (SdrSettings.ListingRadio(SelectedSource, SelectedRadio) != "sdrplay")
            return;
        // With always false, a request is made only when no SDRplay device is held yet.
        if (always || !_sdrHeld.Any(d => d.Radio == "sdrplay"))
            RefreshFor("sdrplay");
    }

    // Merge the held list, the bound device, and the selected source radio.
    void SetSdrDevices(IReadOnlyList<SdrDeviceMessage> inventory)
    {
        var radio = SdrSettings.RadioKey(SelectedRadio);
        var (devices, selected) = SdrDeviceChoice.Merge(inventory, _sdrSerial, _sdrIndex, radio);
        var items = devices.Select(d =>
        {
            // The index is shown when the selected device is bound by index alone, with no serial
            // saved, or when NeedsIndex requires it for this device among the others.
            var needsIndex = (ReferenceEquals(d, selected) && string.IsNullOrWhiteSpace(_sdrSerial) && _sdrIndex is not null)
                || SdrDeviceChoice.NeedsIndex(devices, d, radio);
            var rest = (d.Manufacturer + " " + d.Product).Trim();
            // For example "Name · serial none · Maker Product", with " · index 2" added below when
            // the index is needed and not negative.
            var label = d.Name + " · serial " + (d.Serial.Length > 0 ? d.Serial : "none") + (rest.Length > 0 ? " · " + rest : "");
            if (needsIndex && d.Index >= 0)
                label += $" · index {d.Index}";
            return new SdrListItem(d, label.Trim(), needsIndex);
        }).ToArray();
        // The flag lets selection handlers tell this rebuild from a user pick; the finally block
        // clears it even if binding throws.
        _updatingSdrList = true;
        try
        {
            SdrDeviceList.ItemsSource = items;
            // The match is by reference to the device Merge chose; if nothing matches, nothing is
            // selected.
            SdrDeviceList.SelectedItem = items.FirstOrDefault(x => ReferenceEquals(x.Device, selected));
        }
        finally
        {
            _updatingSdrList = false;
        }
    }
}
