/*
 * Builds the device list handed to the decoder from the listing plus an optional configured name.
 * The listing's order and any duplicates are kept as they came.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>
/// What to offer <c>aoe_web</c>: what the driver can see, with the configured device kept
/// at the head of the list when the listing did not include it.
/// </summary>
public static class DeviceChoice
{
    /// <summary>
    /// The listed devices merged with the configured one, which leads when it did not appear
    /// there. The second item is the configured device, or null when none is configured.
    /// </summary>
    public static (IReadOnlyList<string>, string?) Merge(IEnumerable<string> listed, string? configured)
    {
        var merged = listed.ToList();
        if (string.IsNullOrEmpty(configured)) return (merged, null);
        // The match is an exact, case-sensitive string comparison. Listed "a","b" with configured
        // "c" gives "c","a","b", while configured "b" leaves the order unchanged.
        if (!merged.Contains(configured)) merged.Insert(0, configured);
        return (merged, configured);
    }
}
