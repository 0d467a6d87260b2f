/*
 * Keeps one card per channel in step with a list of channel views, saves settings in the
 * background and waits on that save when closing, writes log lines to a file and to a capped,
 * auto-scrolling view, runs an update check whose offers appear in an update row, and copies
 * selected log rows to the clipboard. Lines from background threads go through
 * AppendLogThreadSafe, which writes the file at once and posts the view update to the UI thread,
 * while UI-thread code calls AppendLog directly. SettingsSavedAsync awaits the task that
 * SaveSettings stored, so SaveSettings must have run at least once before it is called.
 */
using Avalonia;
using CYDELIN.Feeder.Core;
using System;
using System.Buffers;
using CYDELIN.Feeder.Core.Update;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace CYDELIN.Feeder;

public partial class MainWindow : Window
{
    /// <summary>How long Stop waits for the log file's last lines before continuing.</summary>
    private static readonly TimeSpan LogStopWait = TimeSpan.FromSeconds(10);

    /// <summary>How long closing the window waits for the settings to be saved.</summary>
    private static readonly TimeSpan SettingsSaveWait = TimeSpan.FromSeconds(10);

    private static readonly string[] StageOrder = ["equalizer", "union", "ldx", "ares"];

    /// <summary>Shows one card per channel, building the cards again only when
    /// the set of channels changes.</summary>
    private void ShowChannelCards(IReadOnlyList<ChannelView> views)
    {
        // Keys are compared in order, so a reorder also rebuilds the cards: views [A,B] against
        // cards [A,B] reuses them, but [B,A] rebuilds both; empty views against no cards rebuilds
        // nothing.
        if (!views.Select(v => v.Key).SequenceEqual(_channelCards.Select(c => c.Key)))
        {
            _channelCards.Clear();
            ChannelCards.Children.Clear();
            foreach (var view in views)
            {
                var card = new ChannelCard(view.Key);
                _channelCards.Add(card);
                ChannelCards.Children.Add(card.Root);
            }
        }
        // After the check, cards and views match one-to-one by index, so every index here is in
        // range.
        for (int i = 0; i < views.Count; i++)
            _channelCards[i].Show(views[i]);
    }

    #region settings persistence

    /// <summary>Saves the given settings in the background; a failure to save
    /// them is written to the log.</summary>
    private void SaveSettings(CydelinFeederConfig cfg)
    {
        // The task's result is null on success and an error otherwise, as the continuation reads
        // it.
        var saving = CydelinFeederConfig.SaveCopyInOrder(cfg, null);
        // Only the latest save is kept, so closing waits on the most recent settings written.
        _settingsSaving = saving;
        // The continuation runs on the default scheduler, off the UI thread, which is why it logs
        // through the thread-safe path.
        _ = saving.ContinueWith(task =>
        {
            if (task.Result is { } err) AppendLogThreadSafe("Could not save the settings: " + err);
        }, TaskScheduler.Default);
    }

    /// <summary>Waits for the settings to be written, and logs it when that
    /// takes longer than closing allows.</summary>
    private async Task SettingsSavedAsync()
    {
        try
        {
            // The timeout only ends the wait; the save itself keeps running.
            await _settingsSaving!.WaitAsync(SettingsSaveWait);
        }
        catch (TimeoutException)
        {
            AppendLog($"The settings were not saved within {SettingsSaveWait.TotalSeconds:0} s of closing.");
        }
    }
    #endregion
    #region log surface

    /// <summary>Logs a line that may arrive off the UI thread. The file is written
    /// right away; the view is updated through the dispatcher, unless the window
    /// has closed by then.</summary>
    private void AppendLogThreadSafe(string line)
    {
        _fileLog?.Write(line);
        Dispatcher.UIThread.Post(() =>
        {
            // A posted line can run after the window has closed, when the view must no longer be
            // touched.
            if (!_closed)
                ShowLog(line);
        });
    }

    /// <summary>Logs one line - to the file and to the window. Called on the UI thread.</summary>
    private void AppendLog(string line)
    {
        _fileLog?.Write(line);
        ShowLog(line);
    }

    /// <summary>Shows one line in the view, and adds a line of its own when the
    /// log file starts failing or is being written again.</summary>
    private void ShowLog(string line)
    {
        AppendToView(line);
        // Comparing with the last error seen makes the notice appear once per change, not on every
        // line; with no file log both sides are null and nothing is added.
        if (_fileLog?.Error != _fileLogError)
        {
            _fileLogError = _fileLog?.Error;
            AppendToView(_fileLogError == null ? "The log file is being written again."
                : "The log file is failing: " + _fileLogError);
            RefreshStatus();
        }
    }

