/*
 * Builds a settings dialog that edits a draft of the feeder configuration. The constructor loads
 * the controls, keeps two separate results of FeederService.CommittedCopy (one for editing and one
 * held aside), stores the optional device-refresh and name-import callbacks, and then fills the
 * fields from the config and an optional decoder inventory. When the dialog is not editable, the
 * source, destination and recording panels are disabled and OK is hidden, leaving a Close button.
 * Helper properties turn the radio buttons into source and side values, and helper methods list
 * the channel checkboxes and destination rows in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CYDELIN.Feeder.Core;

namespace CYDELIN.Feeder;

/// <summary>
/// Edits a draft copy of the feeder settings. The draft is applied by the caller
/// only when <see cref="Result"/> is non-null (i.e. the user saved), so a
/// cancelled dialog leaves the running configuration untouched.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly CydelinFeederConfig _draft;
    private ObservableCollection<Sd9SiteSettings> _sd9Sites = new();
    private readonly Func<string, Task<DecoderInventory>>? _refresh;
    private readonly Func<Window, Task>? _importNames;
    private int? _sdrIndex;
    private string _sdrSerial = "";
    private IReadOnlyList<SdrDeviceMessage> _sdrHeld = Array.Empty<SdrDeviceMessage>();
    private readonly CydelinFeederConfig _saved;
    // True while lists are being filled, so the programmatic selections don't re-trigger a refresh.
    private bool _updatingSdrList;
    private bool _refreshing;
    private Action? _refreshPending;

    public CydelinFeederConfig? Result { get; private set; }

    /// <summary>When set, the saved dark-mode preference changed; the caller applies it immediately.</summary>
    public bool? DarkMode { get; private set; }

    public bool? ShowAllAddresses { get; private set; }

    public bool? CheckForUpdates { get; private set; }

    /// <summary>
    /// Uses a blank config, no inventory, editable mode and no callbacks, so both refresh buttons
    /// start disabled.
    /// </summary>
    public SettingsWindow() : this(new CydelinFeederConfig(), null, true, null, null) { }

    public SettingsWindow(CydelinFeederConfig cfg, DecoderInventory? inventory, bool editable,
        Func<string, Task<DecoderInventory>>? refresh, Func<Window, Task>? importNames)
    {
        // Must run first, because the named controls used in the lines below are created here.
        InitializeComponent();
        SdrDeviceList.ItemTemplate = SdrListItemTemplate;
        _draft = FeederService.CommittedCopy(cfg);
        _saved = FeederService.CommittedCopy(cfg);
        _refresh = refresh;
        _importNames = importNames;
        // Refreshing needs both an editable dialog and a refresh callback; if either is missing,
        // both refresh buttons are disabled.
        RefreshDevices.IsEnabled = RefreshSdrDevices.IsEnabled = editable && refresh != null;
        LoadFields(inventory);
        ImportNamesButton.IsEnabled = importNames != null;

        if (!editable)
        {
            // While the feeder runs, source, destinations, recording and auto-start are read-only.
            SourcePanel.IsEnabled = DestinationsPanel.IsEnabled = RecordingPanel.IsEnabled = false;
            AutoStartCheck.IsEnabled = false;
            ValidationError.Text = "Stop CYDELIN Feeder to change settings; Dark Mode, Show All Addresses and Import Names work while it runs.";
            ValidationError.Classes.Add("note");
            OkButton.IsVisible = false;
            CancelButton.Content = "Close";
        }
    }

    /// <summary>Radio-chosen source. A fresh window (cfg unset) defaults to Decoder.</summary>
    private SourceKind SelectedSource =>
        AggregatorSource.IsChecked == true ? SourceKind.Aggregator
        : SdrSource.IsChecked == true ? SourceKind.Sdr
        : Sd9Source.IsChecked == true ? SourceKind.Sd9Genisys
        : SourceKind.Decoder;

    /// <summary>
    /// When no side radio is checked, this falls back to Bcp, just as the source falls back to
    /// Decoder.
    /// </summary>
    private SdrSide SelectedSide =>
        McpSide.IsChecked == true ? SdrSide.Mcp
        : ABlockBcpSide.IsChecked == true ? SdrSide.ABlockBcp
        : ABlockMcpSide.IsChecked == true ? SdrSide.ABlockMcp
        : SdrSide.Bcp;

    /// <summary>
    /// Index 0 holds Channel1, so array position n maps to channel n+1.
    /// </summary>
    private CheckBox[] ChannelBoxes() =>
        new[] { Channel1, Channel2, Channel3, Channel4, Channel5, Channel6, Channel7, Channel8, Channel9, Channel10 };

    /// <summary>
    /// Holds three fixed rows; element 0 is the first destination's host, port and id controls.
    /// </summary>
    private (TextBox Host, NumericUpDown Port, TextBox ChannelId)[] DestRows() => new[]
    {
        (Dest1Host, Dest1Port, Dest1Id),
        (Dest2Host, Dest2Port, Dest2Id),
        (Dest3Host, Dest3Port, Dest3Id),
    };
}
