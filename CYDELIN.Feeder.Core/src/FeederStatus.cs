/*
 * Declares a feeder status snapshot and the options the service is started with. FeederStatus is
 * an immutable positional record whose later parameters have defaults, so a snapshot can be built
 * from the source, decoder, destinations and counters alone. FeederServiceOptions uses init-only
 * properties, so every option is fixed once its object initializer ends. Public members set
 * folders, the clock, the expected decoder hash and the listing guard, while internal members are
 * hooks, hidden outside the assembly, that replace connections, streams, timings and queue sizes.
 */
using CYDELIN.Feeder.Core.Tuning;
using CYDELIN.Feeder.Core.Update;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// Record equality compares Destinations by reference, so two snapshots holding equal but separate
/// lists are unequal.
/// </summary>
public sealed record FeederStatus(
    SourceKind Source,
    SourceState Aggregator,
    DecoderStatus Decoder,
    bool Sending,
    IReadOnlyList<UplinkStatus> Destinations,
    long In,
    long Out,
    long Sent,
    DropCounts Dropped,
    string? PacketLogError = null,
    SiteRulesCounts? SiteRules = null,
    int PacketBacklog = 0,
    int PacketLogBacklog = 0,
    long PacketLogDropped = 0,
    long Resent = 0,
    long ResendDropped = 0,
    long PacketsDropped = 0);

/// <summary>
/// The options the service is started with, and the seams through which tests and
/// harnesses replace what it would otherwise take from the machine.
/// </summary>
public sealed class FeederServiceOptions
{
    /// <summary>The service's own folder. Defaults to the running process's directory.</summary>
    public string Folder { get; init; } = AppContext.BaseDirectory;

    /// <summary>
    /// The decoder binary. Defaults to <see cref="GatedDecoder.DefaultPath"/>.
    /// </summary>
    public string DecoderPath { get; init; } = GatedDecoder.DefaultPath;

    /// <summary>The clock the service reads. Defaults to the system clock.</summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>
    /// The Pitch runtime folder.
    /// </summary>
    public string? SdrFieldRuntimeFolder { get; init; }

    public string? StartNote { get; init; }

    /// <summary>
    /// The expected SHA-256 of the native decoder binary.
    /// </summary>
    public string? NativeDecoderSha256 { get; init; }

    /// <summary>
    /// Like the other delegate hooks here, this has no initializer, so it stays null unless a
    /// caller sets it.
    /// </summary>
    internal DecoderStarter? StartDecoder { get; init; }

    /// <summary>
    /// Gets the launch and returns the one to use, which may be a changed copy or the same value.
    /// </summary>
    internal Func<DecoderLaunch, DecoderLaunch>? AdjustLaunch { get; init; }

    /// <summary>
    /// Returns a Task to await for the connection, and the token allows it to be cancelled.
    /// </summary>
    internal Func<PitchUplink, CancellationToken, Task>? ConnectUplink { get; init; }

    /// <summary>
    /// The bytes arrive as ReadOnlyMemory, so the hook cannot write through them, and the result
    /// comes back as a bool.
    /// </summary>
    internal Func<PitchUplink, ReadOnlyMemory<byte>, Task<bool>>? SendUplink { get; init; }

    /// <summary>
    /// Overrides how long the site rules are held; null keeps the default.
    /// </summary>
    internal TimeSpan? SiteRulesHold { get; init; }

    /// <summary>
    /// Called with a destination before delivery to it.
    /// </summary>
    internal Action<string>? BeforeDelivery { get; init; }

    /// <summary>
    /// Called before the durable state is written.
    /// </summary>
    internal Action? BeforeSiteMemory { get; init; }

    /// <summary>
    /// Where the durable state is written and read back.
    /// </summary>
    internal Func<string, Stream>? OpenSiteMemory { get; init; }

    /// <summary>
    /// Overrides how often the durable state is written; null keeps the default.
    /// </summary>
    internal TimeSpan? SiteMemorySave { get; init; }

    internal UpdateChecker? Updates { get; init; }

    /// <summary>
    /// Where the service creates <c>packets.log</c>.
    /// </summary>
    internal Func<string, Stream>? OpenPacketLog { get; init; }

    /// <summary>
    /// Where <c>feeder.log</c> is opened. See <see cref="OpenPacketLog"/>
    /// for why this is a seam rather than a hard path.
    /// </summary>
    internal Func<string, Stream>? OpenLog { get; init; }

    /// <summary>
    /// Where <c>status.json</c> is written. Same seam as <see cref="OpenLog"/>.
    /// </summary>
    internal Func<string, Stream>? OpenStatus { get; init; }

    /// <summary>
    /// Overrides how long the saved receiver listing is trusted; null keeps the default.
    /// </summary>
    internal TimeSpan? DeviceListingTimeout { get; init; }

    /// <summary>
    /// Where the receiver listing comes from; tests substitute their own guard.
    /// </summary>
    public ListingGuard? Listings { get; init; }

    /// <summary>
    /// The result is nullable, so the hook can give back no pair at all.
    /// </summary>
    internal Func<int, (TimeSpan, long)?>? SampleDecoder { get; init; }

    /// <summary>
    /// Nullable, so leaving it unset is distinct from setting 0.
    /// </summary>
    internal int? PacketQueue { get; init; }

    /// <summary>
    /// Called with each launch record before it is logged.
    /// </summary>
    internal Action<LaunchRecord>? BeforeLaunched { get; init; }

    /// <summary>
    /// Nullable for the same reason as PacketQueue.
    /// </summary>
    internal int? TrialEvidenceQueue { get; init; }

    /// <summary>
    /// How long an active gain trial runs; null keeps the default.
    /// </summary>
    internal TimeSpan? TrialLength { get; init; }
}