    /// <summary>Puts one timestamped line in the log view, keeping at most
    /// LogRows rows, and scrolls to it when the view follows the log.</summary>
    private void AppendToView(string line)
    {
        var row = new LogRow(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), line);
        _logRows.Add(row);
        // Oldest rows go first: with a cap of N, adding row N+1 drops row 1.
        while (_logRows.Count > LogRows)
            _logRows.RemoveAt(0);
        if (_followLog)
            LogList.ScrollIntoView(row);
    }
    #endregion

    #region updates

    /// <summary>Starts the background check for a newer version, when this build
    /// can update itself.</summary>
    private void StartUpdateCheck()
    {
        var current = UpdateSource.CurrentVersion;
        // When this returns early, _updateStop and _updateHttp stay null.
        if (Program.Instance == null || !UpdateChecker.CanAutoUpdate(current)) return;

        _updateStop = new CancellationTokenSource();
        _updateHttp = UpdateSource.NewHttpClient();
        var checker = new UpdateChecker(_updateHttp, current, TimeProvider.System, AppendLogThreadSafe);
        // Found versions are posted to the UI thread because OnUpdateFound changes controls; a
        // faulted check is logged with its base exception's message.
        _ = checker.RunAsync(
                () => _cfg.CheckForUpdates && !_updating,
                found => Dispatcher.UIThread.Post(() => OnUpdateFound(found)),
                _updateStop.Token)
            .ContinueWith(t => AppendLogThreadSafe("Update check: ended (" + t.Exception!.GetBaseException().Message + ")"),
                TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>Offers a newer version than the exe's, unless the user postponed
    /// it with Later.</summary>
    private void OnUpdateFound(UpdateManifest found)
    {
        // Posted offers can arrive after closing began or while an install runs, and are dropped
        // then.
        if (_closing || _closed || _updating || !_cfg.CheckForUpdates) return;
        // the user postponed this version - only a newer one is offered again
        if (_updateLater is { } later && found.Version <= later) return;

        // the same offer, already on screen - just keep its notes current
        if (_offered?.Version == found.Version && UpdateRow.IsVisible)
        {
            _offered = found;
            return;
        }

        // logged once per offered version
        if (_offered?.Version != found.Version)
            AppendLog($"CYDELIN Feeder {found.Version} is available (this is {UpdateSource.CurrentVersion}): " +
                "Install and Restart, under the toolbar, installs it.");

        _offered = found;
        ShowUpdateOffer();
    }

    /// <summary>Shows the offered version in the update row - or the reason its
    /// install failed, with the option to try again.</summary>
    private void ShowUpdateOffer(string? failure = null)
    {
        // With nothing offered there is nothing to show.
        var update = _offered;
        if (update == null) return;
        UpdateTitle.Text = failure == null ? $"CYDELIN Feeder {update.Version} Is Available"
            : $"Update to {update.Version} Failed";
        UpdateNotes.Text = failure ?? update.Notes;
        // full notes, for when they wrap across the row's two lines
        ToolTip.SetTip(UpdateNotes, UpdateNotes.Text);
        UpdateInstallButton.Content = failure == null ? "Install and Restart" : "Try Again";
        // Both buttons are enabled whenever the row is shown, for an offer and for a retry alike.
        UpdateInstallButton.IsEnabled = UpdateLaterButton.IsEnabled = true;
        UpdateRow.IsVisible = true;
    }

    /// <summary>Hides the offer until a version newer than this one is found.</summary>
    private void OnUpdateLaterClicked(object? sender, RoutedEventArgs e)
    {
        if (_updating) return;
        // OnUpdateFound then drops every found version at or below this one.
        _updateLater = _offered?.Version;
        UpdateRow.IsVisible = false;
    }
    #endregion

    #region log tab toolbar

    /// <summary>Copies the selected log rows, timestamped and in order - the
    /// clipboard is the way to get a line out of the log without opening the
    /// file by hand.</summary>
    private void OnCopyLogClicked(object? sender, RoutedEventArgs e) => CopySelectedLog();

    private async void CopySelectedLog()
    {
        // Selection order follows the clicks, so rows are sorted by their place in the log:
        // selecting row 5 and then row 2 copies row 2 first.
        var rows = LogList.SelectedItems?.OfType<LogRow>()
            .OrderBy(r => _logRows.IndexOf(r)).ToList();
        if (rows == null || rows.Count == 0) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null) return;
        // Each line is the time, two spaces and the text, joined with the platform's newline.
        await clipboard.SetTextAsync(string.Join(Environment.NewLine, rows.Select(r => $"{r.Time}  {r.Text}")));
    }
    #endregion

    #region failures

    /// <summary>Writes a failure on the UI thread to the log file - this one is
    /// the reason the app stops, so make sure it is on disk.</summary>
    private void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _fileLog?.Write($"CYDELIN Feeder failed: {e.Exception}");
        // Blocks the UI thread for up to 2 seconds so the failure reaches the disk; the exception
        // is not marked handled, so it still propagates.
        _fileLog?.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
    }
    #endregion
}
