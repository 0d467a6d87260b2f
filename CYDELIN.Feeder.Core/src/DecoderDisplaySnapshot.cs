/*
 * Immutable records the display reads: one snapshot per wake holds lane rows, SDR text and a
 * behind warning, plus native site rows whose title and detail default from their id and text.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>
/// One wake's view of the decoder at one instant: the lane verdicts, the SDR readout
/// with its warning, and the native fleet's sites.
///
/// It is the whole read: a consumer draws what it holds, and the snapshot is immutable.
/// Equality is the record's: the text and flags compare by value, the lists by reference.
/// </summary>
public sealed record DecoderDisplaySnapshot(
    IReadOnlyList<DecoderLaneRow> Lanes,
    string SdrText,
    bool BehindWarning,
    string BehindHint)
{
    public string NativeText { get; init; } = "";

    /// <summary>
    /// Defaults to an empty array, never null, so a consumer can iterate without a null check.
    /// </summary>
    public IReadOnlyList<NativeSiteRow> NativeSites { get; init; } = Array.Empty<NativeSiteRow>();
}

/// <summary>
/// One native fleet site, by id, with its text. Title defaults to the id and Detail to
/// the text. Reception is carried as the wire grades it. LastHeard is null while the
/// site has never been heard.
/// </summary>
public sealed record NativeSiteRow(string SiteId, string Text)
{
    /// <summary>
    /// The default is taken once at construction; a later with-expression that changes SiteId keeps
    /// the old Title.
    /// </summary>
    public string Title { get; init; } = SiteId;

    public string Detail { get; init; } = Text;

    /// <summary>
    /// When left unset, this is the Reception type's default value.
    /// </summary>
    public Reception Reception { get; init; }

    public DateTimeOffset? LastHeard { get; init; }
}
