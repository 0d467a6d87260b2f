/*
 * Shuts the window down in stages and lists the capture inputs. Each stage of the closing handler
 * cancels the close, awaits its work (a tuning comparison, a pending settings save, the capture
 * service), then calls Close again so the handler runs from the top and reaches the next stage.
 * Flags keep repeated close requests from starting the same wait twice. Device listing lets only
 * one run at a time through _refreshEnds, and keeps partial results when a listing times out or
 * fails. ChannelCard builds the controls for one tile, identified by its key.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.ComponentModel;
using CYDELIN.Feeder.Core;
using CYDELIN.Feeder.Core.Update;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace CYDELIN.Feeder;

public partial class MainWindow : Window
{
    // Items panel that lays tiles out left to right and wraps them.
    static readonly FuncTemplate<Panel?> WrapItemsPanel = new(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal, ItemSpacing = 4, LineSpacing = 4
    });

    async void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        // The relaunched process is already this running instance's successor:
        // it owns the settings file, the decode folders, and the pid file.
        // Closing normally here would clean all three up only for the successor
        // to refill them, and a stray prompt could abort the handover.
        if (_handingOver) { e.Cancel = true; return; }

        // These run on every pass through the handler, including each re-entry caused by the Close
        // calls below.
        KeepUpdate();
        _updateStop?.Cancel();
        StopAutoStartWait();

        CommitNameEdit();

        // A running comparison is stopped and its window closed before this
        // window closes.
        SdrTuneWindow? sdrTune = _sdrTuneWindow;
        // The pattern is false when the field is null, so a missing tuning window skips the
        // branch. Otherwise the close is cancelled while the comparison stops, and Close then runs
        // the handler again from the top.
        if (sdrTune is { IsComparing: true })
        {
            e.Cancel = true;
            // A further close request during this wait only cancels. The first request's
            // continuation does the actual close.
            if (!_waitingForTuneClose)
            {
                _waitingForTuneClose = true;
                await sdrTune.StopAndWaitAsync();
                sdrTune.Close();
                _waitingForTuneClose = false;
                Close();
            }
            return;
        }
        TuneWindow? tune = _tuneWindow;
        // Same staged stop for the other tuning window. Both share _waitingForTuneClose, so only
        // one comparison is awaited at a time.
        if (tune is { IsComparing: true })
        {
            e.Cancel = true;
            if (!_waitingForTuneClose)
            {
                _waitingForTuneClose = true;
                await tune.StopAndWaitAsync();
                tune.Close();
                _waitingForTuneClose = false;
                Close();
            }
            return;
        }

        // Reached when _canClose is set or there is no service. An unfinished settings save holds
        // the close until it ends.
        if ((_canClose || _service is null) && !_settingsSaving.IsCompleted)
        {
            e.Cancel = true;
            if (!_waitingForSave)
            {
                _waitingForSave = true;
                _closing = true;
                StartStop.IsEnabled = SettingsButton.IsEnabled = TuneButton.IsEnabled = false;
                // A new save can replace _settingsSaving during the await. The loop ends when the
                // same task is still current or the current one is done. For example, A is awaited
                // while B starts; B is unfinished, so the loop awaits B.
                while (true)
                {
                    Task saving = _settingsSaving;
                    await SettingsSavedAsync();
                    if (ReferenceEquals(_settingsSaving, saving) || _settingsSaving.IsCompleted) break;
                }
                // Marking it complete lets the re-entered handler pass the check above and reach
                // the branches that save the book.
                _settingsSaving = Task.CompletedTask;
                _waitingForSave = false;
                Close();
            }
        }
        else if (_canClose)
        {
            // Replay rows are old captures, so they must not be counted twice.
            if (_service is not null && !Replay) _book.Heard(_service.Senders());
            SaveBook(now: true);
            _closed = true;
            AsyncLineWriter? disk = _fileLog;
            // Waited on synchronously, for up to LogStopWait, so the log is stopped before the
            // handler returns and the close goes through.
            if (disk is not null) disk.StopAsync(LogStopWait).GetAwaiter().GetResult();
        }
        else if (_service is null)
        {
            SaveBook(now: true);
            _closed = true;
            AsyncLineWriter? disk = _fileLog;
            if (disk is not null) disk.StopAsync(LogStopWait).GetAwaiter().GetResult();
        }
        else
        {
            // First close with a live service. It stops the service, sets _canClose and closes
            // again, so the branch above records senders and saves.
            e.Cancel = true;
            if (_closing) return;
            _closing = true;
            _uiTimer.Stop();
            StartStop.IsEnabled = false;
            var cfg = _cfg;
            if (cfg is { Source: SourceKind.Sdr, SdrIqDecoding: true })
                StartStop.Content = "Stopping: Finishing IQ…";
            AppendLog("Stopping before closing.");
            // Stop errors are ignored so the window can still close.
            try { await _service.StopAsync(); } catch { }
            // Yields at Background priority so UI work already queued at higher priority runs
            // before the final close.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            _canClose = true;
            Close();
        }
    }

    // Lists the sound cards and SDR radios. Only one listing runs at a time;
    // a listing still stuck in a driver keeps the last known devices.
    async Task<DecoderInventory?> ListInputsAsync(bool quiet, string? radio)
    {
        while (!_refreshEnds.IsCompleted) await _refreshEnds;
        if (!CanEdit) return null;
        // While a listing is still held, no new one starts. The cached inventory is returned with
        // its warnings emptied.
        if (_listings.StillHeld is not null)
        {
            if (!quiet)
                AppendLog("Could not list the input devices: the last listing is still stuck in the audio driver or an SDR radio's library.");
            DecoderInventory? held = _inventory;
            return held is null ? null : held with { Warnings = Array.Empty<string>() };
        }

        // RunContinuationsAsynchronously keeps callers waiting on _refreshEnds from running inline
        // inside SetResult in the finally block.
        var ends = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Published before the first await, so a concurrent caller waits for this listing.
        _refreshEnds = ends.Task;
        try
        {
            DecoderInventory listed = await DecoderDevices.ListInputsAsync(
                new DecoderLaunch(GatedDecoder.DefaultPath, Array.Empty<string>()),
                DecoderDevices.Timeout, null, radio);
            if (_closing || _closed) return null;
            DecoderInventory? previous = _inventory;
            // Audio devices and warnings come straight from the new listing. SDR entries are
            // reconciled with the previous list by SdrDeviceChoice.Replace for the given radio.
            _inventory = previous is null
                ? listed
                : listed with { Sdr = SdrDeviceChoice.Replace(previous.Sdr, listed.Sdr, radio) };
            if (!quiet)
            {
                AppendLog($"Input devices: {listed.Audio.Count} sound card, {listed.Sdr.Count} SDR.");
                foreach (string warning in DecoderDevices.LoggedWarnings(listed.Warnings, radio))
                    AppendLog(warning);
            }
            return _inventory;
        }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or IOException or Win32Exception)
        {
            // Taken before any branch, so a listing that ends during shutdown neither logs nor
            // updates the inventory.
            bool closing = _closing || _closed;
            if (!quiet && !closing) AppendLog("Could not list the input devices: " + ex.Message);
            DecoderInventory partial;
            // A timeout hands the stuck listing to _listings.Cut. Both a timeout and a failure
            // carry the devices found before the error.
            if (ex is ListingTimeoutException timedOut)
            {
                _listings.Cut(timedOut);
                partial = timedOut.Partial;
            }
            else if (ex is ListingFailedException failed)
            {
                partial = failed.Partial;
            }
            else
            {
                // Other exceptions carry no partial list, so the inventory is left unchanged.
                return null;
            }
            if (closing) return null;
            _inventory = SdrDeviceChoice.MergePartial(_inventory, partial, radio);
            int audio = partial.Audio.Count, sdr = partial.Sdr.Count;
            if (!quiet && audio + sdr > 0)
                AppendLog($"The listing {(ex is ListingTimeoutException ? "timed out" : "failed")}: the {audio + sdr} devices listed before then were kept ({audio} sound card, {sdr} SDR).");
            return _inventory;
        }
        finally
        {
            // Runs on success, failure and early return alike, so waiting callers are always
            // released.
            ends.SetResult();
        }
    }

    /// <summary>
    /// Snapshot of what one tile shows. Each entry in Lines pairs a text with whether it is drawn
    /// as a warning.
    /// </summary>
    private sealed record ChannelView(string Key, string Title, IReadOnlyList<(string Text, bool Warning)> Lines,
        Reception? Dot, string Tip, string Status);

    // One reusable tab tile. key identifies the channel independently of its
    // row position.
    private sealed class ChannelCard
    {
        readonly Avalonia.Controls.Shapes.Ellipse _dot;
        readonly TextBlock _title, _status;
        readonly StackPanel _header, _lines;
        public string Key { get; }
        public Border Root { get; }

        /// <summary>
        /// Builds the controls once: a header row of reception dot, trimmed title and faded status
        /// sits above an empty stack for the lines. Root is the control placed in the panel.
        /// </summary>
        public ChannelCard(string key)
        {
            _dot = new Avalonia.Controls.Shapes.Ellipse();
            _dot.Classes.Add("reception");
            _title = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis };
            _status = new TextBlock { FontSize = 12, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center };
            _header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Margin = new Thickness(0, 0, 0, 8) };
            _header.Children.Add(_dot);
            _header.Children.Add(_title);
            _header.Children.Add(_status);
            _lines = new StackPanel { Spacing = 4 };
            var stack = new StackPanel();
            stack.Children.Add(_header);
            stack.Children.Add(_lines);
            Root = new Border { Child = stack };
            Root.Classes.Add("card");
            Key = key;
        }

        /// <summary>
        /// Shows one view: title, status and tip; the dot only when there is a reception, coloured
        /// by its classes; one text per line, the flagged hints in the warning colour. Line
        /// controls are reused, so a refresh with the same number of lines only sets their text.
        /// </summary>
        public void Show(ChannelView view)
        {
            _title.Text = view.Title;
            _status.Text = view.Status;
            _dot.IsVisible = view.Dot is not null;
            _dot.Classes.Set("active", view.Dot == Reception.Active);
            _dot.Classes.Set("quiet", view.Dot == Reception.Quiet);
            ToolTip.SetTip(Root, view.Tip);
            while (_lines.Children.Count > view.Lines.Count) _lines.Children.RemoveAt(_lines.Children.Count - 1);
            while (_lines.Children.Count < view.Lines.Count)
                _lines.Children.Add(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap });
            for (int i = 0; i < view.Lines.Count; i++)
            {
                var line = (TextBlock)_lines.Children[i];
                line.Text = view.Lines[i].Text;
                line.Classes.Set("warning", view.Lines[i].Warning);
            }
        }
    }
}
