/*
 * Builds the main window's whole control tree in code: window size and icon, class-based styles, a
 * toolbar, an update notice, a monitored-channel row, a status bar and three tabs for addresses,
 * the log and decoder health. Populate does all of it in one pass. Every control that other code
 * must reach later gets a name and is registered in one NameScope, which is attached to the window
 * and completed as the last step. Buttons and the log's Copy item are wired to handler methods of
 * this partial class. Chip and log-row visuals come from BuildChipPanel, BuildChipBorder and
 * BuildLogPanel, which receive the same service provider.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using CYDELIN.Feeder.Core;

namespace CYDELIN.Feeder;

public partial class MainWindow : Window
{
    /// <summary>
    /// Avalonia reads a comma-separated FontFamily as a fallback list and uses the first font that
    /// is installed, so the status bar, log and counters stay monospaced on systems that lack the
    /// first name.
    /// </summary>
    private const string MonoFontNames = "Cascadia Mono,Consolas,Courier New";

    /// <summary>
    /// Sets the Grid attached row and column and hands the same control back, so a control can be
    /// placed inline inside a collection initializer, as the Decoder overview grid does for all
    /// eleven rows.
    /// </summary>
    private static T At<T>(T control, int row, int column) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// Must run once per window, and all Register calls must happen before nameScope.Complete at
    /// the end, because a completed scope refuses new names. The service provider is not used here;
    /// it is only passed to the chip and log-row builders.
    /// </summary>
    private static void Populate(IServiceProvider serviceProvider, MainWindow window)
    {
        var nameScope = new NameScope();

        // Registers a control under its own Name and returns it, so construction and registration
        // fit in one expression. Name must be set in the object initializer, because a null name
        // reaches NameScope.Register. A name already registered to a different element makes
        // Register throw.
        T Register<T>(T element) where T : StyledElement
        {
            nameScope.Register(element.Name!, element);
            return element;
        }

        window.Title = "CYDELIN Feeder";
        // The icon comes from an avares resource embedded in the assembly; AssetLoader.Open throws
        // if that path is not present, which would stop the window from being built.
        window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://CYDELIN.Feeder/Assets/AppLogo.png")));
        window.Width = 900;
        window.Height = 670;
        // The minimum size keeps the toolbar, the three status bar columns and the Decoder
        // overview from collapsing when the window is shrunk.
        window.MinWidth = 720;
        window.MinHeight = 520;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Window-level styles apply to every matching descendant by class, so the elements below
        // only list class names, such as "card" or "rowLabel", instead of setting these properties
        // one by one.
        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("cardTitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
            },
        });
        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("rowLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText")),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 12, 4)),
            },
        });
        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("rowValue"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4)),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            },
        });
        // Brush colours are ARGB with alpha in the high byte, so the low-alpha values used for
        // cards and chips let the theme background show through.
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x14808080)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Decorator.PaddingProperty, new Thickness(14)),
            },
        });
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("active"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF2E7D32)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            },
        });
        // Targets the ContentPresenter inside the Button's template rather than the Button itself.
        // In the Fluent template the hover brush is set on that presenter, so setting only the
        // Button's Background would let the default hover colour replace the green while the
        // pointer is over an active button.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("active").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF388E3C)),
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            },
        });
        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("toneMuted"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedText")) },
        });
        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("toneGood"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("GoodText")) },
        });
        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("toneWarn"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningText")) },
        });
        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("toneFault"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ErrorText")) },
        });
        // The base reception dot is red, the "quiet" and "active" classes override its fill, and a
        // dot with neither class stays red. If both classes were present, the later "active" style
        // would win, because later styles of equal weight override earlier ones.
        window.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("reception"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 10d),
                new Setter(Layoutable.HeightProperty, 10d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFFE74C3C)),
            },
        });
        window.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("reception").Class("quiet"))
        {
            Setters = { new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFFF1C40F)) },
        });
        window.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("reception").Class("active"))
        {
            Setters = { new Setter(Shape.FillProperty, new ImmutableSolidColorBrush(0xFF27AE60)) },
        });
        // Channel chips get a neutral grey border and fill unless one of the "active", "quiet" or
        // "never" classes below recolours them.
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("channelChip"))
        {
            Setters =
            {
                new Setter(Decorator.PaddingProperty, new Thickness(6, 1, 6, 1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(3)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF888888)),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x22808080)),
            },
        });
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("channelChip").Class("active"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF27AE60)),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x4027AE60)),
            },
        });
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("channelChip").Class("quiet"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFF1C40F)),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x40F1C40F)),
            },
        });
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("channelChip").Class("never"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFE74C3C)),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x40E74C3C)),
            },
        });
        // "parked" sets only Opacity, so it combines with any of the colour states instead of
        // replacing them.
        window.Styles.Add(new Style(x => x.OfType<Border>().Class("channelChip").Class("parked"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.45) },
        });
        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("logTimestamp"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF888888)) },
        });
        window.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("warning"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningText")) },
        });
        // Applies only to items inside the ListBox named "LogList", so renaming that control
        // breaks this selector. The smaller padding and zero MinHeight pack log lines closer than
        // default list items.
        window.Styles.Add(new Style(x => x.OfType<ListBox>().Name("LogList").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 1, 8, 1)),
                new Setter(Layoutable.MinHeightProperty, 0d),
            },
        });

        // DockPanel lays children out in the order they are added. The toolbar (top), the status
        // bar (bottom), the update row (top) and the monitoring row (top) claim their edges first,
        // which puts the update row under the toolbar and the monitoring row under that. The tabs,
        // added last, fill what remains because LastChildFill is true.
        var root = new DockPanel { LastChildFill = true };
        window.Content = root;

        // Toolbar
        var startStop = Register(new Button { Name = "StartStop", Content = "▶  Start Feed", MinWidth = 120 });
        startStop.Click += window.OnStartStopClicked;

        var settingsButton = Register(new Button { Name = "SettingsButton", Content = "Settings" });
        settingsButton.Click += window.OnSettingsClicked;
        // The tip says settings cannot be changed while the feed runs; that rule is kept by
        // OnSettingsClicked, not by anything in this method.
        ToolTip.SetTip(settingsButton, "Source, destinations, recording and Auto-Start. While the feed runs they can be read, not changed.");

        var tuneButton = Register(new Button { Name = "TuneButton", Content = "Tune" });
        tuneButton.Click += window.OnTuneClicked;

        var toolbar = new Border
        {
            Padding = new Thickness(8),
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = new ImmutableSolidColorBrush(0xFF888888),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { startStop, settingsButton, tuneButton },
            },
        };
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        // Status bar
        var sourceStatus = Register(new TextBlock
        {
            Name = "SourceStatus",
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily(MonoFontNames),
            FontSize = 12,
            IsVisible = false,
        });
        // SourceStatus starts hidden, so its Auto column has zero width until it is shown;
        // PitchStatus in the star column then takes all the width the counters leave.
        Grid.SetColumn(sourceStatus, 0);

        // This element sits in the star column and trims with an ellipsis, so a long status line
        // is cut off instead of pushing the counters out of view.
        var pitchStatus = Register(new TextBlock
        {
            Name = "PitchStatus",
            Classes = { "toneMuted" },
            Text = "Idle",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontFamily = new FontFamily(MonoFontNames),
            FontSize = 12,
        });
        Grid.SetColumn(pitchStatus, 1);

        var counters = Register(new TextBlock
        {
            Name = "Counters",
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Text = "In 0 · Out 0",
            FontFamily = new FontFamily(MonoFontNames),
            FontSize = 12,
        });
        Grid.SetColumn(counters, 2);
        // Binding Foreground to the resource observable follows later changes to the "MutedText"
        // resource, the same effect the tone classes get through DynamicResourceExtension.
        counters.Bind(TextBlock.ForegroundProperty, counters.GetResourceObservable("MutedText"));
        ToolTip.SetTip(counters, "In = packets the source gave. Out = packets to pitch. WIUs = wayside addresses heard in the last minute with a packet passed, counted as PTC.Pitch.NET counts them. The Decoder tab's Overview has the rest: sent, filtered and the site rules.");

        var statusBar = new Border
        {
            Padding = new Thickness(8, 6, 8, 6),
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = new ImmutableSolidColorBrush(0xFF888888),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { sourceStatus, pitchStatus, counters },
            },
        };
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);

        // Update notice
        var updateInstall = Register(new Button { Name = "UpdateInstallButton", Content = "Install and Restart" });
        updateInstall.Click += window.OnUpdateInstallClicked;
        // The tip only describes what OnUpdateInstallClicked is meant to do; the update, restart
        // and resume steps are all in that handler.
        ToolTip.SetTip(updateInstall, "Downloads the release, stops the feed, replaces the program's files and starts CYDELIN Feeder again; a feed that was running resumes. Settings, logs and site memory are not touched.");

        var updateLater = Register(new Button { Name = "UpdateLaterButton", Content = "Later" });
        updateLater.Click += window.OnUpdateLaterClicked;
        ToolTip.SetTip(updateLater, "Hides this until CYDELIN Feeder is next started or a still newer release appears.");

        var updateButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(12, 0, 0, 0),
            Children = { updateInstall, updateLater },
        };
        // Inside the update row's DockPanel the buttons are docked right and the title left. The
        // notes are added last and fill the space between them, trimming with an ellipsis when the
        // text is long.
        DockPanel.SetDock(updateButtons, Dock.Right);

        var updateTitle = Register(new TextBlock
        {
            Name = "UpdateTitle",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        });
        DockPanel.SetDock(updateTitle, Dock.Left);
        // The Polite live setting lets screen readers announce new title text without
        // interrupting; the notes get the same setting below.
        AutomationProperties.SetLiveSetting(updateTitle, AutomationLiveSetting.Polite);

        var updateNotes = Register(new TextBlock
        {
            Name = "UpdateNotes",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Opacity = 0.8,
        });
        AutomationProperties.SetLiveSetting(updateNotes, AutomationLiveSetting.Polite);

        // Starts hidden; the whole notice appears only when code elsewhere sets UpdateRow visible,
        // and it then docks under the toolbar because it is added after it.
        var updateRow = Register(new Border
        {
            Name = "UpdateRow",
            Padding = new Thickness(8, 4, 8, 4),
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = new ImmutableSolidColorBrush(0xFF888888),
            IsVisible = false,
            Child = new DockPanel { Children = { updateButtons, updateTitle, updateNotes } },
        });
        DockPanel.SetDock(updateRow, Dock.Top);
        root.Children.Add(updateRow);

        // Monitored channels
        var monitoringCaption = new TextBlock
        {
            Text = "Monitoring:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Opacity = 0.7,
        };
        DockPanel.SetDock(monitoringCaption, Dock.Left);

        // ItemsPanel and ItemTemplate are factories, so a new panel and a new chip are built for
        // each use. The data template matches only MonitoredItem items, and the builder ignores
        // the item it is given.
        var monitoringChips = Register(new ItemsControl
        {
            Name = "MonitoringChips",
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildChipPanel(serviceProvider) as Panel),
            ItemTemplate = new FuncDataTemplate<MonitoredItem>((_, _) => BuildChipBorder(serviceProvider) as Control),
        });

        // Starts hidden, like the update row, so no channel row takes space until code elsewhere
        // shows it.
        var monitoringRow = Register(new Border
        {
            Name = "MonitoringRow",
            Padding = new Thickness(8, 4, 8, 4),
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = new ImmutableSolidColorBrush(0xFF888888),
            IsVisible = false,
            Child = new DockPanel { Children = { monitoringCaption, monitoringChips } },
        });
        DockPanel.SetDock(monitoringRow, Dock.Top);
        root.Children.Add(monitoringRow);

        // Addresses tab
        var addressGrid = Register(new DataGrid
        {
            Name = "AddressGrid",
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            CanUserResizeColumns = true,
            CanUserSortColumns = true,
            AutoGenerateColumns = false,
            Columns =
            {
                new DataGridTextColumn
                {
                    // Address is read-only like every column except Name; Name is the only
                    // editable column, and its TwoWay binding writes the typed text back to the
                    // row's Name.
                    Header = "Address",
                    Binding = new ReflectionBinding("Address"),
                    SortMemberPath = "Address",
                    Width = DataGridLength.Auto,
                    IsReadOnly = true,
                },
                new DataGridTextColumn
                {
                    Header = "Name",
                    Binding = new ReflectionBinding("Name") { Mode = BindingMode.TwoWay },
                    SortMemberPath = "Name",
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                },
                new DataGridTextColumn
                {
                    Header = "Ch",
                    Binding = new ReflectionBinding("Channel"),
                    SortMemberPath = "Channel",
                    Width = DataGridLength.Auto,
                    IsReadOnly = true,
                },
                new DataGridTextColumn
                {
                    Header = "Packets",
                    Binding = new ReflectionBinding("Packets"),
                    SortMemberPath = "Packets",
                    Width = DataGridLength.Auto,
                    IsReadOnly = true,
                },
                new DataGridTextColumn
                {
                    Header = "Dropped",
                    Binding = new ReflectionBinding("Dropped"),
                    SortMemberPath = "Dropped",
                    Width = DataGridLength.Auto,
                    IsReadOnly = true,
                },
                new DataGridTextColumn
                {
                    Header = "Last Heard",
                    Binding = new ReflectionBinding("LastHeard"),
                    SortMemberPath = "LastHeardUtc",
                    Width = DataGridLength.Auto,
                    IsReadOnly = true,
                },
            },
        });

        var addressesTab = new TabItem
        {
            Header = "Addresses",
            Content = new DockPanel
            {
                Margin = new Thickness(0, 4, 0, 0),
                Children = { addressGrid },
            },
        };

        // Log tab
        var copyLogItem = new MenuItem { Header = "Copy" };
        copyLogItem.Click += window.OnCopyLogClicked;

        // Multiple selection lets the context menu's Copy act on several log lines at once through
        // OnCopyLogClicked. The ItemTemplate matches only LogRow items.
        var logList = Register(new ListBox
        {
            Name = "LogList",
            SelectionMode = SelectionMode.Multiple,
            FontFamily = new FontFamily(MonoFontNames),
            FontSize = 12,
            ItemTemplate = new FuncDataTemplate<LogRow>((_, _) => BuildLogPanel(serviceProvider) as Control),
            ContextMenu = new ContextMenu { Items = { copyLogItem } },
        });
        // With the horizontal scrollbar on Auto, long log lines scroll sideways instead of being
        // cut off.
        ScrollViewer.SetHorizontalScrollBarVisibility(logList, ScrollBarVisibility.Auto);

        var logTab = Register(new TabItem
        {
            Name = "LogTab",
            Header = "Log",
            Content = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new ImmutableSolidColorBrush(0x22808080),
                CornerRadius = new CornerRadius(4),
                Child = logList,
            },
        });

        // Decoder tab
        var overviewGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            Children =
            {
                At(Register(new TextBlock { Name = "StateLabel", Classes = { "rowLabel" }, Text = "Decoder" }), 0, 0),
                At(Register(new TextBlock { Name = "DecoderStateText", Classes = { "rowValue" }, Text = "not running" }), 0, 1),

                At(new TextBlock { Classes = { "rowLabel" }, Text = "Packets" }, 1, 0),
                At(Register(new TextBlock { Name = "PacketsText", Classes = { "rowValue" }, Text = "—" }), 1, 1),

                At(Register(new TextBlock { Name = "SiteRulesLabel", Classes = { "rowLabel" }, Text = "Site Rules", IsVisible = false }), 2, 0),
                At(Register(new TextBlock { Name = "SiteRulesText", Classes = { "rowValue" }, IsVisible = false }), 2, 1),

                At(new TextBlock { Classes = { "rowLabel" }, Text = "Destinations" }, 3, 0),
                At(Register(new TextBlock { Name = "DestinationsText", Classes = { "rowValue" }, Text = "—" }), 3, 1),

                At(Register(new TextBlock { Name = "ReceiverLabel", Classes = { "rowLabel" }, Text = "Receiver", IsVisible = false }), 4, 0),
                At(Register(new TextBlock { Name = "SdrHealthText", Classes = { "rowValue" }, IsVisible = false }), 4, 1),

                At(Register(new TextBlock { Name = "BehindHintText", Classes = { "rowValue", "warning" }, IsVisible = false }), 5, 1),

                At(Register(new TextBlock { Name = "CaptureLabel", Classes = { "rowLabel" }, Text = "Capture", IsVisible = false }), 6, 0),
                At(Register(new TextBlock { Name = "CaptureText", Classes = { "rowValue" }, Text = "—", IsVisible = false }), 6, 1),

                At(Register(new TextBlock { Name = "AudioLevelLabel", Classes = { "rowLabel" }, Text = "Audio Input", IsVisible = false }), 7, 0),
                At(Register(new TextBlock { Name = "AudioLevelText", Classes = { "rowValue" }, Text = "—", IsVisible = false }), 7, 1),

                At(Register(new TextBlock { Name = "AudioDiversityLabel", Classes = { "rowLabel" }, Text = "Extra Recovery", IsVisible = false }), 8, 0),
                At(Register(new TextBlock { Name = "AudioDiversityText", Classes = { "rowValue" }, Text = "Off", IsVisible = false }), 8, 1),

                At(Register(new TextBlock { Name = "Sd9InputLabel", Classes = { "rowLabel" }, Text = "Input", IsVisible = false }), 9, 0),
                At(Register(new TextBlock { Name = "Sd9InputText", Classes = { "rowValue" }, IsVisible = false }), 9, 1),

                At(Register(new TextBlock { Name = "AresRulesLabel", Classes = { "rowLabel" }, Text = "ARES Rules", IsVisible = false }), 10, 0),
                At(Register(new TextBlock { Name = "AresRulesText", Classes = { "rowValue" }, IsVisible = false }), 10, 1),
            },
        };

        // These tips are attached after the grid is built, by looking the elements up in the
        // scope. Find returns null for a name that was never registered, so each name here must
        // match a Register call above.
        ToolTip.SetTip(nameScope.Find<TextBlock>("PacketsText")!, "In = packets the source gave. Out = packets to pitch. Sent = packets that went to at least one destination; Resent = packets a destination took when sent again. Filtered = aggregator housekeeping that is not pitched (keepalives, status, stats), not lost packets. With IQ decoding, the FM decoder's CYDELIN packets count in In, not Out: they are logged for comparison, not sent, except FM fallback packets (ones the IQ decoder missed). Out counts IQ-mode packets before the site rules decide, so frames they drop count in Out but not Sent.");
        ToolTip.SetTip(nameScope.Find<TextBlock>("SiteRulesText")!, "IQ-mode packets held for corroboration now, and released or dropped since Start.");
        ToolTip.SetTip(nameScope.Find<TextBlock>("AudioLevelText")!, "Measured before CYDELIN Feeder's 2× conversion, since the previous report. 0 dBFS is the input's digital limit. Counts include captured audio later dropped by the queue; see Capture for gaps and losses. Audio level is not RF signal strength. Zero samples at the limits do not rule out distortion in the radio.");
        ToolTip.SetTip(nameScope.Find<TextBlock>("AresRulesText")!, "ARES frames the decoder's false-packet rules refused since its start, held now until a second transmission confirms their sender, released after one, and lost (held too long, past the cap, or at a stop).");

        // Starts hidden and sits under the overview grid inside the same card.
        var aggregatorDecoderNote = Register(new TextBlock
        {
            Name = "AggregatorDecoderNote",
            Classes = { "rowValue" },
            Margin = new Thickness(0, 4, 0, 0),
            IsVisible = false,
            Text = "The decoder runs only for a sound card, SDR or SD9 source.",
        });

        var overviewCard = Register(new Border
        {
            Name = "OverviewCard",
            Classes = { "card" },
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Classes = { "cardTitle" }, Text = "Overview" },
                    overviewGrid,
                    aggregatorDecoderNote,
                },
            },
        });

        // Starts with no children; the Decoder tab shows it directly under the overview card.
        var channelCards = Register(new StackPanel { Name = "ChannelCards", Spacing = 8 });

        var decoderTab = new TabItem
        {
            Header = "Decoder",
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new StackPanel
                {
                    Spacing = 8,
                    Margin = new Thickness(0, 4, 16, 0),
                    Children = { overviewCard, channelCards },
                },
            },
        };

        // Tabs are listed in the order they appear: Addresses, then Log, then Decoder.
        var tabs = Register(new TabControl
        {
            Name = "Tabs",
            Margin = new Thickness(8, 4, 8, 8),
            Items = { addressesTab, logTab, decoderTab },
        });
        root.Children.Add(tabs);

        // Attaching the scope to the window lets name lookups that start from the window find
        // these registered controls.
        NameScope.SetNameScope(window, nameScope);
        // Completing the scope must be the last step: any Register after this throws, and lookups
        // that were waiting for a name are resolved now.
        nameScope.Complete();
    }
}
