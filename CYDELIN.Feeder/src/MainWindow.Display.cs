/*
 * Refreshes the main window's monitoring display from the running service, falling back to the
 * last kept status and senders when there is no service. RefreshStatus drives each refresh: source
 * and pitch lines, the decoder overview and channel cards through ShowDecoder, the monitoring
 * chips coloured from those cards, the Addresses tab and the counters. The Addresses tab keeps
 * _addressRows and _addressByKey in step across live senders, book refills, name edits and
 * imports, all keyed by the dotted address. Address faults go to AddressFault, and book saves are
 * throttled through SaveBook.
 */
using System.Diagnostics;
using CYDELIN.Feeder.Core;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace CYDELIN.Feeder;

public partial class MainWindow
{
    /// <summary>
    /// Takes the status once and hands the same object to every section, so one refresh cannot mix
    /// two snapshots; the pitch line reads Idle whenever the source is stopped or no status exists
    /// yet.
    /// </summary>
    private void RefreshStatus()
    {
        var running = IsRunning;
        var status = _service?.Snapshot() ?? _lastStatus;

        SourceStatus.IsVisible = running;
        if (running) SetStatus(SourceStatus, CYDELIN.Feeder.Core.StatusBar.Source(_cfg.Source, status));

        SetStatus(PitchStatus, running && status is not null
            ? CYDELIN.Feeder.Core.StatusBar.Pitching(status, Replay)
            : ("Idle", StatusTone.Muted));
        // ShowDecoder must run before the chips are built: it rebuilds _cards, which Colored
        // reads, so in the other order each chip would take the previous refresh's card state.
        ShowDecoder(status);

        MonitoringRow.IsVisible = running;
        IReadOnlyList<MonitoredItem> chips = running
            ? [.. CYDELIN.Feeder.Core.MonitoredItems.For(_cfg, status?.Decoder?.Status?.Lanes).Select(Colored)]
            : [];
        // SequenceEqual compares the chips element by element with their default equality, so
        // ItemsSource is reassigned only when some chip actually differs from the last list shown.
        if (!chips.SequenceEqual(_chips))
        {
            _chips = chips;
            MonitoringChips.ItemsSource = chips;
        }

        ShowAddresses(_service?.Senders() ?? _lastSenders);

        // The WIU count is asked for only while running and when the source is not an SD-9;
        // otherwise null goes to Counts, and a missing status counts as zero in and zero out.
        int? wius = running && _cfg.Source != SourceKind.Sd9Genisys ? _service?.Wius() : null;
        Counters.Text = CYDELIN.Feeder.Core.StatusBar.Counts(status?.In ?? 0, status?.Out ?? 0, wius);
    }

    // UI thread only: the senders list lives here.
    private void ShowAddresses(IReadOnlyList<SenderCount> senders)
    {
        try
        {
            // During a replay the book's Heard is not called, so replayed senders are not fed into
            // the book, though rows already on the tab still update below.
            if (!Replay)
            {
                _book.Heard(senders);
            }

            foreach (var sender in senders)
            {
                // Rows are keyed by the dotted form of the address, the same key ShowBookRows,
                // OnAddressEdited and the import use for names.
                var dotted = CydelinAddress.Dotted(sender.Address);
                // While a name is being typed into, a new row waits: adding to the
                // sorted list under the cursor could move the row away mid-edit.
                if (!_addressByKey.TryGetValue(dotted, out var row))
                {
                    if (_editingName)
                    {
                        continue;
                    }
                    // A new row starts with the book's name and no last-heard time; Update then
                    // fills it from this sender.
                    row = new AddressRow(dotted, _book.NameOf(dotted), null);
                    row.Update(sender);
                    _addressByKey[dotted] = row;
                    _addressRows.Add(row);
                }
                else
                {
                    row.Update(sender);
                }
            }

            // With now false, SaveBook writes only when the book is dirty and the save interval
            // has passed, so calling it on every refresh does not write every time.
            SaveBook(false);
        }
        catch (Exception ex)
        {
            // A fault here would escape into the timer's dispatcher as an
            // unhandled exception and end the application.
            AddressFault(ex);
        }
    }

