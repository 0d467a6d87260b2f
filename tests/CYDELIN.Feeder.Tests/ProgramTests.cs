/*
 * The program's start: the command-line stop request, the headless host run until its stop signal
 * as Program joins them, and the desktop main window built under Avalonia's headless platform.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using CYDELIN.Feeder.Core;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(CYDELIN.Feeder.Tests.HeadlessApp))]

namespace CYDELIN.Feeder.Tests;

/// <summary>The app under Avalonia's headless platform, for window tests.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class ProgramTests
{
    [Fact]
    public void StopWithNothingRunningReturnsOne()
    {
        Assert.Equal(1, Program.Main(["--stop"]));
    }

    /// <summary>Runs the headless host in a temp folder the way Program does: the folder's stop
    /// signal cancels the host's token.</summary>
    static async Task<int> RunHeadlessAsync(string folder, Func<Task> whileRunning)
    {
        using var stopSignal = StopSignal.Create(folder);
        using var interrupted = new CancellationTokenSource();
        _ = stopSignal.WaitAsync().ContinueWith(_ => interrupted.Cancel(), TaskScheduler.Default);
        var run = HeadlessHost.RunAsync(folder, interrupted.Token, new FeederServiceOptions { Folder = folder });
        await whileRunning();
        return await run.WaitAsync(TimeSpan.FromSeconds(20), TestContext.Current.CancellationToken);
    }

    [Fact]
    public async Task HeadlessHostRunsUntilItsStopSignal()
    {
        var folder = Directory.CreateTempSubdirectory("feeder-headless-").FullName;
        try
        {
            // An aggregator source on this machine starts without any device.
            File.WriteAllText(Path.Combine(folder, CydelinFeederConfig.FileName),
                $$"""{"Source":{{(int)SourceKind.Aggregator}},"SourceHost":"127.0.0.1"}""");
            var status = Path.Combine(folder, "status.json");
            var code = await RunHeadlessAsync(folder, async () =>
            {
                for (var i = 0; i < 100 && !(File.Exists(status) && File.ReadAllText(status).Contains("\"running\": true")); i++)
                    await Task.Delay(100, TestContext.Current.CancellationToken);
                Assert.True(StopSignal.Send(folder));
            });
            Assert.Equal(0, code);
            Assert.Contains("\"running\": false", File.ReadAllText(status));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "logs")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task HeadlessHostRefusesSettingsThatCannotStart()
    {
        var folder = Directory.CreateTempSubdirectory("feeder-headless-").FullName;
        try
        {
            // The default settings name no input device for the decoder.
            Assert.Equal(HeadlessHost.ConfigurationError, await RunHeadlessAsync(folder, () => Task.CompletedTask));
            var log = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "logs")).Single());
            Assert.Contains("Cannot start: Choose the input device for the decoder.", log);
        }
        finally { Directory.Delete(folder, true); }
    }

    [AvaloniaFact]
    public void MainWindowBuildsPopulated()
    {
        var window = new MainWindow();
        window.Show();
        Assert.Equal(3, window.FindControl<TabControl>("Tabs")!.ItemCount);
        Assert.Equal("▶  Start Feed", window.FindControl<Button>("StartStop")!.Content);
        Assert.Equal("Idle", window.FindControl<TextBlock>("PitchStatus")!.Text);
        // Without the instance lock, the window says why it cannot feed, in its Log tab.
        Assert.Contains(window.FindControl<ListBox>("LogList")!.Items.OfType<LogRow>(),
            row => row.Text.StartsWith("Monitoring is stopped", StringComparison.Ordinal));
        window.Close();
    }
}
