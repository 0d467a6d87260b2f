/*
 * Describes a timed field capture request, carrying the duration, flags, decoder and its digest,
 * output location and site settings.
 */
namespace CYDELIN.Feeder.Core;

using System.Text.Json;

/// <summary>
/// Every property is required and init-only, so each must be set at construction and cannot change
/// afterward.
/// </summary>
public sealed class Sd9FieldRequest
{
    public required int SchemaVersion { get; init; }
    public required int DurationSeconds { get; init; }
    public required bool Sending { get; init; }
    public required bool AutoStart { get; init; }
    public required string DecoderPath { get; init; }
    public required string DecoderSha256 { get; init; }
    public required string OutputDirectory { get; init; }
    public required string AbortFile { get; init; }
    public required Sd9SiteSettings Site { get; init; }
}