    // Commits any text being typed, so the rows refilled below cannot discard it.
    private void CommitNameEdit()
    {
        // Nothing is committed unless a name cell is being edited.
        if (!_editingName)
        {
            return;
        }

        try
        {
            // Ending the grid's edit here moves the typed text into the row before the caller goes
            // on, and any fault from the grid is reported instead of thrown.
            AddressGrid.CommitEdit();
        }
        catch (Exception ex)
        {
            AddressFault(ex);
        }
    }

    private void AddressFault(Exception ex)
    {
        // A message equal to the last one logged is dropped, so a fault that recurs on every
        // refresh appears in the log once; a different message is logged and becomes the one
        // remembered.
        if (ex.Message == _addressError)
        {
            return;
        }

        _addressError = ex.Message;
        AppendLog("The Addresses tab failed: " + ex.Message);
    }

    // Fills the list from the book.
    private void ShowBookRows()
    {
        // The tab is emptied first; with ShowAllAddresses off it stays empty here and later gains
        // rows only from senders passed to ShowAddresses.
        _addressRows.Clear();
        _addressByKey.Clear();
        if (!_cfg.ShowAllAddresses)
        {
            return;
        }

        foreach (var entry in _book.Entries)
        {
            // Rows made from the book carry each entry's last-heard time, unlike rows made for
            // newly heard senders.
            var row = new AddressRow(entry.Address, entry.Name, entry.LastHeard);
            _addressByKey[entry.Address] = row;
            _addressRows.Add(row);
        }
    }

    // A failure here is reported rather than left to fly back into Avalonia's
    // code and end the program without a word.
    private void OnAddressEdited(object? sender,
        DataGridCellEditEndedEventArgs e)
    {
        // Cleared before anything else, even for a cancelled edit or one that then fails, so
        // senders held back during the edit are added on the next refresh.
        _editingName = false;

        try
        {
            // Only a committed edit on an AddressRow is filed; a cancelled edit leaves the book as
            // it was.
            if (e.EditAction != DataGridEditAction.Commit ||
                e.Row.DataContext is not AddressRow row)
            {
                return;
            }

            // When SetName reports a change, the book is saved at once instead of waiting for the
            // save interval.
            if (_book.SetName(row.Address, row.Name))
            {
                SaveBook(now: true);
            }

            // The name is shown as the book files it.
            row.Name = _book.NameOf(row.Address);
        }
        catch (Exception ex)
        {
            AddressFault(ex);
        }
    }

    private async Task ImportNamesAsync(Window owner)
    {
        // Returns when an import is already under way or the window is closing or closed;
        // _importing keeps a second picker from opening while the first is still awaited.
        if (_importing || _closing || _closed)
        {
            return;
        }

        // A book that could not be read is not imported into; its note is
        // logged instead.
        if (_book.LoadNote is { } unreadable)
        {
            // The note is logged on every attempt while the book stays unreadable, and no picker
            // is shown.
            AppendLog(unreadable);
            return;
        }

        // Set before the first await; the finally block clears it on every exit, including the
        // early returns below.
        _importing = true;
        try
        {
            // A name still being typed is committed first, so it reaches the book before the book
            // is handed to the import dialog.
            CommitNameEdit();
            var picks = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Names",
                AllowMultiple = true,
                FileTypeFilter = [new FilePickerFileType("CYDELIN Monitor MCP Files")
                {
                    Patterns = ["*.mcp"]
                }, FilePickerFileTypes.All]
            });

