/*
 * Handles the settings window's radio-side events. Device-list selection stores either a serial or
 * an index, and refresh calls the injected _refresh delegate to repopulate both device lists.
 * Refreshes run one at a time, and a single _refreshPending slot holds the next one. Text, side,
 * channel and hour changes re-run the show/hide rules, channel labels and archive estimate. The
 * stored device lives in _sdrSerial/_sdrIndex and the listed radios in _sdrHeld.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using CYDELIN.Feeder.Core;

namespace CYDELIN.Feeder;

/// <summary>
/// Settings dialogue: source selection, then the fields of whichever source is chosen.
/// </summary>
public partial class SettingsWindow : Window
{
    private void OnSdrDeviceChanged(object? sender, SelectionChangedEventArgs e)
    {
        // While _updatingSdrList is set, selection changes leave the stored device untouched.
        if (_updatingSdrList) return;
        var item = SdrDeviceList.SelectedItem as SdrListItem;
        if (item is null)
        {
            _sdrSerial = "";
            _sdrIndex = null;
        }
        // The compiled-but-absent radio is unselectable, but SELECTED programmatically it enters
        // the selection: keep the stored device rather than writing its -1 index.
        else if (item.Device.Index >= 0)
        {
            // An item stores either its serial or its index, never both. The checked cast throws
            // OverflowException if the index exceeds the int range.
            _sdrSerial = item.UseIndex ? "" : item.Device.Serial;
            _sdrIndex = item.UseIndex ? checked((int)item.Device.Index) : null;
        }
    }

    private void OnRefreshDevicesClicked(object? sender, RoutedEventArgs e) =>
        RefreshFor(SdrSettings.ListingRadio(SelectedSource, SelectedRadio));

    /// <summary>
    /// One listing, for the given source's hardware. One at a time: a refresh can outlast the
    /// dialogue, so a second request while one runs is queued and started once the first ends.
    /// The buttons are disabled while one runs.
    /// </summary>
    private async void RefreshFor(string radio)
    {
        // With no listing delegate, refresh does nothing and the buttons stay as they are.
        if (_refresh is null) return;
        if (_refreshing)
        {
            // Only the latest request is kept. Three clicks during one run give a single further
            // run, for the last radio.
            _refreshPending = () => RefreshFor(radio);
            return;
        }
        _refreshing = true;
        RefreshDevices.IsEnabled = RefreshSdrDevices.IsEnabled = false;
        SdrRadioHelp.IsVisible = false;
        try
        {
            var inventory = await _refresh(radio);
            // Even on this early return, the finally block re-enables the buttons and starts any
            // queued request.
            if (inventory is null) return;
            SetDevices(inventory.Audio.Select(d => d.Name).ToList(),
                       DeviceList.SelectedItem as string ?? "");
            _sdrHeld = inventory.Sdr;
            SetSdrDevices(_sdrHeld);
            // The one refresh with an SDRplay button: report why its radio is missing, naming
            // the missing API where that is the cause.
            if (radio == "sdrplay" && SelectedRadio == SdrRadio.SdrPlay
                && !_sdrHeld.Any(d => d.Radio == "sdrplay") && inventory.Warnings.Count > 0)
            {
                SdrRadioHelp.Text = "No SDRplay radio was listed. Is it connected, and SDRplay's API 3.x "
                    + $"installed with its service running? {DecoderDevices.Unstamped(inventory.Warnings[^1])}";
                SdrRadioHelp.IsVisible = true;
            }
        }
        finally
        {
            _refreshing = false;
            RefreshDevices.IsEnabled = RefreshSdrDevices.IsEnabled = true;
            var pending = _refreshPending;
            // A queued request starts only while the window is visible; otherwise it stays stored.
            // The slot is cleared before the call so the new run can queue another.
            if (pending is not null && IsVisible)
            {
                _refreshPending = null;
                pending();
            }
        }
    }

    private void OnSdrSideChanged(object? sender, RoutedEventArgs e)
    {
        UpdateSdrFrequencies();
        UpdateArchiveEstimate();
    }

    /// <summary>
    /// Tuning preset vs recorded file: whichever has content is the one that will be used, and
    /// its fields are the ones shown — a filled frequency or file hides the channels they
    /// stand in for, so the form says which inputs count.
    /// </summary>
    private void OnSdrInputChanged(object? sender, TextChangedEventArgs e)
    {
        // Returns early while any of these controls is still null, so no field is shown or hidden
        // then.
        if (SdrReplayFields is null || SdrFrequency is null || SdrIqFile is null) return;
        UpdateSdrInputFields();
        UpdateArchiveEstimate();
    }

    /// <summary>
    /// The form's full show/hide rule — also re-run when the radio kind changes, since a file
    /// field may already hold a replayed capture that must keep its replay fields visible.
    /// </summary>
    private void UpdateSdrInputFields()
    {
        var replay = !string.IsNullOrWhiteSpace(SdrIqFile.Text);
        // A file wins over a frequency. With a frequency but no file, neither the preset nor the
        // replay fields show.
        var preset = string.IsNullOrWhiteSpace(SdrFrequency.Text) && !replay;
        SdrPresetChannelFields.IsVisible = SdrPresetSideFields.IsVisible = preset;
        SdrReplayFields.IsVisible = replay;
        // Each radio's own gain field.
        var radio = SelectedRadio;
        SdrRtlGainFields.IsVisible = radio == SdrRadio.RtlSdr;
        // HydraSDR and AirSpy share the step-gain fields, and a radio outside these cases shows no
        // gain field.
        SdrStepGainFields.IsVisible = radio is SdrRadio.HydraSdr or SdrRadio.AirSpy;
        SdrPlayGainFields.IsVisible = radio == SdrRadio.SdrPlay;
    }

    /// <summary>The estimate tracks what will be archived — hours or lanes.</summary>
    private void OnSdrChannelsChanged(object? sender, RoutedEventArgs e) => UpdateArchiveEstimate();

    private void OnArchiveHoursChanged(object? sender, NumericUpDownValueChangedEventArgs e) =>
        UpdateArchiveEstimate();

    /// <summary>
    /// The selected side's tunable frequencies, as Avalonia Grid rows/columns (height follows the count).
    /// </summary>
    private void UpdateSdrFrequencies()
    {
        var side = SelectedSide;
        var count = SdrSettings.ChannelCount(side);
        // With 8 channels, rows is 4: boxes 0–3 fill column 0 and boxes 4–7 fill column 2, both on
        // rows 0–3. With 5 channels, rows is 3: boxes 0–2 fill column 0 and boxes 3–4 fill column 2.
        var rows = (count + 1) / 2;
        var boxes = ChannelBoxes();
        for (var i = 0; i < boxes.Length; i++)
        {
            boxes[i].IsVisible = i < count;
            Grid.SetRow(boxes[i], i % rows);
            Grid.SetColumn(boxes[i], i < rows ? 0 : 2);
            if (i < count)
                boxes[i].Content = $"{i + 1} — {(SdrSettings.FrequencyHz(side, i + 1) / 1e6).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)} MHz";
        }
    }

    private void UpdateArchiveEstimate()
    {
        if (ArchiveEstimate is null || SdrFrequency is null) return;
        // A typed frequency counts as one lane whatever boxes are ticked; otherwise only ticked,
        // visible boxes count.
        var picked = !string.IsNullOrWhiteSpace(SdrFrequency.Text)
            ? 1
            : ChannelBoxes().Count(c => c.IsChecked == true && c.IsVisible);
        // An empty hours box counts as 24, and fractions are truncated.
        var hours = (int)(ArchiveHours.Value ?? 24);
        ArchiveEstimate.Text = $"Archive estimate: {SdrSettings.ArchiveMegabytes(picked, hours):N0} MB ({picked} lanes × {hours} hours)";
    }
}
