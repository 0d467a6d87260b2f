/*
 * Plans and checks receiver gain trials, with every gain held as an integer in tenths of a
 * decibel. Create checks a profile, a gain snapshot and the timing limits, picks the supported
 * gains just below and above the current one, and only then builds an RtlGainPlan whose
 * constructor lays out the steps. Verify later compares a read-back snapshot with one planned step
 * and with the original receiver. RtlGainTelemetry decodes and checks the optional startup gain
 * object, and FromInput turns an accepted manual report into the snapshot that Create takes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CYDELIN.Feeder.Core.Tuning;

// Bounded A/B/A plan only; the caller measures, restores, and observes each step independently.
public sealed class RtlGainPlan
{
    /// <summary>
    /// Arm name shared by every reference step; candidate arms are named after the candidate's
    /// index instead.
    /// </summary>
    public const string ReferenceArm = "reference";

    public string ExperimentId { get; }
    public ReceptionProfile Profile { get; }
    public RtlGainSnapshot Original { get; }
    public ImmutableArray<int> CandidatesTenthDb { get; }
    public ImmutableArray<RtlGainStep> Steps { get; }
    public TimeSpan Settling { get; }
    public TimeSpan Scored { get; }
    public TimeSpan MaxReferenceGap { get; }
    public TimeSpan MinimumDwell { get; }
    public int Blocks { get; }

    /// <summary>
    /// Only called from Create after all checks pass, so original.GainTenthDb is set and candidates
    /// holds one or two gains.
    /// </summary>
    private RtlGainPlan(string experimentId, ReceptionProfile profile, RtlGainSnapshot original,
        ImmutableArray<int> candidates, TimeSpan settling, TimeSpan scored, int blocks, TimeSpan maxReferenceGap)
    {
        ExperimentId = experimentId; Profile = profile; Original = original;
        CandidatesTenthDb = candidates; Settling = settling; Scored = scored;
        Blocks = blocks; MaxReferenceGap = maxReferenceGap;
        var steps = ImmutableArray.CreateBuilder<RtlGainStep>();
        // Each block puts the candidates between a before and an after reference step, so two
        // candidates give four steps per block and twelve steps over three blocks.
        for (var block = 0; block < blocks; block++)
        {
            void Add(string arm, int gain, bool reference, string label) =>
                steps.Add(new RtlGainStep($"block-{(block + 1).ToString(CultureInfo.InvariantCulture)}-{label}", arm, block + 1, reference, gain));
            Add(ReferenceArm, original.GainTenthDb!.Value, true, "before");
            for (var offset = 0; offset < candidates.Length; offset++)
            {
                // Starting the rotation at the block number varies the order: with two candidates,
                // block 1 runs 0 then 1, block 2 runs 1 then 0. The arm keeps the candidate's
                // index while the label records its position in the block.
                var index = (offset + block) % candidates.Length;
                Add($"candidate-{index.ToString(CultureInfo.InvariantCulture)}",
                    candidates[index], false, $"candidate-{offset.ToString(CultureInfo.InvariantCulture)}");
            }
            Add(ReferenceArm, original.GainTenthDb.Value, true, "after");
        }
        Steps = steps.ToImmutable();
        // Total time if each step takes one settling period plus one scored period, e.g. (30 s +
        // 120 s) × 12 steps = 30 minutes.
        MinimumDwell = TimeSpan.FromTicks((settling.Ticks + scored.Ticks) * Steps.Length);
    }

    public static RtlGainPlanResult Create(string experimentId, ReceptionProfile profile, RtlGainSnapshot snapshot,
        TimeSpan settling, TimeSpan scored, int blocks, TimeSpan maxReferenceGap)
    {
        // The first checks all run, so the caller gets every failure code at once.
        var failures = new List<string>();
        if (!Key(experimentId)) failures.Add("plan.experiment");
        if (!ReceptionRunValidator.ProfileValid(profile)) failures.Add("plan.profile");
        if (!SnapshotValid(snapshot)) failures.Add("plan.gain_snapshot");
        // Also fails when only one of snapshot and profile is null, because a null serial never
        // equals a present one.
        if (snapshot?.RadioSerial != profile?.RadioSerial) failures.Add("plan.receiver");
        // Trials set fixed gains, so the snapshot must show manual gain with digital AGC off.
        if (snapshot is not null && (!snapshot.ManualGain || snapshot.DigitalAgc)) failures.Add("plan.manual_gain_required");
        if (settling <= TimeSpan.Zero || settling > TimeSpan.FromMinutes(5) ||
            scored < TimeSpan.FromSeconds(1) || scored > TimeSpan.FromMinutes(30) ||
            blocks is < 3 or > 12 ||
            maxReferenceGap <= TimeSpan.Zero || maxReferenceGap > TimeSpan.FromHours(2)) failures.Add("plan.timing");
        if (failures.Count > 0)
            return new(false, null, [.. failures]);

        // Sorting makes the choice of neighbours and the table comparison in Verify independent of
        // report order; the plan keeps this sorted table as Original.
        var supported = snapshot.SupportedGainsTenthDb.Order().ToImmutableArray();
        var index = supported.IndexOf(snapshot.GainTenthDb!.Value);
        var candidates = ImmutableArray.CreateBuilder<int>();
        // SnapshotValid guarantees at least two gains including the current one, so at least one
        // neighbour exists; a gain at either end of the table yields only one candidate.
        if (index > 0) candidates.Add(supported[index - 1]);
        if (index < supported.Length - 1) candidates.Add(supported[index + 1]);
        var perStep = settling.Ticks + scored.Ticks;
        // One reference step plus all candidates must fit within maxReferenceGap; at 150 s per
        // step with two candidates that is 450 s.
        if (perStep * (candidates.Count + 1) > maxReferenceGap.Ticks) failures.Add("plan.reference_gap");
        // Counts the same steps the constructor builds, two references plus the candidates in each
        // block, capped at 24 hours.
        if (perStep * (candidates.Count + 2) * blocks > TimeSpan.FromHours(24).Ticks) failures.Add("plan.budget");
        if (failures.Count > 0)
            return new(false, null, [.. failures]);

        return new(true, new RtlGainPlan(experimentId, profile, snapshot with { SupportedGainsTenthDb = supported },
            candidates.ToImmutable(), settling, scored, blocks, maxReferenceGap), []);
    }

    // Exact committed gain is authoritative; mode/table drift invalidates the observation.
    public ImmutableArray<string> Verify(RtlGainSnapshot? actual, RtlGainStep step)
    {
        var failures = ImmutableArray.CreateBuilder<string>();
        // Checks go on after a failure; a null step also fails the readback comparison below,
        // since a valid snapshot always has a gain.
        if (step is null || !Steps.Contains(step)) failures.Add("gain.step_not_in_plan");
        if (!SnapshotValid(actual)) failures.Add("gain.snapshot_invalid");
        else
        {
            if (actual!.RadioSerial != Original.RadioSerial || actual.Tuner != Original.Tuner) failures.Add("gain.receiver_changed");
            // Compares the sorted actual table with the sorted table stored when the plan was
            // created.
            if (!actual.SupportedGainsTenthDb.Order().SequenceEqual(Original.SupportedGainsTenthDb)) failures.Add("gain.table_changed");
            if (!actual.ManualGain || actual.DigitalAgc) failures.Add("gain.mode_changed");
            if (actual.GainTenthDb != step?.GainTenthDb) failures.Add("gain.readback_mismatch");
        }
        return failures.ToImmutable();
    }

    private static bool Key(string text) => !string.IsNullOrWhiteSpace(text) && text.Length <= 256;
    /// <summary>
    /// A usable snapshot has a bounded serial and tuner, 2 to 256 distinct gains within ±1000
    /// tenths, and a current gain that appears in that table.
    /// </summary>
    private static bool SnapshotValid(RtlGainSnapshot? snapshot) =>
        snapshot is not null && Key(snapshot.RadioSerial) && Key(snapshot.Tuner) &&
        !snapshot.SupportedGainsTenthDb.IsDefault &&
        snapshot.SupportedGainsTenthDb.Length is >= 2 and <= 256 &&
        snapshot.SupportedGainsTenthDb.All(gain => gain is >= -1000 and <= 1000) &&
        snapshot.SupportedGainsTenthDb.Distinct().Count() == snapshot.SupportedGainsTenthDb.Length &&
        snapshot.GainTenthDb is { } gain && snapshot.SupportedGainsTenthDb.Contains(gain);
}

// Closed decoder for the exact rtl-gain/1 object. Absence is optional compatibility.
public sealed record RtlGainTelemetry(
    string Format,
    string Observed,
    string ModeSource,
    bool Manual,
    bool DigitalAgc,
    ImmutableArray<int>? SupportedTenthDb,
    int? RequestedTenthDb,
    int? SelectedTenthDb,
    int? ReportedTenthDb,
    string? TableError,
    string Readback)
{
    /// <summary>
    /// Properties map to snake_case, and every constructor parameter must appear in the JSON, the
    /// nullable ones included.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 8
    };

    internal static RtlGainTelemetry? ReadOptional(JsonElement sdr, out string? error)
    {
        error = null;
        // A missing or null gain object is not an error: the result is null with error left null,
        // which sets it apart from a rejected object.
        if (!sdr.TryGetProperty("gain", out var element) || element.ValueKind is JsonValueKind.Null) return null;
        if (element.ValueKind is not JsonValueKind.Object || element.GetRawText().Length > 16_384)
        { error = "gain.telemetry_malformed"; return null; }
        // Repeated property names are rejected before deserializing, each with its own error code.
        var names = element.EnumerateObject().Select(p => p.Name).ToArray();
        if (names.Distinct(StringComparer.Ordinal).Count() != names.Length)
        { error = "gain.telemetry_duplicate_field"; return null; }
        try
        {
            var value = JsonSerializer.Deserialize<RtlGainTelemetry>(element, Options);
            error = value is null ? "gain.telemetry_malformed" : value.Validate();
            return error is null ? value : null;
        }
        catch (JsonException) { error = "gain.telemetry_malformed"; return null; }
    }

    public static RtlGainSnapshot? FromInput(SdrInput input, out string? error)
    {
        // An error already recorded on the input takes precedence; otherwise the telemetry is
        // validated again.
        error = input?.GainError ?? input?.Gain?.Validate();
        if (error is not null) return null;
        if (input?.Gain is not { } gain) { error = "gain.telemetry_unavailable"; return null; }
        // Anything but a matched manual readback is refused, with the readback value in the code,
        // e.g. gain.readback_mismatch.
        if (!gain.Manual || gain.Readback is not "matched") { error = $"gain.readback_{gain.Readback}"; return null; }
        if (string.IsNullOrWhiteSpace(input.Serial) || input.Serial.Length > 256 ||
            string.IsNullOrWhiteSpace(input.Tuner) || input.Tuner.Length > 256 || input.Tuner == "Unknown")
        { error = "gain.receiver_identity"; return null; }
        // The legacy decibel setting must equal the selected gain, e.g. 49.6 for 496 tenths.
        if (input.GainDb != gain.SelectedTenthDb!.Value / 10d)
        { error = "gain.legacy_setting_mismatch"; return null; }
        // Validate passing in manual mode ensures the table and the selected gain are present, and
        // a matched readback means the reported gain equals the selected one.
        return new(input.Serial, input.Tuner, gain.SupportedTenthDb!.Value, true, false, gain.ReportedTenthDb);
    }

    private string? Validate()
    {
        if (Format != "rtl-gain/1" || Observed != "startup" || ModeSource != "accepted_setters")
            return "gain.telemetry_version_or_source";
        // Exactly one of Manual and DigitalAgc must be true.
        if (DigitalAgc == Manual) return "gain.telemetry_mode";
        // A table that is present needs 1 to 256 distinct gains in range and no TableError; when
        // the table is absent, TableError must give one of four known reasons.
        if (SupportedTenthDb is { } supported)
        {
            if (supported.IsDefault || supported.Length is < 1 or > 256 ||
                supported.Any(g => g is < -1000 or > 1000) ||
                supported.Distinct().Count() != supported.Length || TableError is not null)
                return "gain.telemetry_table";
        }
        else if (TableError is not ("query_failed" or "count_out_of_range" or "count_changed" or "invalid_values"))
            return "gain.telemetry_table";
        // Automatic mode carries no gain values and must claim readback "automatic".
        if (!Manual)
            return RequestedTenthDb is null && SelectedTenthDb is null && ReportedTenthDb is null &&
                   Readback is "automatic" ? null : "gain.telemetry_automatic";
        if (RequestedTenthDb is null || SelectedTenthDb is not { } selected ||
            SupportedTenthDb?.Contains(selected) is not true)
            return "gain.telemetry_selected";
        // Derives the readback claim again: a null report gives unavailable, 0 gives
        // ambiguous_zero, a report equal to the selected gain (496 and 496) gives matched, and
        // anything else gives mismatch.
        var expected = ReportedTenthDb is null ? "unavailable" :
            ReportedTenthDb == 0 ? "ambiguous_zero" : ReportedTenthDb == selected ? "matched" : "mismatch";
        return Readback == expected ? null : "gain.telemetry_readback_claim";
    }
}

public sealed record RtlTuningCommand(long Id, int GainTenthDb, bool Restore);
