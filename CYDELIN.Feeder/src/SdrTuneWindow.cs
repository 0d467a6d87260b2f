/*
 * Builds the gain-tuning window and keeps it current by polling. A 250 ms timer redraws the live
 * comparison from the session snapshot. A 2 s timer redraws the gain trial from the running
 * service, or from the trial's state file, read once, when reception is stopped. Buttons only
 * forward to the session or service and leave the redraw to the next tick, except Stop Gain Trial,
 * which redraws at once. A trial start goes through the begin callback, bounded by StartWait, and
 * the flags set around it choose the status text. Closing is held back while a start is pending,
 * or while a comparison is active until it has been cancelled and awaited.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CYDELIN.Feeder.Core;
using CYDELIN.Feeder.Core.Tuning;

namespace CYDELIN.Feeder;

/// <summary>The SDR RF gain window: a live comparison of nearby gains and the longer
/// gain trial, both while reception and forwarding continue.</summary>
public sealed class SdrTuneWindow : Window
{
    /// <summary>
    /// Taken once from the service at construction. It is null when there is no service or no live
    /// tuning; then Start stays disabled and Closing never waits.
    /// </summary>
    private readonly LiveSdrSession? session;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock report = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button start = new() { Content = "Compare RF gain" };
    private readonly Button stop = new() { Content = "Cancel and restore" };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Set while Closing awaits the comparison's cancellation, so further close requests in that
    /// time are cancelled without starting a second wait.
    /// </summary>
    private bool closing;

    public bool IsComparing => session?.Snapshot.Active == true;

    public Task StopAndWaitAsync() => session?.CancelAndWaitAsync() ?? Task.CompletedTask;

    private readonly Func<FeederService?> service;
    private readonly Func<Task<string?>>? begin;
    private readonly TextBlock trialAbout = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock trialStatus = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button startTrial = new() { Content = "Start Gain Trial" };
    private readonly Button stopTrial = new() { Content = "Stop Gain Trial" };
    private readonly DispatcherTimer trialTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Text for a start that failed, timed out or was refused. It is shown only while reception is
    /// running and no trial is open.
    /// </summary>
    private string? refused;
    private bool startingTrial;
    /// <summary>
    /// True once begin has answered, whether or not it refused.
    /// </summary>
    private bool restarted;
    /// <summary>
    /// Together with stoppedView, this caches the state-file read so it happens at most once per
    /// window.
    /// </summary>
    private bool stoppedRead;
    private GainTrialView? stoppedView;

    /// <summary>Bounds the wait for a start, so that a stalled stop cannot wedge the button.</summary>
    private static readonly TimeSpan StartWait = TimeSpan.FromMinutes(2);

    public SdrTuneWindow(Func<FeederService?> service, CydelinFeederConfig cfg, string folder,
        Func<Task<string?>>? begin)
    {
        this.service = service;
        this.cfg = cfg;
        this.folder = folder;
        this.begin = begin;
        this.session = service()?.LiveTuning;
        Title = "Tune SDR Reception";
        Width = 680;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => Close();
        // Disabled at once so a second click cannot call Start again before the next Refresh.
        // Refresh re-enables it only while the snapshot state is "Ready".
        start.Click += (_, _) => { start.IsEnabled = false; session?.Start(); };
        stop.Click += (_, _) => session?.Cancel();
        startTrial.Click += async (_, _) => await StartTrialAsync();
        // Redraws right away instead of waiting up to two seconds for the trial timer.
        stopTrial.Click += (_, _) => { service()?.StopTrial(); RefreshTrial(); };
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(22), Spacing = 16,
                Children =
                {
                    new TextBlock { Text = "RF Gain Trial", FontSize = 21, FontWeight = FontWeight.SemiBold },
                    trialAbout, trialStatus,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                        Children = { startTrial, stopTrial } },
                    new Separator(),
                    new TextBlock { Text = "Compare RF gain while receiving", FontSize = 21, FontWeight = FontWeight.SemiBold },
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Reception and forwarding continue. This compares nearby RF gain settings with automatic IF enabled, returning to your starting gain between trials. Allow about five to nine minutes. Your saved settings stay unchanged."
                    },
                    status, report,
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Packet counts are preliminary evidence. Traffic can vary between periods, so this comparison does not choose or apply a winning setting. One comparison is available per receiver run; stop and start reception before repeating it."
                    },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                        Children = { start, stop, close } }
                }
            }
        };
        timer.Tick += (_, _) => Refresh();
        trialTimer.Tick += (_, _) => RefreshTrial();
        // Both panels are refreshed immediately so the window is not blank until the first tick.
        Opened += (_, _) => { timer.Start(); trialTimer.Start(); Refresh(); RefreshTrial(); };
        Closed += (_, _) => { timer.Stop(); trialTimer.Stop(); };
        // The handler is async, so e.Cancel must be set before the first await; the close decision
        // is taken when the handler yields.
        Closing += async (_, e) =>
        {
            // A close is refused while a trial start is pending, which can last up to StartWait.
            if (startingTrial) { e.Cancel = true; return; }
            if (!IsComparing) return;
            e.Cancel = true;
            if (closing) return;
            closing = true;
            await StopAndWaitAsync();
            closing = false;
            // Closing again reruns this handler, which lets the close proceed once IsComparing is
            // false.
            Close();
        };
    }

    private void Refresh()
    {
        var snap = session?.Snapshot;
        status.Text = snap?.Detail ??
            "Start live SDR reception using the field-test launcher, a receiver selected by serial, and a nonzero manual RF gain. Then open Tune.";
        // Any state other than "Ready", including having no session, leaves Start disabled.
        start.IsEnabled = snap?.State == "Ready";
        stop.IsEnabled = snap?.Active == true;
        // The conditional operator binds more loosely than the concatenation, so the log-path
        // suffix belongs to the non-null branch. This is why session! is only reached when there
        // is a snapshot. For example, a baseline period at 280 tenths reads "Period 1: 28.0 dB
        // (starting gain) — " followed by its counts.
        report.Text = snap == null ? "" : string.Join(Environment.NewLine, snap.Periods.Select(p =>
            $"Period {p.Number}: {p.GainTenthDb / 10.0:0.0} dB{(p.Baseline ? " (starting gain)" : "")} — " +
            (p.Counts.Count == 0 ? "no packets" :
                string.Join(", ", p.Counts.Select(x => $"{x.Key}: {x.Value}")))))
            + ((snap.Periods.Count > 0 || snap.Active) ? "\n\nEvidence log: " + session!.LogPath : "");
    }

    private async Task StartTrialAsync()
    {
        // begin is null when the window was given no way to start a trial. The flag also drops
        // clicks made while a start is pending.
        if (begin == null || startingTrial) return;
        startingTrial = true;
        refused = null;
        restarted = false;
        // Redraws now so the starting text shows and the Start Gain Trial button is disabled
        // during the wait.
        RefreshTrial();
        try
        {
            // Bounded: an unresponsive stop must not leave the button wedged. Real
            // refusals come back as text, starting or restarting or not; timing out
            // here means only that the answer did not arrive in time.
            var reason = await begin().WaitAsync(StartWait);
            // Any answer means reception was started again. Only a non-null reason is a refusal.
            restarted = true;
            if (reason != null) refused = "No gain trial began (" + reason + "); SdrTuneTrial is off again.";
        }
        catch (TimeoutException)
        {
            // WaitAsync ends only this wait; the begin task itself is not cancelled.
            refused = $"The start did not say within {StartWait.TotalMinutes:0} minutes whether a gain trial began: its outcome is in the log.";
        }
        catch (Exception ex)
        {
            refused = "The gain trial could not start: " + ex.Message;
        }
        finally
        {
            // Cleared before the redraw so the status leaves the starting text and the button can
            // be enabled again.
            startingTrial = false;
            RefreshTrial();
        }
    }

    /// <summary>The folder under test, kept so the running state can be read back from
    /// its own file when the receiver itself is not running.</summary>
    private readonly string folder;
    private readonly CydelinFeederConfig cfg;

    /// <summary>The open trial the way the window shows it: from the running receiver by
    /// default, and from the state file once the receiver has stopped — the file is
    /// all a stopped trial leaves behind, and reading it needs no running receiver.</summary>
    private void RefreshTrial()
    {
        var svc = service();
        var running = svc?.IsRunning == true;
        // While a start is pending, no view is shown. Otherwise a stopped receiver falls back to
        // the cached state-file view.
        var view = running ? svc!.TrialView() : startingTrial ? null : StoppedView();
        // An open trial comes only from a running receiver. A stopped view contributes only its
        // last result.
        var trial = running ? view?.Open : null;
        // Once the trial shows, the restart notice has served: a stopped or decided trial leaves
        // only its result.
        if (trial != null) restarted = false;
        trialAbout.Text = "Reception and forwarding continue during a trial. The RF gain " +
            "alternates between the current gain and its neighbouring steps in 10-minute blocks for " +
            $"{trial?.Hours ?? cfg.SdrTuneHours} hours. At the end it moves one step only if the " +
            "evidence clears every bound; otherwise it keeps the current gain. Stop ends the trial and applies nothing.";
        var lines = new System.Collections.Generic.List<string>();
        // The first matching case wins: a pending start, then a stopped receiver, then an open
        // trial, then a refusal, then a bare restart notice.
        if (startingTrial) lines.Add("Starting reception again with the gain trial on…");
        else if (!running) lines.Add("Start reception to run a gain trial.");
        else if (trial != null) lines.AddRange(Describe(trial, view!));
        else if (refused != null) lines.Add(refused);
        else if (restarted) lines.Add("Reception started again with SdrTuneTrial on: the trial begins behind the start, or the log says why not.");
        // The last result is added whenever the view has one, including the stopped view.
        if (view?.Last is { } last) lines.Add(Describe(last));
        trialStatus.Text = string.Join(Environment.NewLine, lines);
        startTrial.IsEnabled = !startingTrial && begin != null && svc?.CanStartTrial == true;
        // Stop is only offered while the trial is testing or in its tail. Any other phase, or no
        // open trial, disables it.
        stopTrial.IsEnabled = trial?.Phase is GainTrialPhase.Running or GainTrialPhase.Tail;
    }

    /// <summary>The stopped view, read from the state file once per window: a stopped
    /// trial writes nothing more, so rereading on a timer would only reopen the file.</summary>
    private GainTrialView? StoppedView()
    {
        if (!stoppedRead)
        {
            // Marked as read before the read, so a null result is kept rather than retried on
            // every tick.
            stoppedRead = true;
            stoppedView = GainTrialState.Peek(Path.Combine(folder, "sdr-tune.json"))?.View();
        }
        return stoppedView;
    }

    /// <summary>
    /// Decimal division keeps tenths exact: 297 gives "29.7 dB" and -5 gives "-0.5 dB".
    /// </summary>
    private static string Db(int tenths) => (tenths / 10m).ToString("0.0", CultureInfo.InvariantCulture) + " dB";
    private static string Local(DateTimeOffset at) => at.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    private static System.Collections.Generic.IEnumerable<string> Describe(GainTrial trial, GainTrialView view)
    {
        // Hours left round up and never go below zero: 2.1 h remaining shows "3 h left", and a
        // passed end shows "0 h left". In the tail phase, a missing TailEnds falls back to Ends.
        // Any other phase names the winner only for an Applied decision that has one. Otherwise it
        // shows the lower-cased outcome and any reason, or just "applying" when there is no
        // decision yet.
        yield return trial.Phase switch
        {
            GainTrialPhase.Running => $"Running since {Local(trial.Started)}; ends {Local(trial.Ends)} " +
                $"({Math.Max(0d, Math.Ceiling((trial.Ends - DateTimeOffset.Now).TotalHours)).ToString("0", CultureInfo.InvariantCulture)} h left).",
            GainTrialPhase.Tail => $"The schedule ended {Local(FeederService.ScheduleEnded(trial))}; frames it held count until {Local(trial.TailEnds ?? trial.Ends)}, then the trial is decided.",
            _ => trial.Decision is { } d
                && d.Outcome == GainTrialOutcome.Applied
                && d.Analysis?.WinnerTenthDb is { } winner
                    ? "Decided, applying: " + Db(winner) + " won."
                    : "Decided, " + (trial.Decision is { } v ? "applying: " + v.Outcome.ToString().ToLowerInvariant() + (v.Reason == null ? "" : " (" + v.Reason + ")") : "applying") + "."
        };
        // The arm equal to BaseTenthDb is labelled current.
        yield return "Gains: " + string.Join(", ", trial.ArmsTenthDb.Select(a => Db(a) + (a == trial.BaseTenthDb ? " (current)" : ""))) + ".";
        yield return $"Complete rounds: {view.CompleteRounds} of the {GainTrialAnalysis.MinimumRounds} needed.";
        yield return $"Capture failures: {trial.CaptureFailures} of the {GainTrialLifecycle.CaptureFailuresAllowed} allowed, over {view.Runs} decoder run{(view.Runs == 1 ? "" : "s")}.";
        // Scores pair with the arms after the first, in order, and Zip stops at the shorter list.
        // The format signs nonzero values: 0.0123 shows "+0.012", -0.5 shows "-0.500", and zero
        // shows "0.000".
        yield return view.Scores == null
            ? $"Provisional scores: none until {GainTrialAnalysis.MinimumPopulation} known senders have {GainTrialAnalysis.PopulationMessages} messages each; no decision until the end."
            : "Provisional scores, no decision until the end: " + string.Join(", ", trial.ArmsTenthDb.Skip(1).Zip(view.Scores, (a, s) => Db(a) + " " + s.ToString("+0.000;-0.000;0.000", CultureInfo.InvariantCulture))) + ".";
    }

    private static string Describe(GainTrialResult last)
    {
        var v = last.Decision;
        // The decision time falls back to the trial end when the decision has none.
        var when = Local(v.At ?? last.Ends);
        // An Applied outcome without a winner falls through to the final "stopped" text, as does
        // any outcome not named here.
        return v is { Outcome: GainTrialOutcome.Applied, Analysis.WinnerTenthDb: { } winner }
            ? v.Reason != null
                ? $"Last result: {Db(winner)} won, not applied ({v.Reason}), {when}."
                : $"Last result: {Db(winner)} applied, {when}."
            : v.Outcome == GainTrialOutcome.Keep ? "Last result: the current gain was kept, " + when + "."
            : v.Outcome == GainTrialOutcome.Inconclusive ? "Last result: inconclusive, the gain was kept, " + when + "."
            : v.Outcome == GainTrialOutcome.Aborted ? $"Last result: aborted ({v.Reason}), the gain was kept, {when}."
            : "Last result: stopped, the gain was kept, " + when + ".";
    }
}
