/*
 * The program's start: the command-line stop request, the headless host run until its stop signal
 * as Program joins them, and the desktop main window built under Avalonia's headless platform.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using CYDELIN.Feeder;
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

    [Fact]
    public async Task HeadlessHostRunsUntilItsStopSignal()
    {
        var folder = Directory.CreateTempSubdirectory("feeder-headless-").FullName;
        try
        {
            // TODO settings that start
            using var stopSignal = StopSignal.Create(folder);
            using var interrupted = new CancellationTokenSource();
            _ = stopSignal.WaitAsync().ContinueWith(_ => interrupted.Cancel(), TaskScheduler.Default);
            var run = HeadlessHost.RunAsync(folder, interrupted.Token, new FeederServiceOptions { Folder = folder });
            var status = Path.Combine(folder, "status.json");
            for (var waited = 0; !File.Exists(status) && waited < 100; waited++) await Task.Delay(100);
            Assert.True(File.Exists(status));
            Assert.True(StopSignal.Send(folder));
            Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(20)));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "logs")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [AvaloniaFact]
    public void MainWindowBuildsPopulated()
    {
        var window = new MainWindow();
        window.Show();
        var tabs = window.FindControl<TabControl>("Tabs");
        Assert.NotNull(tabs);
        Assert.Equal(3, tabs.ItemCount);
        Assert.Equal("▶  Start Feed", window.FindControl<Button>("StartStop")?.Content);
        Assert.Equal("Idle", window.FindControl<TextBlock>("PitchStatus")?.Text);
        window.Close();
    }
}
