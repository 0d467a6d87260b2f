/*
 * Converts decoder status reports into a DecoderDisplaySnapshot: one row per configured lane, one
 * summary text line and a falling-behind warning. Update chooses one of three paths. A native
 * Genisys snapshot builds per-site rows and returns early. A stopped or incomplete snapshot clears
 * state and shows at most the last recording. Otherwise lane rows are built through Row, Iq,
 * GenisysText and StageText. The instance keeps state between calls so warnings can compare
 * consecutive reports, and Reset drops that state whenever the run changes, so reports must be fed
 * in order to one instance.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace CYDELIN.Feeder.Core;

/// <summary>One lane as the view shows it.</summary>
public sealed record DecoderLaneRow(int Channel, long FrequencyHz, string Frames, string Stages, string? Offset, string? Snr,
	string LastSave, bool OffsetWarning, string? OffsetHint, string? Iq = null, bool IqWarning = false, string? IqHint = null,
	string? Genisys = null);

/// <summary>Turns decoder statuses into what the window shows.</summary>
public sealed class DecoderDisplay {
	/// <summary>IQ lag, in seconds, above which a lane's IQ cell warns.</summary>
	public const double IqLagWarningSeconds = 30;

	/// <summary>
	/// Array position is the sort rank used by Row; a stage not listed here gets rank 4.
	/// </summary>
	private static readonly string[] StageOrder = ["equalizer", "union", "ldx", "ares"];

	/// <summary>
	/// Run id and restart count of the process whose reports are being compared; a change in either
	/// discards the comparison state.
	/// </summary>
	private string? _run;
	private int _restarts;
	/// <summary>
	/// Last status processed, compared by reference so that showing the same report again leaves
	/// the warnings and IQ baselines as they were.
	/// </summary>
	private StatusMessage? _last;
	private double? _behind;
	/// <summary>
	/// Latched from the most recent distinct report and returned on every call until the next one.
	/// </summary>
	private bool _warning;
	/// <summary>
	/// Current and previous reports' IQ lanes keyed by channel, so Iq can spot counters that rose.
	/// </summary>
	private IReadOnlyDictionary<int, IqOnlyLane>? _iq, _iqBefore;

	/// <summary>Updates the display. <paramref name="utcNow"/> is the injectable UTC; null reads the real clock.</summary>
	public DecoderDisplaySnapshot Update(DecoderStatus? snapshot, DateTimeOffset? utcNow = null) {
		// Either a hello or a fault selects the native path, so snapshot is non-null below; the
		// reset keeps stale lane comparisons from surviving a switch back.
		if (snapshot?.NativeHello is not null || snapshot?.NativeFault is not null) {
			Reset();
			var nativeRows = new List<NativeSiteRow>();
			var nativeHello = snapshot.NativeHello;
			var counters = snapshot.NativeStatus?.Counters;
			// With only a fault present there is no hello, so no site rows are produced.
			var nativeSites = nativeHello?.Sites ?? ImmutableArray<GenisysSiteDefinition>.Empty;
			foreach (var site in nativeSites) {
				var title = site.DisplayName + " [" + site.SiteId + "]";
				// A site named in the hello but absent from the counters still gets a row, marked
				// as waiting.
				if (counters is null || !counters.Sites.TryGetValue(site.SiteId, out var sc)) {
					nativeRows.Add(new NativeSiteRow(site.SiteId, title + " — waiting for status.") { Title = title, Detail = "Waiting for status." });
					continue;
				}
				// A replayed file's datagrams live in the past, so a replay counts as active and shows its captured time instead of an age.
				var replayInput = nativeHello!.InputKind == "sd9-replay";
				var now = utcNow ?? DateTimeOffset.UtcNow;
				// The age is clamped at zero, so a message stamped ahead of the clock shows 0.0;
				// for example, 3.25 s elapsed shows as "3.3 s since last message" (rounded by the
				// "0.0" format).
				var heard = sc.LastMessageUtc is not { } last ? "no message yet (quiet)"
					: replayInput ? "captured at " + last.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
					: Math.Max(0, (now - last).TotalSeconds).ToString("0.0", CultureInfo.InvariantCulture) + " s since last message"; var tail
					= $"{sc.Datagrams} datagrams, {sc.Acknowledgements} ACK, {sc.Indications} indications, {sc.Checkbacks} checkbacks; {heard}; " + $"foreign {sc.ForeignPeer}, oversize {sc.Oversize}, truncated {sc.Truncated}.";
				// Zero datagrams is Absent even for a replay; a live site with datagrams but no
				// timestamp, or a last message older than the active window, is Quiet.
				var reception = sc.Datagrams == 0 ? Reception.Absent
					: replayInput || (sc.LastMessageUtc is { } when && now - when <= ChannelActivity.ActiveWindow) ? Reception.Active
					: Reception.Quiet;
				nativeRows.Add(new NativeSiteRow(site.SiteId, title + " — " + tail) { Title = title, Detail = tail, Reception = reception, LastHeard = sc.LastMessageUtc });
			}
			var fault = snapshot.NativeFault;
			// The incomplete-log note appears only when counters exist and report Complete as
			// false.
			var nativeText = fault is null
				? "Genisys — " + (nativeHello?.InputKind == "sd9-replay" ? "recorded replay" : "live UDP") + "; " + snapshot.State.ToString().ToLowerInvariant() + "." + (counters?.InputLog.Complete == false ? " Input diagnostic log is incomplete." : "")
				: "Native input failed: " + fault;
			// The native path returns no lane rows, an empty summary and no warning; its content
			// travels in NativeText and NativeSites.
			return new DecoderDisplaySnapshot([],
				"", false, null) { NativeText = nativeText, NativeSites = nativeRows };
		}
		var hello = snapshot?.Hello;
		var status = snapshot?.Status;
		// A stopped or failed snapshot clears the display too: otherwise the last capture's numbers would sit there labelled as a stopped decoder.
		var reset = hello is null || hello.Lanes is null || status is null || snapshot!.State is DecoderState.Idle or DecoderState.Stopping or DecoderState.Exited or DecoderState.Failed;
		if (reset) {
			Reset();
			// The final recording's fate survives a stop and a failure. Only at quiescence, so a live recording never appears here as "last run".
			var quiescent = snapshot is not null && snapshot.State is DecoderState.Idle or DecoderState.Failed;
			var final = quiescent ? snapshot!.FinalRecording : null;
			return new DecoderDisplaySnapshot([],
				final is null ? "" : final.Error is { } error ? "Baseband (last run) unreadable (" + error + ")" : "Baseband (last run): " + Baseband(final), false, null);
		}
		// A resumed decoder is a new process that numbers its checkpoints from scratch; those rows are not a regression of the run they resumed.
		if (_run != hello!.Run || _restarts != snapshot!.Restarts) {
			Reset();
			_run = hello.Run;
			_restarts = snapshot.Restarts;
		}
		// Behind is compared only between consecutive reports: a rise of more than a second warns.
		if (!ReferenceEquals(_last, status)) {
			var behind = status!.Sdr?.BehindMs;
			_warning = behind is { } now && _behind is { } was && now - was > 1000;
			_behind = behind;
			// Captured before the swap below, so the IQ counters can be compared with the prior report.
			_iqBefore = _iq;
			// ToDictionary throws on a repeated key, so each channel may appear only once in the
			// IQ lanes (and in the status lanes below).
			_iq = status.IqOnly?.Lanes.ToDictionary(l => l.Channel);
			_last = status;
		}
		var lanes = status!.Lanes?.ToDictionary(l => l.Channel);
		bool iqMode = hello!.IqOnly is not null;
		// Rows follow the hello's lanes in channel order; a status lane with no hello lane is
		// ignored, and a hello lane without status gets a row of dashes.
		var rows = hello.Lanes.OrderBy(l => l.Channel)
			.Select(l => Row(l, lanes is not null && lanes.TryGetValue(l.Channel, out var s) ? s : null, iqMode, _iq is null ? null : _iq.GetValueOrDefault(l.Channel), _iqBefore is null ? null : _iqBefore.GetValueOrDefault(l.Channel), hello.GenisysRfl))
			.ToArray();
		var c = status.Capture;
		// Rail samples are reported only for an RTL-SDR or when no radio is named.
		var clipping = hello.Sdr is not null && hello.Sdr.Radio != "rtlsdr" ? "" : $"; IQ rail samples: {c.Clipped}";
		var rates = $"{c.Blocks} blocks, {c.Gaps} gaps, {c.LostSamples} lost samples, {c.Starved} starved, {c.QueueDrops} queue drops, queue peak {c.QueuePeak}, longest return gap {c.MaxReturnGapMs} ms{clipping}";
		// The gain the radio was given, which no status frame reports.
		var gain = hello.Sdr?.GainText;
		// Gain precedence: the hello's GainText, then a dash for a radio other than an RTL-SDR,
		// then the reported GainDb, then "auto". The whole tuning part is omitted when the status
		// carries no SDR section.
		var tuning = status.Sdr is { } sdr ? $"; PPM: {sdr.Ppm}; Gain: {gain ?? (hello.Sdr is not null && hello.Sdr.Radio != "rtlsdr" ? "—" : (sdr.GainDb is { } g ? Number(g) + " dB" : "auto"))}; Behind: {Measurement(sdr.BehindMs, " ms")}" + (sdr.Dropped is { } drops ? "; Dropped: " + drops.ToString("N0", CultureInfo.InvariantCulture) : "") : "";
		var tuner = hello.Sdr is { } tunerHello ? "Tuner: " + tunerHello.Tuner + "; " : "";
		var iq = status.IqOnly?.Error is { } iqBad ? "; IQ status unreadable (" + iqBad + ")" : "";
		// A recording that reports an error shows only that error, not its byte counts.
		var baseband = status.Recording is { } recording ? recording.Error is { } bad ? "; baseband status unreadable (" + bad + ")" : "; Baseband: " + Baseband(recording) : "";
		return new DecoderDisplaySnapshot(rows,
			tuner + rates + tuning + iq + baseband, _warning, _warning ? "Decoder is falling behind; check system load" : null);
	}

	/// <summary>
	/// Sizes are decimal gigabytes; for example, 1,234,567,890 bytes in one file reads "1.23 GB in
	/// 1 recording".
	/// </summary>
	private static string Baseband(RecordingStatus r) => (!r.Recording
		? $"stopped ({r.Reason ?? "no reason given"}), {Gb(r.Bytes)} GB in {Recordings(r.Files)}"
		: $"recording, {Gb(r.Bytes)} GB in {Recordings(r.Files)}, folder {Gb(r.FolderBytes)} of {Gb(r.CapBytes)} GB") + (r.Clipped > 0 ? $", {r.Clipped} clipped" : "");

	/// <summary>
	/// _restarts is left as is; clearing _run is enough to make the next live report take the
	/// new-run branch in Update.
	/// </summary>
	private void Reset() {
		_run = null;
		_last = null;
		_behind = null;
		_warning = false;
		_iq = _iqBefore = null;
	}

	private static DecoderLaneRow Row(LaneHello hello, LaneStatus? lane, bool iqMode, IqOnlyLane? iq, IqOnlyLane? before, GenisysTones? tones) {
		// IQ cells are filled only when the hello declares IQ-only mode; otherwise all three are
		// null.
		var (iqText, iqWarn, iqHint) = iqMode ? Iq(iq, before) : (null as string, false, null as string);
		// The Genisys cell appears when either tones are configured or the lane reports Genisys
		// status, including for a lane with no status yet.
		var genisys = tones is not null || lane?.GenisysRfl is not null ? GenisysName(tones) + ": " + GenisysText(tones, lane?.GenisysRfl) : null;
		if (lane is null) {
			return new DecoderLaneRow(hello.Channel, hello.FrequencyHz, "—", "—", "—", "—", "none yet", false, null, iqText, iqWarn, iqHint, genisys);
		}
		var frames = $"{lane.Frames.Raw} raw, {lane.Frames.Equalized} equalized, {lane.Frames.Ldx} LDX, {lane.Frames.Ares} ARES, {lane.Duplicates} duplicates, {lane.Idles} idles";
		if (iqMode) {
			// The prefix marks these FM counts as the comparison path, naming ARES or CYDELIN from
			// the IQ lane's protocol.
			frames = (iq?.Protocol == "ares" ? "FM (comparison; ARES sent only as fallback): " : "FM (comparison; CYDELIN sent only as fallback): ") + frames;
		}
		// Stage order is the decoder's own: equalizer, union, LDX, ARES. Unknown stages go last.
		var stages = string.Join(", ", lane.Stages.OrderBy(s => { var at = Array.IndexOf(StageOrder, s.Stage); return at < 0 ? StageOrder.Length : at; }).Select(StageText));
		// Save and archive errors are appended to the save text instead of replacing it, so the
		// last good checkpoint stays visible.
		var save = lane.LastSave is null ? "none yet" : $"checkpoint {lane.LastSave.Checkpoint} at {lane.LastSave.Utc}";
		if (lane.SaveError is { } saveError) {
			save += "; save error: " + saveError;
		}
		if (lane.ArchiveError is { } archive) {
			save += "; archive error: " + archive;
		}
		// The threshold is inclusive: an offset of −5000 Hz warns, 4999 Hz does not.
		bool warning = lane.OffsetHz is { } off && Math.Abs(off) >= 5000;
		// A missing reading shows as a dash, never as zero.
		return new DecoderLaneRow(hello.Channel, hello.FrequencyHz, frames, stages, Measurement(lane.OffsetHz, " Hz"), Measurement(lane.SnrDb, " dB"), save, warning, warning ? "Set PPM Correction" : null, iqText, iqWarn, iqHint, genisys);
	}

	/// <summary>Names the Genisys profile from the lane's tones and baud rate.</summary>
	public static string GenisysName(GenisysTones? tones) => tones is { Error: null, MarkHz: 1200, SpaceHz: 2200 }
		? (tones.Baud ?? 300) switch { 1200 => "Genisys 202T", 300 => "Genisys 202T 300", _ => "Genisys RFL" }
		: "Genisys RFL";

	/// <summary>Describes the lane's Genisys tones and report.</summary>
	public static string GenisysText(GenisysTones? tones, GenisysReport? report) {
		// Neither configured tones nor a report means Genisys is off for this lane.
		if (tones is null && report is null) {
			return "Off";
		}
		// The tones this lane was configured for.
		string configured;
		if (tones is not null) {
			configured = tones.Error is not null ? "tones unreadable (" + tones.Error + ")" : $"mark {Number(tones.MarkHz)} Hz, space {Number(tones.SpaceHz)} Hz";
		} else {
			configured = "tones unavailable";
		}
		if (report is null) {
			return configured + "; no status yet";
		}
		if (report.Error is { } bad) {
			return configured + "; status unreadable (" + bad + ")";
		}
		// A non-null Masters count is shown even when it is zero.
		string office = report.Masters is { } ignored ? $" ({ignored} from the office, not sent)" : "";
		var text = $"{report.Frames} frames{office}, {report.Checked} CRC checks, {report.CrcFailures} CRC failures, {report.Acks} ACKs; " + configured;
		// A failed state adds its reason after the counts rather than hiding them.
		return report.State?.Failed == true ? text + "; failed (" + report.State.FailedReason + ")" : text;
	}

	/// <summary>
	/// Returns the IQ cell text, whether it warns and a hint joining every reason for the warning.
	/// </summary>
	private static (string? Text, bool Warning, string? Hint) Iq(IqOnlyLane? iq, IqOnlyLane? before) {
		if (iq is null) {
			return ("IQ: —", false, null);
		}
		var reason = iq.Reason ?? "no reason given";
		var ares = iq.Protocol == "ares";
		// ARES lanes omit the idle count and add a failed-FCS count; refusal, veto and fallback
		// counts appear only when above zero.
		var text = (ares ? $"IQ (ARES): {iq.Frames} frames, " : $"IQ: {iq.Frames} frames, {iq.Idles} idles, ")
			+ (iq.Refused > 0 ? $"{iq.Refused} refused, " : "")
			+ (iq.Vetoes > 0 ? $"{iq.Vetoes} vetoed, " : "")
			+ (iq.Fallbacks > 0 ? $"{iq.Fallbacks} FM fallbacks, " : "")
			+ (iq.FallbacksRefused > 0 ? $"{iq.FallbacksRefused} fallbacks refused, " : "")
			+ (ares ? $"{iq.FcsFailed} failed FCS, " : "")
			+ "lag " + Number(iq.LagSeconds) + " s, " + (iq.Active ? "active" : "stopped (" + reason + ")");
		var hints = new List<string>();
		if (!iq.Active) {
			hints.Add("IQ decoding stopped on this channel: " + reason);
		}
		// Segment errors and input drops warn only when they grew since the previous distinct
		// report: 3 then 5 warns, and 5 again clears it. The first report after a reset has no
		// baseline and cannot warn for these.
		if (before is not null && iq.SegmentErrors > before.SegmentErrors) {
			hints.Add("IQ segments failed (see the log)");
		}
		if (before is not null && iq.InputDrops > before.InputDrops) {
			hints.Add("IQ input dropped: the PC is not keeping up");
		}
		// The comparison is strict, so a lag of exactly 30 s does not warn.
		if (iq.LagSeconds > IqLagWarningSeconds) {
			hints.Add("IQ is " + Number(iq.LagSeconds) + " s behind");
		}
		return (text, hints.Count > 0, hints.Count > 0 ? string.Join("; ", hints) : null);
	}

	/// <summary>Describes one decoder stage's state.</summary>
	public static string StageText(StageState stage) {
		var name = stage.Stage switch { "ldx" => "LDX", "ares" => "ARES", _ => stage.Stage };
		// Failed takes precedence over Off; stage names other than ldx and ares are shown as
		// given.
		return stage.Failed ? name + " failed (" + stage.FailedReason + ")" : stage.Off ? name + " off" : name + " active";
	}

	/// <summary>
	/// At most two decimals with trailing zeros dropped: 3.456 gives "3.46" and 12.0 gives "12".
	/// </summary>
	private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

	private static string Gb(long bytes) => (bytes / 1e9).ToString("0.00", CultureInfo.InvariantCulture);

	private static string Recordings(long count) => count == 1 ? "1 recording" : $"{count} recordings";

	/// <summary>
	/// A null reading shows as a dash.
	/// </summary>
	private static string Measurement(double? value, string unit) => value is not { } v ? "—" : Number(v) + unit;
}
