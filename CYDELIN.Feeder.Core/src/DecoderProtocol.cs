/*
 * Turns each line of the decoder's JSON output into a typed message, or into null with a reason.
 * Parse first requires an object with a string type and exactly the current protocol version, then
 * routes by type to small readers that build records from the root element. Those readers share a
 * set of strict accessors (Prop, Obj, Arr, Str, Int, Num, Bool) that throw FormatException on a
 * missing or mistyped field, and Parse turns those throws into the error text. A few optional
 * blocks are read leniently and become null rather than rejecting the line. StatusSamples is a
 * separate, cheaper path that reads only a status line's sample count.
 */
using System.Linq;
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// The reading side of the decoder protocol: every consumer parses its lines here.
/// A consumer either understands a version or rejects the line: it does not guess.
/// </summary>
public static partial class DecoderProtocol
{
	/// <summary>
	/// The only version Parse accepts: a line whose v is any other number, or is not a whole
	/// number, is rejected before its type is looked at.
	/// </summary>
	public const int Version = 1;

	/// <summary>Parses one output line into its typed message, or returns null with the reason.</summary>
	public static DecoderMessage? Parse(string line, out string? error)
	{
		// Cleared up front so that every successful return leaves error null; each failure branch
		// sets it before returning null.
		error = null;
		try
		{
			// The document lives only for this call, so every value is read from it while the
			// using is in scope.
			using var document = JsonDocument.Parse(line);
			var root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
			{
				error = "not a JSON object";
				return null;
			}
			// Checked before the version, so a line that lacks type reports "no type" even when
			// its version is also wrong.
			if (!root.TryGetProperty("type", out var typeProperty) || typeProperty.ValueKind != JsonValueKind.String)
			{
				error = "no type";
				return null;
			}
			// The version must be a JSON number that fits an int and equals Version: "1" as a
			// string, 1.5 or 2 all fail here.
			if (!root.TryGetProperty("v", out var versionProperty)
				|| versionProperty.ValueKind != JsonValueKind.Number
				|| !versionProperty.TryGetInt32(out var version)
				|| version != Version)
			{
				error = $"not protocol version {Version}";
				return null;
			}
			var type = typeProperty.GetString()!;
			// The genisys tier owns its own vocabulary: a new kind is one branch there,
			// and no change here beyond routing the prefix.
			if (type.StartsWith("genisys_", StringComparison.Ordinal))
				return GenisysDecoderProtocol.Parse(root) with { Raw = line };
			// Status and bye share most fields, but bye carries a reason and no epoch or top-level
			// stages, and its lanes are read without stages. Any type this switch does not know
			// becomes an UnknownMessage instead of an error.
			return type switch
			{
				"hello" => ParseHello(root),
				"rf_observation" => new RfObservationMessage(),
				"sdr_tuning" => ParseSdrTuning(root, line),
				"frame" => ParseFrame(root),
				"status" => new StatusMessage(
					Str(root, "utc"),
					Int(root, "samples"),
					Int(root, "epoch"),
					Capture(Obj(root, "capture")),
					TopStages(root),
					Sources(Obj(root, "frames")),
					Int(root, "duplicates"),
					Int(root, "idles"),
					StageFailures(Obj(root, "stage_failures")),
					Save(Prop(root, "last_save")),
					StrOrNull(root, "save_error"),
					StrOrNull(root, "archive_error"),
					Int(root, "output_dropped"),
					Int(root, "log_dropped"),
					line,
					ParseLanes(root, l => ParseLaneStatus(l, withStages: true), l => l.Channel),
					ParseSdrHealth(root),
					AudioDiversityStatus.ReadOptional(root),
					IqOnlyBlock.ReadOptional(root),
					RecordingStatus.ReadOptional(root),
					GenisysReport.ReadOptional(root),
					ParseGainTrialStatus(root),
					AresRulesStatus.ReadOptional(root)),
				"bye" => new ByeMessage(
					Str(root, "utc"),
					Str(root, "reason"),
					Int(root, "samples"),
					Capture(Obj(root, "capture")),
					Sources(Obj(root, "frames")),
					Int(root, "duplicates"),
					Int(root, "idles"),
					StageFailures(Obj(root, "stage_failures")),
					Save(Prop(root, "last_save")),
					StrOrNull(root, "save_error"),
					StrOrNull(root, "archive_error"),
					Int(root, "output_dropped"),
					Int(root, "log_dropped"),
					line,
					ParseLanes(root, l => ParseLaneStatus(l, withStages: false), l => l.Channel),
					ParseSdrHealth(root),
					AudioDiversityStatus.ReadOptional(root),
					IqOnlyBlock.ReadOptional(root),
					RecordingStatus.ReadOptional(root),
					GenisysReport.ReadOptional(root),
					ParseGainTrialStatus(root),
					AresRulesStatus.ReadOptional(root)),
				"gain_block" => ParseGainBlock(root),
				// A radio whose identity is not a serial still names itself; a line without
				// the newer keys reads them as empty and its radio as rtlsdr.
				"sdr_device" => new SdrDeviceMessage(
					Int(root, "index"),
					Str(root, "serial"),
					Str(root, "name"),
					root.TryGetProperty("manufacturer", out _) ? Str(root, "manufacturer") : "",
					root.TryGetProperty("product", out _) ? Str(root, "product") : "",
					root.TryGetProperty("radio", out _) ? Str(root, "radio") : "rtlsdr"),
				"device" => new DeviceMessage(
					Int(root, "index"),
					Str(root, "name"),
					Int(root, "channels")),
				_ => new UnknownMessage(type),
			};
		}
		catch (JsonException)
		{
			// JsonDocument.Parse throws JsonException on text that is not well-formed JSON, which
			// is reported with this fixed reason.
			error = "not JSON";
			return null;
		}
		catch (Exception exception) when (exception is FormatException or InvalidOperationException or ArgumentException or OverflowException)
		{
			// The accessors' own messages become the reason, e.g. "channel must be from 1 to 10"
			// or "lanes must contain distinct channels"; ToDictionary's duplicate-key
			// ArgumentException also lands here.
			error = exception.Message;
			return null;
		}
	}

