/*
 * The desktop window's jobs under Avalonia's headless platform: Auto-Start and Start/Stop Feed on a
 * sound card heard by the stand-in decoder (status bar, chips, channel card, Addresses tab), the
 * start's update state, closing while feeding, Settings, a name typed in the Addresses grid, and the
 * Log tab's copy; and the rules the window applies: what Auto-Start needs, read-only Settings
 * while feeding, a second copy's window. Program.Folder is the program's folder, so each test
 * points the app's base directory at a temp folder holding the stand-in decoder. These tests change
 * process-wide state (that folder, Program's start state, the decoder's input variable), so their
 * collection runs alone.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.VisualTree;
using CYDELIN.Feeder.Core;
using Xunit;

namespace CYDELIN.Feeder.Tests;

/// <summary>
/// The empty class only carries the collection attribute. Its name must match the string given to
/// the Collection attribute on WindowTests, so renaming either one separates the tests from this
/// definition.
/// </summary>
[CollectionDefinition(nameof(WindowTests), DisableParallelization = true)]
public sealed class WindowCollection;

[Collection(nameof(WindowTests))]
public sealed class WindowTests : IDisposable
{
    /// <summary>
    /// Written alternately into the sound card's input file below. Odd lines get the first value
    /// and even lines the second.
    /// </summary>
    const string Good1 = "01180253E410203040502966";
    const string Good2 = "0718028A321122334455B28B";

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and the
    /// constructor and Dispose run around every test.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("window-tests-").FullName;
    /// <summary>
    /// Kept so Dispose can restore the process-wide base directory. It is null if none was set.
    /// </summary>
    readonly object? _baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
    // A destination that takes the feed and never answers.
    readonly UdpClient _router = new(new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// Every window opened through Open, so Run can close the ones still visible when a test ends.
    /// </summary>
    readonly List<MainWindow> _windows = [];

    public WindowTests()
    {
        // The link uses only the decoder's file name, so the app finds it directly in the temp
        // folder that becomes its base directory.
        File.CreateSymbolicLink(Path.Combine(_folder, Path.GetFileName(GatedDecoder.DefaultPath)), GatedDecoder.DefaultPath);
        // A trailing separator is added because AppContext.BaseDirectory normally ends with one.
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", _folder + Path.DirectorySeparatorChar);
        var audio = Directory.CreateDirectory(Path.Combine(_folder, "heard", "audio")).FullName;
        // Writes 150 lines with times at 0.2 s steps: i=1 gives "0.2" with Good1, i=2 gives "0.4"
        // with Good2, and i=150 gives "30.0". The file name matches the default device "Line In"
        // used by Settings.
        File.WriteAllLines(Path.Combine(audio, "Line In.txt"),
            Enumerable.Range(1, 150).Select(i => $"{i * 0.2:0.0} {(i % 2 == 0 ? Good2 : Good1)}"));
        // Points at the "heard" folder, not at its "audio" subfolder. Dispose clears it again.
        Environment.SetEnvironmentVariable("CYDELIN_DECODER_INPUT", Path.Combine(_folder, "heard"));
    }

    public void Dispose()
    {
        (Start("Instance", null) as IDisposable)?.Dispose();
        Start("Resume", false);
        Start("AfterUpdate", null);
        Start("UpdateNote", null);
        Environment.SetEnvironmentVariable("CYDELIN_DECODER_INPUT", null);
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", _baseDirectory);
        _router.Dispose();
        // A folder that cannot be deleted, for example because a file is still open, is left
        // behind rather than failing the test.
        try { Directory.Delete(_folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Sets one of Program's start properties, returning the old value.</summary>
    static object? Start(string name, object? value)
    {
        // Finds public and non-public statics. A wrong name leaves null, so GetValue then throws
        // NullReferenceException.
        var property = typeof(Program).GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!;
        var old = property.GetValue(null);
        property.SetValue(null, value);
        return old;
    }

    /// <summary>
    /// The $$ raw string uses {{ }} for holes, so single braces stay literal JSON. `more` is
    /// inserted just before Destinations and must end with a comma, for example
    /// "\"ShowAllAddresses\":true,". The port is the one the OS gave the router when it bound to
    /// port 0.
    /// </summary>
    void Settings(bool autoStart, string device = "Line In", string more = "") =>
        File.WriteAllText(Path.Combine(_folder, CydelinFeederConfig.FileName),
            $$"""{"Source":0,"DeviceName":"{{device}}","AutoStart":{{(autoStart ? "true" : "false")}},"CheckForUpdates":false,{{more}}"Destinations":[{"Host":"127.0.0.1","Port":{{((IPEndPoint)_router.Client.LocalEndPoint!).Port}},"Id":"T1"}]}""");

    /// <summary>Opens the main window; an owner holds the folder's instance lock, as Program
    /// takes it.</summary>
    MainWindow Open(bool owner = true)
    {
        // Without an owner no lock is taken here, so the window sees whatever Instance already
        // holds.
        if (owner) Start("Instance", InstanceLock.TryAcquire(_folder));
        var window = new MainWindow();
        _windows.Add(window);
        // Run closes only visible windows, so a window that is never shown is never closed by it.
        window.Show();
        return window;
    }

    /// <summary>
    /// The '!' hides a missing name, which then fails at the first member access.
    /// </summary>
    static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    static string[] Log(MainWindow window) => [.. Named<ListBox>(window, "LogList").Items.OfType<LogRow>().Select(r => r.Text)];

    /// <summary>
    /// Feeding is judged by the exact caption, including the symbol and two spaces. Changing the
    /// caption breaks every wait that uses this.
    /// </summary>
    static bool Feeding(MainWindow window) => (string?)Named<Button>(window, "StartStop").Content == "⏸  Stop Feed";

    /// <summary>
    /// Raising the routed event runs the Click handlers without any simulated pointer input.
    /// </summary>
    static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Runs a test, then closes its windows, which stops any feed and its decoder.</summary>
    async Task Run(Func<Task> test)
    {
        // The finally block runs even when an assertion fails, so feeds and decoders started by a
        // failed test are still stopped.
        try { await test(); }
        finally
        {
            foreach (var window in _windows.Where(w => w.IsVisible))
            {
                var closed = false;
                // Subscribed before Close so that a synchronous Closed is not missed.
                window.Closed += (_, _) => closed = true;
                window.Close();
                // Waits up to 100 × 100 ms, about 10 s, then moves on silently if the window has
                // not closed.
                for (var i = 0; i < 100 && !closed; i++) await Task.Delay(100);
            }
        }
    }

    static async Task Until(Func<bool> done, string what)
    {
        // Polls up to 150 times at 100 ms, about 15 s. The last call to done after the loop
        // decides the assertion, so a lambda with side effects, such as the one capturing the
        // decoder line, runs once more.
        for (var i = 0; i < 150 && !done(); i++) await Task.Delay(100);
        Assert.True(done(), "Waited in vain for " + what);
    }

    [AvaloniaFact]
    public Task AutoStartFeedsTheSoundCardAndStopFeedStopsIt() => Run(async () =>
    {
        Settings(autoStart: true);
        var window = Open();
        // The device listing at open no longer hides Auto-Start's start.
        await Until(() => Feeding(window), "Auto-Start");
        var counters = Named<TextBlock>(window, "Counters");
        // The trailing space matters: "In 0 " is excluded, but "In 10 …" still passes, so at least
        // one packet has been counted.
        await Until(() => counters.Text!.StartsWith("In ") && !counters.Text.StartsWith("In 0 "), "packets counted");
        Assert.Equal("Decoder: Running", Named<TextBlock>(window, "SourceStatus").Text);
        var chips = Named<ItemsControl>(window, "MonitoringChips");
        await Until(() => chips.GetVisualDescendants().OfType<Border>().Any(b => b.Classes.Contains("channelChip") && b.Classes.Contains("active")), "an active chip");
        // Read once, after the waits above, so the card already shows a receiving channel.
        var card = Named<StackPanel>(window, "ChannelCards").GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Sound Card — Line In", card);
        Assert.Contains("Currently receiving", card);
        var grid = Named<DataGrid>(window, "AddressGrid");
        await Until(() => grid.ItemsSource!.OfType<AddressRow>().Any(r => r.Packets > 0), "a sender");

        Click(Named<Button>(window, "StartStop"));
        await Until(() => !Feeding(window), "Stop Feed");
        Assert.Equal("Idle", Named<TextBlock>(window, "PitchStatus").Text);
        Assert.Contains("Stopped.", Log(window));
    });

    [AvaloniaFact]
    public Task AnUpdatedStartShowsItsNoteResumesTheFeedAndClosingStopsTheDecoder() => Run(async () =>
    {
        Settings(autoStart: false);
        // Set before Open, because the log lines are checked right after Open without waiting.
        Start("AfterUpdate", "1.0.0");
        Start("UpdateNote", "A note from the update step.");
        Start("Resume", true);
        var window = Open();
        Assert.Contains(Log(window), l => l.StartsWith("CYDELIN Feeder was updated from 1.0.0 to ", StringComparison.Ordinal));
        Assert.Contains("A note from the update step.", Log(window));
        await Until(() => Feeding(window), "the resumed feed");
        var started = "";
        // The lambda stores the matched line. For "Decoder started (process 1234)", splitting on
        // "process " and then on ')' yields "1234".
        await Until(() => (started = Log(window).FirstOrDefault(l => l.StartsWith("Decoder started (process ", StringComparison.Ordinal)) ?? "") != "", "the decoder");
        // GetProcessById throws if the process has already exited. The using statement disposes
        // only the handle.
        using var decoder = System.Diagnostics.Process.GetProcessById(int.Parse(started.Split("process ")[1].Split(')')[0]));

        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Close();
        await Until(() => closed, "the window to close");
        // WaitForExit returns false if the decoder is still running after 5 s.
        Assert.True(decoder.WaitForExit(5000));
        // Single() fails if the logs folder holds no file or more than one.
        Assert.Contains("Stopping before closing.", File.ReadAllText(Directory.GetFiles(Path.Combine(_folder, "logs")).Single()));
    });

    [AvaloniaFact]
    public Task AutoStartNeedsTheFolderAndSettingsThatPass() => Run(async () =>
    {
        // A second copy in the folder: it cannot start or change settings.
        Settings(autoStart: true);
        // Opened without the lock while the settings ask for Auto-Start, so both buttons must stay
        // disabled anyway.
        var second = Open(owner: false);
        Assert.False(Named<Button>(second, "StartStop").IsEnabled);
        Assert.False(Named<Button>(second, "SettingsButton").IsEnabled);
        second.Close();

        // Settings that fail validation keep Auto-Start quiet; Start Feed then names the problem.
        Settings(autoStart: true, device: "");
        var window = Open();
        // A fixed wait, since the test checks that nothing happens and there is no event to wait
        // for.
        await Task.Delay(1500);
        Assert.False(Feeding(window));
        Assert.DoesNotContain("Choose the input device for the decoder.", Log(window));
        Click(Named<Button>(window, "StartStop"));
        await Until(() => Log(window).Contains("Choose the input device for the decoder."), "the problem");
        Assert.False(Feeding(window));
    });

    [AvaloniaFact]
    public Task SettingsKeepABadValueOpenSaveOnOkAndAreReadOnlyWhileFeeding() => Run(async () =>
    {
        Settings(autoStart: false);
        var window = Open();
        // Settings wait for the device listing at open.
        await Until(() => Log(window).Contains("Found 1 audio device."), "the device listing");
        Click(Named<Button>(window, "SettingsButton"));
        await Until(() => window.OwnedWindows.OfType<SettingsWindow>().Any(), "the dialog");
        var dialog = window.OwnedWindows.OfType<SettingsWindow>().Single();
        var aggregator = Named<RadioButton>(dialog, "AggregatorSource");
        // Both the property and the Click event are set, so a handler listening to either sees the
        // change.
        aggregator.IsChecked = true;
        Click(aggregator);
        Click(Named<Button>(dialog, "OkButton"));
        // With no host the dialog shows the error and stays open.
        Assert.Equal("Enter the aggregator host.", Named<TextBlock>(dialog, "ValidationError").Text);
        Assert.True(dialog.IsVisible);
        var dark = Named<CheckBox>(dialog, "DarkModeCheck");
        dark.IsChecked = true;
        Click(dark);
        // The theme changes as soon as the box is ticked, before OK.
        Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
        Named<TextBox>(dialog, "SourceHost").Text = "127.0.0.1";
        Click(Named<Button>(dialog, "OkButton"));
        await Until(() => !window.OwnedWindows.Any(), "the dialog to close");
        // The saved file uses a space after the colon, unlike the compact text written by
        // Settings, so this only passes once the app has rewritten it.
        await Until(() => File.ReadAllText(Path.Combine(_folder, CydelinFeederConfig.FileName)).Contains("\"Source\": 1"), "the saved settings");
        Assert.Contains("\"DarkMode\": true", File.ReadAllText(Path.Combine(_folder, CydelinFeederConfig.FileName)));
        // Application is process-wide, so the theme is reset for the tests that follow.
        App.ApplyDarkMode(null);

        // While the feed runs the dialog only shows.
        Click(Named<Button>(window, "StartStop"));
        await Until(() => Feeding(window), "the aggregator feed");
        Click(Named<Button>(window, "SettingsButton"));
        await Until(() => window.OwnedWindows.OfType<SettingsWindow>().Any(), "the dialog");
        dialog = window.OwnedWindows.OfType<SettingsWindow>().Single();
        Assert.False(Named<Button>(dialog, "OkButton").IsVisible);
        Assert.False(Named<StackPanel>(dialog, "SourcePanel").IsEnabled);
        dialog.Close();
    });

    [AvaloniaFact]
    public Task ANameTypedInTheGridIsSavedAndTheLogCopiesItsSelection() => Run(async () =>
    {
        Settings(autoStart: false, more: "\"ShowAllAddresses\":true,");
        // One address with an empty name and an empty last-heard value, below the header line.
        File.WriteAllText(Path.Combine(_folder, AddressBook.FileName), "Address,Name,Last Heard\n1.234.56,,\n");
        var window = Open();
        var grid = Named<DataGrid>(window, "AddressGrid");
        grid.SelectedItem = grid.ItemsSource!.OfType<AddressRow>().Single();
        // Column 1 follows the header order Address, Name. The delays give selection and layout
        // time to settle before editing.
        grid.CurrentColumn = grid.Columns[1];
        await Task.Delay(200);
        Assert.True(grid.BeginEdit());
        await Task.Delay(200);
        // While the edit is open, the edited cell's box is the grid's only TextBox.
        grid.GetVisualDescendants().OfType<TextBox>().Single().Text = "North Siding";
        Assert.True(grid.CommitEdit());
        // Checked without waiting, so the file must already be written when CommitEdit returns.
        Assert.Contains("1.234.56,North Siding", File.ReadAllText(Path.Combine(_folder, AddressBook.FileName)));

        var log = Named<ListBox>(window, "LogList");
        var rows = log.Items.OfType<LogRow>().ToList();
        Assert.True(rows.Count >= 2);
        log.SelectedItems!.Add(rows[1]);
        // Added in reverse order, yet the copy expected below lists rows[0] first. The copy
        // follows the list order, not the order of selection.
        log.SelectedItems.Add(rows[0]);
        log.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.C, KeyModifiers = KeyModifiers.Control });
        await Task.Delay(200);
        var copied = await window.Clipboard!.TryGetTextAsync();
        // Each line is the time, two spaces and the text, joined by Environment.NewLine with no
        // trailing newline.
        Assert.Equal($"{rows[0].Time}  {rows[0].Text}{Environment.NewLine}{rows[1].Time}  {rows[1].Text}", copied);
    });
}
