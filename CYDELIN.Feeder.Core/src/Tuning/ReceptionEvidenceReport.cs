/*
 * Builds a versioned JSON report from three reception runs and a freshly computed bracket result,
 * and reads such reports back. Export and Import share one serializer setup and one byte ceiling.
 * Import ignores any stored result and recomputes it from the three runs and the caller's profile,
 * capabilities and gap. Bad input is returned as a refused import with one reason code, not as an
 * exception. A separate guard turns a run's health counters into a pass/fail code about rail hits.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
namespace CYDELIN.Feeder.Core.Tuning;

public sealed record ReceptionRun(string ExperimentId, string RunId, string ArmId, ReceptionProfile Profile, ReceptionInputKind Input, ReceptionWindow Window, string IntendedGainKey, string ActualGainKey, ReceptionHealth Health, ImmutableArray<ReceptionGroupEvidence>? Groups);
public sealed record ReceptionReport(int Version, ReceptionRun Before, ReceptionRun Candidate, ReceptionRun After, ReceptionBracketResult Result);
public sealed record ReceptionReportImport(bool Accepted, ReceptionReport? Report, ImmutableArray<string> Reasons);

public static class ReceptionEvidenceReport
{
    public const int CurrentVersion = 1; public const int MaximumBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Required constructor parameters must be present in the input, so a report missing a field
    /// fails as malformed.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true, RespectRequiredConstructorParameters = true, MaxDepth = 32 };
    public static string Export(ReceptionRun before, ReceptionRun candidate, ReceptionRun after, ReceptionProfile expectedProfile, IReadOnlyList<ReceptionCapability> capabilities, TimeSpan maxGap) { var report = new ReceptionReport(CurrentVersion, before, candidate, after, ReceptionBracket.Evaluate(before, candidate, after, expectedProfile, capabilities, maxGap)); var json = JsonSerializer.Serialize(report, Options); if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new ArgumentException("Reception report exceeds its size limit."); return json; }
    /// <summary>
    /// Each char encodes to at least one UTF-8 byte, so an over-long string is refused before
    /// counting bytes. Explicit nulls still deserialize, hence the runs check.
    /// </summary>
    public static ReceptionReportImport Import(string json, ReceptionProfile expectedProfile, IReadOnlyList<ReceptionCapability> capabilities, TimeSpan maxGap) { if (json is null) return Refuse("report.malformed"); if (json.Length > MaximumBytes || Encoding.UTF8.GetByteCount(json) > MaximumBytes) return Refuse("report.size"); try { var envelope = JsonSerializer.Deserialize<Envelope>(json, Options); if (envelope is null) return Refuse("report.malformed"); if (envelope.Version != CurrentVersion) return Refuse("report.version"); if (envelope.Before is null || envelope.Candidate is null || envelope.After is null) return Refuse("report.runs_missing"); var result = ReceptionBracket.Evaluate(envelope.Before, envelope.Candidate, envelope.After, expectedProfile, capabilities, maxGap); return new(true, new(CurrentVersion, envelope.Before, envelope.Candidate, envelope.After, result), ImmutableArray<string>.Empty); } catch (JsonException) { return Refuse("report.malformed"); } catch (NotSupportedException) { return Refuse("report.malformed"); } }
    private static ReceptionReportImport Refuse(string reason) => new(false, null, [reason]);
    /// <summary>
    /// There is no Result member, so a result stored in the input is never read.
    /// </summary>
    private sealed record Envelope(int Version, ReceptionRun Before, ReceptionRun Candidate, ReceptionRun After);
}
public sealed record ReceptionInputGuardResult(bool Passed, string Code);
public static class ReceptionInputGuard
{
    public static ReceptionInputGuardResult Evaluate(ReceptionHealth? health)
    {
        // A missing health object and a null rail count give the same code.
        if (health?.RailHitSamples is not { } rails) return new(false, "input.rail_measurement_missing");
        // For example, 100 input samples with 120 rail hits is invalid, and any lost, dropped,
        // failed or restarted sample also fails.
        if (health.InputSamples < 0 || (health.Complete && health.InputSamples == 0) ||
            rails < 0 || rails > health.InputSamples || health.LostSamples != 0 ||
            health.QueueDrops != 0 || health.StageFailures != 0 || health.Restarts != 0)
            return new(false, "input.rail_measurement_invalid");
        // Validity is checked before rail hits, and rail hits before completeness.
        if (rails > 0) return new(false, "input.rail_hits_observed");
        return health.Complete ? new(true, "input.no_rail_hits_observed") : new(false, "input.rail_measurement_incomplete");
    }
}