	/// <summary>A status line's sample count alone: the cheapest progress signal for a log.</summary>
	public static long? StatusSamples(string line)
	{
		// Never throws for bad JSON: malformed text, a non-status type, or a samples value that is
		// not a whole number all give null.
		try
		{
			using var document = JsonDocument.Parse(line);
			var root = document.RootElement;
			return root.ValueKind == JsonValueKind.Object
				&& root.TryGetProperty("type", out var type)
				&& type.ValueKind == JsonValueKind.String
				&& type.GetString() == "status"
				&& root.TryGetProperty("samples", out var samples)
				&& samples.ValueKind == JsonValueKind.Number
				&& samples.TryGetInt64(out var value)
				? value : null;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>A decoder's report of one retune, kept with the session that requested it.</summary>
	private static SdrTuningMessage ParseSdrTuning(JsonElement e, string line)
	{
		// JsonDocument keeps duplicate keys, so names can hold a key twice; the Distinct count
		// below is what rejects a repeated key.
		var names = e.EnumerateObject().Select(p => p.Name).ToArray();
		// The event is retained structurally, but its run identity and total diagnostic
		// size are checked before we retain the envelope. 16 KiB covers this key set and
		// either schema's largest operator fields by a wide margin while bounding a bad
		// local decoder's allocation and memory.
		if (line.Length > 16384 || names.Length != 4
			|| names.Distinct().Count() != 4
			|| names.Any(n => n is not "v" and not "type" and not "run" and not "event"))
		{
			throw new FormatException("Invalid tuning envelope.");
		}
		// The event is kept as raw JSON text and is not interpreted here; it must be an object of
		// at most 8192 characters.
		string run = Str(e, "run"), eventJson = Obj(e, "event").GetRawText();
		if (string.IsNullOrWhiteSpace(run) || run.Length > 128
			|| eventJson.Length > 8192)
		{
			throw new FormatException("Invalid tuning identity/size.");
		}
		return new SdrTuningMessage(run, eventJson);
	}

	/// <summary>
	/// A hello is one feed with its state, or an "sdr" or "iq" input with a "lanes" list
	/// that replaces the top-level state.
	/// </summary>
	private static HelloMessage ParseHello(JsonElement e)
	{
		// The input object is required even for a plain feed, because the source text is built
		// from it below.
		var input = Obj(e, "input");
		var sdrPresent = Optional(input, "sdr");
		var iqPresent = Optional(input, "iq");
		var sdr = sdrPresent ? ParseSdrInput(Obj(input, "sdr")) : null;
		var iq = iqPresent ? ParseIqInput(Obj(input, "iq")) : null;
		var lanes = ParseLanes(e, ParseLaneHello, l => l.Channel);
		var fanOut = sdr is not null || iq is not null;
		// A fan-out hello (sdr or iq input) must carry a non-empty lanes list and an explicit null
		// state, because the lanes carry the state instead.
		if (fanOut && (lanes is null || Prop(e, "state").ValueKind != JsonValueKind.Null))
			throw new FormatException("SDR/IQ hello requires lanes and null state");
		if (sdr is not null && iq is not null)
			throw new FormatException("input has both sdr and iq");
		// The converse rule: a plain feed with lanes is rejected, so lanes appear exactly when the
		// input is sdr or iq.
		if (!fanOut && lanes is not null)
			throw new FormatException("lanes require SDR/IQ input");
		// The top-level state is read without its files; for a fan-out hello it is null and Loaded
		// reads "per channel".
		var state = fanOut ? null : ParseLaneState(Obj(e, "state"), withFiles: false);
		// A source that says neither device nor file is reported as its raw object.
		var source = input.TryGetProperty("device", out _) ? "device " + Str(input, "device")
			: input.TryGetProperty("file", out _) ? "file " + Str(input, "file")
			: input.GetRawText();
		// An absent protocols key defaults to ["cydelin"]; a present one must be an array of strings
		// only.
		return new HelloMessage(
			Str(e, "version"), StrOrNull(e, "exe_sha256"), Str(e, "run"),
			source, Num(e, "sample_rate"), Int(e, "epoch_seconds"),
			state?.Loaded ?? "per channel", state?.Checkpoint, state?.SkippedCheckpoints ?? Array.Empty<string>(),
			StrOrNull(e, "archive"), Str(e, "utc"),
			e.TryGetProperty("protocols", out _) ? Arr(e, "protocols").Select(p =>
				p.ValueKind == JsonValueKind.String ? p.GetString()! : throw new FormatException("protocols holds a non-string")).ToList() : ["cydelin"],
			lanes, sdr, iq,
			AudioDiversityStatus.ReadOptional(e),
			IqOnlyBlock.ReadOptional(e),
			RecordingStatus.ReadOptional(e),
			GenisysTones.ReadOptional(e));
	}

	/// <summary>A present key holding a value: a null key (or an absent one) is no optional field at all.</summary>
	private static bool Optional(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind is not JsonValueKind.Null;

	/// <summary>A lane's channel number, from 1 to 10.</summary>
	private static int Channel(JsonElement e)
	{
		// Bounds 1 to 10 inclusive: 0 or 11 is rejected, 10 is accepted, and the cast is then
		// always in range.
		var value = Int(e, "channel");
		if (value is < 1 or > SdrSettings.MaxChannel)
			throw new FormatException($"channel must be from 1 to {SdrSettings.MaxChannel}");
		return (int)value;
	}

	/// <summary>A whole number for a field the protocol declares 32-bit: anything beyond that is rejected, not narrowed.</summary>
	private static int Int32(JsonElement e, string name)
	{
		var value = Int(e, name);
		// A value such as 3000000000 passes Int as a long but is rejected here rather than wrapped
		// by the cast.
		if (value is < int.MinValue or > int.MaxValue)
			throw new FormatException(name + " exceeds a 32-bit whole number");
		return (int)value;
	}

	/// <summary>An optional number: null where the field holds null.</summary>
	private static double? NumOrNull(JsonElement e, string name) =>
		Prop(e, name).ValueKind is not JsonValueKind.Null ? Num(e, name) : null;

	/// <summary>A message's lanes, or null where the key is absent or null; their channels must be distinct.</summary>
	private static IReadOnlyList<T>? ParseLanes<T>(JsonElement e, Func<JsonElement, T> parse, Func<T, int> channel)
	{
		// Returns null for an absent or null lanes key; a key that holds something other than an
		// array throws in Arr.
		if (!Optional(e, "lanes"))
			return null;
		var lanes = Arr(e, "lanes").Select(parse).ToList();
		// An empty array is rejected along with repeated channels: channels [1, 2, 1] give a count
		// of 3 but only 2 distinct, so the line fails.
		if (lanes.Count == 0 || lanes.Select(channel).Distinct().Count() != lanes.Count)
			throw new FormatException("lanes must contain distinct channels");
		return lanes;
	}

	/// <summary>A decoder's saved load, as-is, with or without its snapshot files.</summary>
	private static DecoderLaneState ParseLaneState(JsonElement e, bool withFiles = true) => new(
		Str(e, "loaded"), IntOrNull(e, "checkpoint"),
		withFiles ? StateFiles(Obj(e, "files")) : new Dictionary<string, string>(),
		Arr(e, "skipped").Select(s => $"{Int(s, "checkpoint")}: {Str(s, "reason")}").ToList());

	/// <summary>The snapshot's file names and base64 contents, whatever names its channels use.</summary>
	private static IReadOnlyDictionary<string, string> StateFiles(JsonElement e)
	{
		// Assignment through the indexer means that a name repeated in the object keeps its last
		// value instead of throwing.
		var files = new Dictionary<string, string>();
		foreach (var property in e.EnumerateObject())
			files[property.Name] = property.Value.ValueKind == JsonValueKind.String
				? property.Value.GetString()!
				: throw new FormatException("state files holds a non-string");
		return files;
	}

	/// <summary>
	/// A lane's state is always read with its files, unlike the hello's top-level state.
	/// </summary>
	private static LaneHello ParseLaneHello(JsonElement e) => new(
		Channel(e), Int(e, "frequency_hz"), ParseLaneState(Obj(e, "state")), StrOrNull(e, "archive"));

	/// <summary>A live device source: one radio, its tuning and the gain it set.</summary>
	private static SdrInput ParseSdrInput(JsonElement e)
	{
		// An absent or non-string radio is taken as rtlsdr, the same default that sdr_device lines
		// use.
		var radio = e.TryGetProperty("radio", out var r) && r.ValueKind == JsonValueKind.String
			? r.GetString()! : "rtlsdr";
		// Unlike the required fields, a native_rate that is missing, not a number or not finite
		// becomes null instead of rejecting the hello.
		var nativeRate = e.TryGetProperty("native_rate", out var n)
			&& n.ValueKind == JsonValueKind.Number && n.TryGetDouble(out var rate) && double.IsFinite(rate)
			? (double?)rate : null;
		// The structured gain telemetry is read only for an rtlsdr radio.
		var rtl = radio == "rtlsdr";
		string? gainProblem = null;
		// gainProblem is filled through the out argument only on the rtlsdr path; for other radios
		// it stays null and RadioGainText supplies the gain text instead.
		var gainTelemetry = rtl ? Tuning.RtlGainTelemetry.ReadOptional(e, out gainProblem) : null;
		// Both the parsed study and a bare presence flag are passed, so a consumer can tell an
		// absent study from one that is present but unreadable (info null, flag true).
		return new(Int(e, "index"), Str(e, "serial"), Str(e, "name"), Str(e, "tuner"), Str(e, "side"), Int(e, "center_hz"), Num(e, "rate"),
		Int32(e, "ppm"), NumOrNull(e, "gain_db"), gainTelemetry, gainProblem,
		ParseGainTrialInfo(e), Optional(e, "gain_trial"), radio, nativeRate,
		// The radio's own rendering of the gain it set, for every radio but rtlsdr.
		rtl ? null : RadioGainText(e));
	}

	/// <summary>The radio's own words for the gain it set, read from its gain object by format; null where it cannot be read.</summary>
	private static string? RadioGainText(JsonElement sdr)
	{
		// Local lenient readers: a missing or mistyped member yields null, which falls through to
		// the null arms of the switch below.
		int? Whole(JsonElement o, string name) => o.TryGetProperty(name, out var v)
			&& v.ValueKind is JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
		bool? Flag(JsonElement o, string name) => o.TryGetProperty(name, out var v)
			&& v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
		if (!sdr.TryGetProperty("gain", out var g) || g.ValueKind is not JsonValueKind.Object
			|| !g.TryGetProperty("format", out var format) || format.ValueKind is not JsonValueKind.String)
			return null;
		// For example, airspy-gain/1 with mode linearity and step 12 gives "linearity 12";
		// sdrplay-gain/1 with lna_state 3 and agc false gives "LNA state 3, IF gain reduction 40
		// dB" when if_gain_reduction is 40. An unknown format gives null.
		return format.GetString() switch
		{
			"airspy-gain/1" or "hydrasdr-gain/1" => TextProperty(g, "mode") switch
			{
				"auto" => "auto",
				"linearity" when Whole(g, "step") is { } s => $"linearity {s}",
				_ => null,
			},
			"sdrplay-gain/1" when Whole(g, "lna_state") is { } lna =>
				Flag(g, "agc") switch
				{
					true => $"LNA state {lna}, IF auto",
					false when Whole(g, "if_gain_reduction") is { } reduction => $"LNA state {lna}, IF gain reduction {reduction} dB",
					_ => null,
				},
			_ => null,
		};
	}

	/// <summary>An optional gain-tuning study on the sdr input: its base, arms, timing and seed; null where it is absent or cannot be read, a hello never broken by it.</summary>
	private static GainTrialInfo? ParseGainTrialInfo(JsonElement sdr)
	{
		// Everything below is caught and turned into null, so a malformed study never rejects the
		// hello that carries it.
		if (!Optional(sdr, "gain_trial"))
			return null;
		try
		{
			var g = Obj(sdr, "gain_trial");
			var arms = Arr(g, "arms").Select(arm => arm.ValueKind == JsonValueKind.Number && arm.TryGetInt32(out var i)
				? i : throw new FormatException("arms holds a gain that is not a whole number")).ToList();
			// The first arm must equal base: base 300 with arms [300, 400, 200] passes, while
			// [400, 300] or an empty list is rejected and gives null.
			if (arms.Count == 0 || arms[0] != Int32(g, "base"))
				throw new FormatException("arms must start with the base");
			var seed = Prop(g, "seed");
			// The seed is read as an unsigned 64-bit value, so a negative or fractional seed
			// fails.
			if (seed.ValueKind is not JsonValueKind.Number || !seed.TryGetUInt64(out var sequence))
				throw new FormatException("seed is not a whole number from 0");
			return new GainTrialInfo(Int32(g, "base"), arms, Int(g, "block_seconds"),
				Int(g, "settle_seconds"), sequence, Int(g, "seconds"));
		}
		catch (Exception exception) when (exception is FormatException or InvalidOperationException)
		{
			return null;
		}
	}

	/// <summary>The gain-study tag on a decoded record: its block index and score; the pair lands whole or is rejected with a reason.</summary>
	private static GainTrialTag? ParseGainTrialTag(JsonElement e)
	{
		// Reject duplicate names first: a later key would otherwise silently win.
		var keys = new HashSet<string>(StringComparer.Ordinal);
		// Checked first because TryGetProperty would otherwise pick one of two same-named keys
		// without any error.
		foreach (var p in e.EnumerateObject())
			if (!keys.Add(p.Name))
				throw new FormatException("gain_trial's " + p.Name + " is written twice");
		// An absent block key throws through Prop; an explicit null block is allowed and means the
		// record is outside a scored block.
		var block = IntOrNull(e, "block");
		if (block is < 0)
			throw new FormatException("gain_trial's block is negative");
		// A missing score reads as false. For example, {"block":3,"score":true} gives (3, true),
		// {"block":null,"score":false} gives (null, false), and {"block":2} is rejected just
		// below.
		var score = e.TryGetProperty("score", out var scoreValue) ? scoreValue.ValueKind switch
		{
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			_ => throw new FormatException("gain_trial's score is not a boolean"),
		} : false;
		// Identity is the pair: a block without its score, or a score without its block,
		// is an unprovable claim and is rejected.
		if (block is not null && !e.TryGetProperty("score", out _))
			throw new FormatException("gain_trial's block comes without its score");
		// The other half of the pair rule: {"block":null,"score":true} is rejected, while a null
		// block with a false score is accepted.
		return block is null && score ? throw new FormatException("gain_trial scores without a block") : new GainTrialTag(block, score);
	}

	/// <summary>An optional gain-tuning study's state on a status line; null where it is absent or cannot be read.</summary>
	private static GainTrialStatus? ParseGainTrialStatus(JsonElement e)
	{
		// As with the hello's study, any read failure yields null so that the status line itself
		// still parses.
		if (!Optional(e, "gain_trial")) return null;
		try
		{
			var g = Obj(e, "gain_trial");
			// A negative block such as -1 is kept as null rather than as an index.
			var block = IntOrNull(g, "block");
			return new GainTrialStatus(Str(g, "state"), TextOrNull(g, "fault"),
				block is >= 0 ? block : null);
		}
		catch (Exception exception) when (exception is FormatException or InvalidOperationException)
		{
			return null;
		}
	}

	/// <summary>One gain-study block with its counts, its void flag and its per-lane measurements.</summary>
	private static GainBlockMessage ParseGainBlock(JsonElement e) => new(
		Int(e, "block"), Int(e, "round"), Int32(e, "gain_tenth_db"),
		Int(e, "start_sample"), Int(e, "scored_from"), Int(e, "end_sample"),
		Int(e, "scored_samples"), Int(e, "clipped_scored"), Int(e, "clipped_block"),
		Num(e, "worst_second_ppm"), Bool(e, "capture_loss"), Bool(e, "void"), TextOrNull(e, "void_reason"),
		ParseLanes(e, ParseGainBlockLane, l => l.Channel) ?? throw new FormatException("missing lanes"));

	private static GainBlockLane ParseGainBlockLane(JsonElement e) => new(
		Channel(e), Int(e, "measured_samples"),
		// Every failure family is read into the floor by name, so a new family lands there
		// without a change here; the history look is not a failure family and is left out.
		Obj(e, "exposure").EnumerateObject().Where(family => family.Name != "history_second_looks")
			.ToDictionary(family => family.Name, family => Int(family.Value, "fcs_failures")),
		Int(e, "dropped_samples"), Int(e, "unmeasured_segments"), Int(e, "segment_errors"),
		NumOrNull(e, "gate_floor_db"));

	/// <summary>An IQ file input: its file, fast flag, side, center and rate.</summary>
	private static IqInput ParseIqInput(JsonElement e) => new(
		Str(e, "file"), Prop(e, "fast") is var fastProperty && fastProperty.ValueKind is JsonValueKind.True or JsonValueKind.False
			? fastProperty.GetBoolean() : throw new FormatException("fast is not a boolean"), Str(e, "side"),
		Int(e, "center_hz"), Num(e, "rate"));

	/// <summary>One pipeline lane's running state, with its own stages where withStages is set.</summary>
	private static LaneStatus ParseLaneStatus(JsonElement e, bool withStages) => new(
		Channel(e), withStages ? Stages(Obj(e, "stages")) : [],
		Sources(Obj(e, "frames")), Int(e, "duplicates"), Int(e, "idles"),
		StageFailures(Obj(e, "stage_failures")), Save(Prop(e, "last_save")),
		StrOrNull(e, "save_error"), StrOrNull(e, "archive_error"),
		NumOrNull(e, "offset_hz"), NumOrNull(e, "snr_db"),
		GenisysReport.ReadOptional(e), Parking(e));

	/// <summary>The lane's park state, null where the line does not carry it.</summary>
	private static LaneParking? Parking(JsonElement e)
	{
		// A present parking object must carry all four fields; only an absent or null parking key
		// is tolerated.
		if (!Optional(e, "parking"))
			return null;
		var p = Obj(e, "parking");
		return new LaneParking(Str(p, "state"), Int(p, "parks"), Int(p, "wakes"), Num(p, "parked_seconds"));
	}

	/// <summary>The radio's health reading, null where the line carries no sdr object.</summary>
	private static SdrHealth? ParseSdrHealth(JsonElement e)
	{
		if (!Optional(e, "sdr"))
			return null;
		var s = Obj(e, "sdr");
		// dropped is lenient, so a missing or non-integer value becomes null, while ppm is strict
		// and must fit 32 bits.
		var dropped = s.TryGetProperty("dropped", out var d) && d.ValueKind == JsonValueKind.Number && d.TryGetInt64(out var drops) ? (long?)drops : null;
		return new SdrHealth(Int32(s, "ppm"), NumOrNull(s, "gain_db"), NumOrNull(s, "behind_ms"), dropped);
	}

	/// <summary>The top-level stages, which may be null where the line carries lanes.</summary>
	private static IReadOnlyList<StageState> TopStages(JsonElement e) =>
		Optional(e, "lanes") && Prop(e, "stages").ValueKind is JsonValueKind.Null
			? [] : Stages(Obj(e, "stages"));

	private static CaptureHealth Capture(JsonElement c)
	{
		AudioLevelWindow? audio = null;
		string? problem = null;
		// A malformed audio window is kept as problem text rather than failing the line; only
		// FormatException is caught, so other exceptions reach Parse.
		if (Optional(c, "audio"))
		{
			try { audio = AudioLevelWindow.Read(Prop(c, "audio")); }
			catch (FormatException exception) { problem = exception.Message; }
		}
		return new(Int(c, "blocks"), Int(c, "gaps"), Int(c, "lost_samples"), Int(c, "starved"),
			Int(c, "queue_drops"), Int(c, "queue_peak"), Int(c, "clipped"), Int(c, "max_return_gap_ms"),
			audio, problem);
	}

	/// <summary>
	/// ares is read through IntOrZero, so a line without it counts 0; a present ares that is not a
	/// whole number still fails.
	/// </summary>
	private static SourceCounts Sources(JsonElement f) => new(Int(f, "raw"), Int(f, "equalized"), Int(f, "ldx"), IntOrZero(f, "ares"));

	private static StageCounts StageFailures(JsonElement f) => new(Int(f, "equalizer"), Int(f, "union"), Int(f, "ldx"), IntOrZero(f, "ares"));

	/// <summary>A count this build does not carry: a stage another build added, absent here.</summary>
	private static long IntOrZero(JsonElement e, string name) =>
		e.TryGetProperty(name, out _) ? Int(e, name) : 0;

	/// <summary>
	/// A plain "active" or "off" string maps to no failure, with Off set only for "off". Anything
	/// else must be an object holding a failed string, e.g. {"ldx":{"failed":"timeout"}}; another
	/// string fails with "missing failed".
	/// </summary>
	private static IReadOnlyList<StageState> Stages(JsonElement stages) =>
		[.. stages.EnumerateObject().Select(p => p.Value.ValueKind == JsonValueKind.String
			&& p.Value.GetString() is "active" or "off"
				? new StageState(p.Name, null, p.Value.GetString() == "off")
				: new StageState(p.Name, Str(p.Value, "failed"), false))];

	/// <summary>
	/// The key itself is required; only an explicit null means no save has happened yet.
	/// </summary>
	private static LastSave? Save(JsonElement s) =>
		s.ValueKind is JsonValueKind.Null ? null : new(Int(s, "checkpoint"), Str(s, "utc"));

	/// <summary>
	/// Called on a non-object element it reports the field as missing too, so an array or string in
	/// place of an object fails with "missing name".
	/// </summary>
	private static JsonElement Prop(JsonElement e, string name) =>
		e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
			? p : throw new FormatException("missing " + name);

	private static JsonElement Obj(JsonElement e, string name)
	{
		var p = Prop(e, name);
		return p.ValueKind == JsonValueKind.Object ? p : throw new FormatException(name + " is not an object");
	}

	private static JsonElement.ArrayEnumerator Arr(JsonElement e, string name)
	{
		var p = Prop(e, name);
		return p.ValueKind == JsonValueKind.Array ? p.EnumerateArray() : throw new FormatException(name + " is not an array");
	}

	private static string Hex(JsonElement e, string name)
	{
		var value = Str(e, name);
		// Requires a non-empty, even number of hex digits: "0a1B" passes, while "abc" or "" fails.
		return value is { Length: > 0 } && value.Length % 2 == 0 && value.All(char.IsAsciiHexDigit)
			? value : throw new FormatException(name + " is not whole bytes of hex digits");
	}

	private static string ReceiverName(JsonElement e)
	{
		var value = Str(e, "receiver_path");
		// Between 1 and 64 characters drawn only from lowercase ASCII letters, digits and
		// underscore: "rx_2" passes, "Rx-2" fails.
		return value is { Length: > 0 and <= 64 } && value.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
			? value : throw new FormatException("receiver_path is not a receiver name");
	}

	private static string Str(JsonElement e, string name)
	{
		var p = Prop(e, name);
		return p.ValueKind == JsonValueKind.String ? p.GetString()! : throw new FormatException(name + " is not a string");
	}

	/// <summary>
	/// The key must be present: an absent key throws through Prop, and only an explicit JSON null
	/// yields null.
	/// </summary>
	private static string? StrOrNull(JsonElement e, string name) =>
		Prop(e, name).ValueKind is not JsonValueKind.Null ? Str(e, name) : null;

	/// <summary>StrOrNull, with an invalid-operation failure read as none.</summary>
	private static string? TextOrNull(JsonElement e, string name)
	{
		// Only InvalidOperationException is absorbed; a missing key or a non-string value still
		// throws FormatException to the caller.
		try { return StrOrNull(e, name); }
		catch (InvalidOperationException) { return null; }
	}

	private static bool Bool(JsonElement e, string name)
	{
		var p = Prop(e, name);
		return p.ValueKind is JsonValueKind.True or JsonValueKind.False
			? p.GetBoolean() : throw new FormatException(name + " is not a boolean");
	}

	private static long Int(JsonElement e, string name)
	{
		var p = Prop(e, name);
		// TryGetInt64 fails for a fractional value such as 2.5 or one beyond the long range, and
		// both are rejected.
		return p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var value)
			? value : throw new FormatException(name + " is not a whole number");
	}

	private static long? IntOrNull(JsonElement e, string name) =>
		Prop(e, name).ValueKind is not JsonValueKind.Null ? Int(e, name) : null;

	private static double Num(JsonElement e, string name)
	{
		var p = Prop(e, name);
		if (p.ValueKind != JsonValueKind.Number)
			throw new FormatException(name + " is not a number");
		// A number too large for a double, such as 1e400, is rejected whether TryGetDouble fails
		// (NaN here) or yields an infinity.
		var value = p.TryGetDouble(out var d) ? d : double.NaN;
		return double.IsFinite(value) ? value : throw new FormatException(name + " is not a finite number");
	}

	/// <summary>A string property, or null where it is absent or not a string.</summary>
	internal static string? TextProperty(JsonElement o, string name) =>
		o.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.String ? v.GetString() : null;
}