            List<McpFile> files = [];
            List<string> notes = [];
            // Picks with no local path are skipped without a note, since TryGetLocalPath gives
            // null for them and OfType drops nulls.
            foreach (var path in picks.Select(f => f.TryGetLocalPath()).OfType<string>())
            {
                try
                {
                    // Read off the UI thread: a file can be large, or on a slow share.
                    files.Add(await Task.Run(() => McpFile.Read(path)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                    InvalidDataException)
                {
                    // Only read, access and format failures become notes, each shown in the dialog
                    // and logged; any other exception reaches the outer catch and ends the import
                    // through AddressFault.
                    notes.Add($"{Path.GetFileName(path)} could not be read: {ex.Message}");
                    AppendLog($"Import Names: {notes[^1]}");
                }
            }

            // Nothing readable was picked, and there is nothing to show.
            if (files.Count == 0 || _closing || _closed)
            {
                return;
            }

            var dialog = new ImportNamesWindow(_book, files, notes);
            await dialog.ShowDialog(owner);
            // No result means the dialog was dismissed; a window closed while the dialog was open
            // also gets nothing applied.
            if (dialog.Result is not { } result || _closed)
            {
                return;
            }

            // The result is applied, its lines logged, and the book saved at once, in that order,
            // so the saved file holds the imported names.
            result.Apply(_book);
            foreach (var line in result.LogLines())
            {
                AppendLog(line);
            }

            SaveBook(now: true);

            // Rows already on the tab are kept in step with the book, so a
            // change does not have to wait for the senders timer to show it.
            foreach (var (address, _) in result.Changes)
            {
                // The name is read back from the book rather than taken from the result, so rows
                // show the book's stored form.
                var name = _book.NameOf(address);
                if (_addressByKey.TryGetValue(address, out var row))
                {
                    row.Name = name;
                }
                else if (_cfg.ShowAllAddresses)
                {
                    row = new AddressRow(address, name, null);
                    _addressByKey[address] = row;
                    _addressRows.Add(row);
                }
            }
        }
        catch (Exception ex)
        {
            AddressFault(ex);
        }
        finally
        {
            _importing = false;
        }
    }

    private void SaveBook(bool now)
    {
        // A failing disk is retried every thirty seconds.
        var wait = _bookSaveError is null ? AddressBook.SaveEvery : TimeSpan.FromSeconds(30);

        // now skips only the interval check: a clean book, or a null Program.Instance, still means
        // no save.
        if (!_book.Dirty || Program.Instance is null ||
            (!now && Stopwatch.GetElapsedTime(_bookSaved) < wait))
        {
            return;
        }

        // The timestamp is taken before the attempt, so a failed save also starts the wait before
        // the next retry.
        _bookSaved = Stopwatch.GetTimestamp();
        try
        {
            _book.Save(Path.Combine(Program.Folder, "addresses.csv"));
            // Clearing the error restores the normal interval and lets a later failure be logged
            // again.
            _bookSaveError = null;
        }
        catch (Exception ex)
        {
            // The same failure is logged once, not on every retry.
            if (ex.Message != _bookSaveError)
            {
                AppendLog("Could not save addresses.csv: " + ex.Message);
            }
            _bookSaveError = ex.Message;
        }
    }

    // All decoder-channel display, driven by the source.
    // DecoderDisplay owns the strings; this owns the panel.
    private void ShowDecoder(FeederStatus? s)
    {
        var decoder = s?.Decoder;
        // Only Sdr counts as SDR here; any source that is not Sdr, Sd9Genisys or Aggregator is
        // treated as the audio path.
        var sdr = _cfg.Source is SourceKind.Sdr;
        var sd9 = _cfg.Source is SourceKind.Sd9Genisys;
        var aggregator = _cfg.Source is SourceKind.Aggregator;
        var audio = !sdr && !sd9 && !aggregator;
        var running = IsRunning;
        // Decoder status is passed to _decoderDisplay only for SDR and SD-9 sources; for audio and
        // aggregator it gets null.
        var display = _decoderDisplay.Update(sdr || sd9 ? decoder : null, null);

        ShowOverview(s, display, sdr, sd9, audio, aggregator);

        var now = DateTimeOffset.UtcNow;
        var rows = new List<ChannelView>();
        // Cards come in a fixed order: SDR lanes, then SD-9 sites, then the sound card, and at
        // most one of these groups applies to a given source.
        if (sdr)
        {
            rows.AddRange(display.Lanes.Select(lane => LaneView(lane, running, now)));
        }
        if (sd9)
        {
            // The SD-9 is a receiver, so it gets the same Channel Status card
            // with what it can say.
            rows.AddRange(display.NativeSites.Select(site => SiteView(site, running, now)));
        }
        if (audio && decoder is not null)
        {
            rows.Add(AudioView(decoder, running, now));
        }

        ShowChannelCards(rows);
        // A new dictionary replaces _cards on each call, so cards gone from this refresh cannot
        // colour a chip; if two cards share a key, the later one wins.
        _cards = new Dictionary<string, ChannelView>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            _cards[row.Key] = row;
        }
    }

    // Gives a chip its card's reception, and puts the card's state in its
    // tooltip, so the marker beside the chip cannot disagree with the card.
    private MonitoredItem Colored(MonitoredItem chip) =>
        _cards.TryGetValue(chip.Key, out var view) && view.Dot is { } reception
            ? chip with { Reception = reception, Tooltip = chip.Tooltip + " · " + view.Status }
            : chip;

    // UI thread only: shows the decoder fields that apply to this source, and
    // hides the rows that would otherwise show a dash to say so.
    private void ShowOverview(FeederStatus? s, DecoderDisplaySnapshot display, bool sdr, bool sd9,
        bool audio, bool aggregator)
    {
        var decoder = s?.Decoder;

        // The aggregator flag is ShowDecoder's, so an aggregator source shows the
        // aggregator's state in lowercase, or "not running" when there is no status.
        StateLabel.Text = aggregator ? "Source" : "Decoder";
        DecoderStateText.Text = aggregator ? s?.Aggregator.ToString().ToLowerInvariant() ?? "not running" :
            DecoderLine(decoder);
        AggregatorDecoderNote.IsVisible = aggregator;

        // "—" until there is a status to count.
        PacketsText.Text = s is null ? "—" : PacketsLine(s);

        ShowRow(SiteRulesLabel, SiteRulesText, s?.SiteRules is not null);
        if (s?.SiteRules is { } rules)
        {
            SiteRulesText.Text = $"{rules.Held:N0} held, {rules.Released:N0} released, {rules.Dropped:N0} dropped";
        }

        // Only when the decoder reports ARES rules.
        ShowRow(AresRulesLabel, AresRulesText, decoder?.Status?.AresRules is not null);
        if (decoder?.Status?.AresRules is { } ares)
        {
            AresRulesText.Text = AresRulesDisplay.Format(ares);
        }

        // Destinations are shown one per line; with none and a status present in a replay, the
        // replay note is shown, otherwise a dash.
        DestinationsText.Text = s?.Destinations is { Count: > 0 } destinations
            ? string.Join(Environment.NewLine, destinations.Select(DestinationLine))
            : s is not null && Replay
                ? "None: a replay is decoded, not sent."
                : "—";

        ShowRow(ReceiverLabel, SdrHealthText, sdr);
        var sdrText = display.SdrText;
        // A running decoder whose Hello named its tuner is waiting for channel
        // status, not silent.
        if (sdr && sdrText.Length == 0 && decoder is { State: DecoderState.Running, Hello.Sdr: { } sdrInput })
        {
            sdrText = $"Tuner: {sdrInput.Tuner}; waiting for channel status.";
        }

        // When neither the display nor the Hello fallback gives text, the dash is shown.
        SdrHealthText.Text = sdrText.Length > 0 ? sdrText : "—";

        BehindHintText.Text = display.BehindHint;
        // The behind hint text is always set, but shown only for SDR with the behind warning
        // raised.
        BehindHintText.IsVisible = sdr && display.BehindWarning;

        ShowRow(Sd9InputLabel, Sd9InputText, sd9);
        // A missing or empty SD-9 text shows as a dash, even though the row is hidden for other
        // sources.
        Sd9InputText.Text = display.NativeText is { Length: > 0 } nativeText ? nativeText : "—";

        ShowRow(CaptureLabel, CaptureText, audio);
        ShowRow(AudioLevelLabel, AudioLevelText, audio);
        ShowRow(AudioDiversityLabel, AudioDiversityText, audio);
        // A dash with no decoder, "Not running" once it is stopped or failed, otherwise the status
        // value, falling back to the one from Hello.
        AudioDiversityText.Text = decoder is null
            ? "—"
            : decoder.State is DecoderState.Stopped or DecoderState.Failed
                ? "Not running"
                : AudioDiversityDisplay.Format(_cfg.AudioTwoPass,
                    decoder.Status?.AudioDiversity ?? decoder.Hello?.AudioDiversity);

        var capture = decoder?.Status?.Capture;
        if (capture is null)
        {
            // Both audio rows fall back to a dash together; this return is the last step, so
            // nothing else is skipped.
            AudioLevelText.Text = CaptureText.Text = "—";
            return;
        }

        CaptureText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            "{0:N0} blocks, {1:N0} gaps, {2:N0} lost samples, {3:N0} starved, {4:N0} queue drops, {5:N0} conversion clipped, longest return gap {6:N0} ms",
            capture.Blocks, capture.Gaps, capture.LostSamples, capture.Starved,
            capture.QueueDrops, capture.Clipped, capture.MaxReturnGapMs);
        // Its own line, apart from the counters.
        AudioLevelText.Text = AudioLevelDisplay.Format(capture);
    }

    /// <summary>
    /// Label and value are shown or hidden together, so a label never stands beside an empty value.
    /// </summary>
    private static void ShowRow(TextBlock label, TextBlock value, bool visible) =>
        label.IsVisible = value.IsVisible = visible;

    private static string DecoderLine(DecoderStatus? d)
    {
        if (d is null)
        {
            return "not running";
        }

        // Example: a running decoder with one restart reads "running, 1 restart"; any other count
        // takes the plural.
        var line = $"{d.State.ToString().ToLowerInvariant()}, {d.Restarts} restart{(d.Restarts == 1 ? "" : "s")}";
        if (d.LastExitCode is { } exit)
        {
            line += $", last exit code {exit}";
        }
        if (d.PeakMemoryBytes is { } peak)
        {
            // Adding half a MiB before the integer division rounds to the nearest MiB: 1,572,864
            // bytes gives 2,097,152 / 1,048,576 = 2 MB.
            line += $", peak memory {(peak + 524288) / 1048576} MB";
        }

        // The decoder's own account of itself, from Hello: which run this is,
        // and whether it loaded anything. A digest that is not the gated one
        // says so instead of passing for it.
        if (d.Hello is { } hello)
        {
            line += $", run {hello.Run}, state {hello.StateLoaded}" +
                (hello.StateCheckpoint is { } found ? $" (checkpoint {found})" : "");
            // The digest is compared ignoring case, so upper- and lower-case hex of the same hash
            // both match.
            if (!string.Equals(hello.ExeSha256, GatedDecoder.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                line += ", not the gated build";
            }
        }

        return line;
    }

    private string PacketsLine(FeederStatus s)
    {
        // The /s figure is the change since the previous call, so it is a per-second rate only
        // when calls come a second apart; e.g. In 1,250 then 1,310 gives 60/s. The first call
        // after a reset of _lastIn shows the whole total.
        var inRate = s.In - _lastIn;
        var outRate = s.Out - _lastOut;
        _lastIn = s.In;
        _lastOut = s.Out;

        // What was filtered, by reason.
        var dropped = s.Dropped;
        // Only nonzero reasons are listed, in this fixed order, e.g. " (keepalive 12 · empty 3)";
        // with none, nothing is appended after the filtered total.
        List<string> reasons = new(5);
        if (dropped.Keepalive > 0)
        {
            reasons.Add($"keepalive {dropped.Keepalive:N0}");
        }
        if (dropped.Status > 0)
        {
            reasons.Add($"status {dropped.Status:N0}");
        }
        if (dropped.Stats > 0)
        {
            reasons.Add($"stats {dropped.Stats:N0}");
        }
        if (dropped.Rejected > 0)
        {
            reasons.Add($"rejected {dropped.Rejected:N0}");
        }
        if (dropped.Empty > 0)
        {
            reasons.Add($"empty {dropped.Empty:N0}");
        }

        var because = reasons.Count > 0 ? " (" + string.Join(" · ", reasons) + ")" : "";

        List<string> notes = new(2);
        if (s.PacketLogError is not null)
        {
            notes.Add("packet log failing");
        }
        if (_fileLogError is not null)
        {
            notes.Add("log file failing");
        }

        // Failing logs are appended after the counters, each set off by " · ".
        var note = notes.Count > 0 ? " · " + string.Join(" · ", notes) : "";

        return $"In {s.In:N0} ({inRate:N0}/s) · Out {s.Out:N0} ({outRate:N0}/s) · Sent {s.Sent:N0} · Resent {s.Resent:N0} · Filtered {dropped.Total:N0}{because}" +
               note;
    }

    // One destination's line in the overview: what it is called, its connection,
    // and how many messages are waiting to be sent again.
    private static string DestinationLine(UplinkStatus d)
    {
        // Begins as "Label as Id: State", then adds the aggregator's state, retry number and queue
        // only when they apply.
        var line = $"{d.Label} as {d.Id}: {d.State}";

        // The aggregator's own state, once it has spoken.
        if (CYDELIN.Feeder.Core.StatusBar.Display(d.Aggregator) is { } aggregator)
        {
            line += $" ({aggregator})";
        }

        if (d.Retries > 0)
        {
            line += $", self-heal retry #{d.Retries}";
        }
        if (d.Queued > 0)
        {
            line += $", {d.Queued:N0} waiting to be sent again";
        }
        return line;
    }

    // One decoder channel as a Channel Status card. The lines come from
    // DecoderDisplay; this only counts what was heard and colours the dot.
    private ChannelView LaneView(DecoderLaneRow lane, bool running, DateTimeOffset now)
    {
        // Each line is paired with a warning flag; the hints flagged true always come after the
        // ordinary lines.
        List<(string, bool)> lines =
        [
            (lane.Frames, false)
        ];
        if (lane.Iq is not null)
        {
            lines.Add((lane.Iq, false));
        }
        if (lane.Genisys is not null)
        {
            lines.Add((lane.Genisys, false));
        }

        lines.Add((lane.Stages, false));
        lines.Add(("Offset: " + lane.Offset + "; SNR: " + lane.Snr, false));
        lines.Add(("Last Save: " + lane.LastSave, false));
        if (lane.OffsetWarning)
        {
            lines.Add((lane.OffsetHint, true));
        }
        if (lane.IqWarning)
        {
            lines.Add((lane.IqHint, true));
        }

        // The heard count is asked for only while running; the "sdr:" key is what Colored matches
        // chips against.
        var count = running ? _service?.ChannelHeard(lane.Channel) : null;
        return Counted($"sdr:{lane.Channel}",
            $"Channel {lane.Channel} — {(lane.FrequencyHz / 1e6).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)} MHz",
            lines, running, count, now);
    }

    private static ChannelView Counted(string key, string title,
        IReadOnlyList<(string Line, bool Warning)> lines, bool running, ChannelCount? count, DateTimeOffset now)
    {
        // A stopped card gets no dot, tooltip or status, which is also what keeps Colored from
        // changing its chip.
        if (!running)
        {
            return new ChannelView(key, title, lines, null, null, null);
        }

        // The same count feeds the dot, the tooltip and the status line, and the status shows
        // times in the local zone.
        var reception = ChannelActivity.State(count, now);
        return new ChannelView(key, title, lines, reception,
            ChannelActivity.Tip(count, now),
            ChannelActivity.Status(reception, count?.LastHeard, now, TimeZoneInfo.Local));
    }

    // One SD-9 site as a Channel Status card: what it says about itself, and
    // whether it has been heard within ChannelActivity.ActiveWindow.
    // Its headings are the site's own.
    private static ChannelView SiteView(NativeSiteRow site, bool running, DateTimeOffset now)
    {
        if (!running)
        {
            return new ChannelView($"sd9:{site.SiteId}", site.Title, [(site.Detail, false)], null, null, null);
        }

        // The window is shown in whole minutes, so a five-minute ActiveWindow reads "5 min".
        var window = $"{ChannelActivity.ActiveWindow.TotalMinutes:0} min";
        // Reception here comes from the site row itself, not from a ChannelCount; any value other
        // than Active or Quiet reads as no traffic since Start.
        var status = site.Reception switch
        {
            Reception.Active => $"Receiving: a message in the last {window}.",
            Reception.Quiet => $"Quiet: no message in the last {window}.",
            _ => "No traffic since Start."
        };
        return new ChannelView($"sd9:{site.SiteId}", site.Title, [(site.Detail, false)],
            site.Reception, status, ChannelActivity.Status(site.Reception, site.LastHeard, now, TimeZoneInfo.Local));
    }

    // The audio path is one decoder channel by definition, but it is heard
    // the same way every other channel is, so it gets a card like the rest.
    private ChannelView AudioView(DecoderStatus d, bool running, DateTimeOffset now)
    {
        List<(string, bool Warning)> lines = [];
        var status = d.Status;
        if (status is not null)
        {
            lines.Add((
                $"{status.Frames.Raw:N0} raw, {status.Frames.Equalized:N0} equalized, {status.Frames.Ldx:N0} LDX, {status.Frames.Ares:N0} ARES, {status.Duplicates:N0} duplicates, {status.Idles:N0} idles",
                false));

            // Stage states in the decoder's own order (StageOrder).
            lines.Add((string.Join(", ", status.Stages
                    .OrderBy(x =>
                    {
                        // Stages missing from StageOrder get its length as their index and so sort
                        // after every known stage; OrderBy is stable, so they keep their reported
                        // order among themselves.
                        var index = Array.IndexOf(StageOrder, x.Stage);
                        return index < 0 ? StageOrder.Length : index;
                    })
                    .Select(CYDELIN.Feeder.Core.DecoderDisplay.StageText)), false));

            // Example: with no checkpoint yet and a failing save, the line reads "Last Save: none
            // yet; save error: " and the error text.
            var save = status.LastSave is { } last ? $"checkpoint {last.Checkpoint} at {last.Utc}" : "none yet";
            if (status.SaveError is { } saveError)
            {
                save += "; save error: " + saveError;
            }
            if (status.ArchiveError is { } archiveError)
            {
                save += "; archive error: " + archiveError;
            }
            lines.Add(("Last Save: " + save, false));
        }
        else
        {
            lines.Add(("Waiting for status.", false));
        }

        // The Genisys converter, once Hello or Status names one.
        if (d.Hello?.GenisysRfl is not null || d.Status?.GenisysRfl is not null)
        {
            lines.Add(($"{CYDELIN.Feeder.Core.DecoderDisplay.GenisysName(d.Hello?.GenisysRfl)}: {CYDELIN.Feeder.Core.DecoderDisplay.GenisysText(d.Hello?.GenisysRfl, d.Status?.GenisysRfl)}", false));
        }

        // The audio card is counted with the argument-less ChannelHeard and keyed "audio", the key
        // Colored looks up for its chip.
        var count = running ? _service?.ChannelHeard() : null;
        var title = string.IsNullOrWhiteSpace(_cfg.DeviceName)
            ? "Sound Card"
            : "Sound Card — " + _cfg.DeviceName;
        return Counted("audio", title, lines, running, count, now);
    }
}
