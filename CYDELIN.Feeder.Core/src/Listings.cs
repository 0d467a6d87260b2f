/*
 * Refreshes the device inventory for the window: one listing of the audio devices and every
 * default transport, plus, for a radio that must be asked by name, a listing of that radio. A
 * listing still stuck in a driver is not started again: its partial inventory comes back unapplied.
 * A timeout or a failure gives the devices found before it, with the reason.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>One refresh: the inventory, why the listing failed (null when it did not), and
/// whether the inventory comes from this refresh rather than from a listing still held.</summary>
public sealed record ListingResult(DecoderInventory Inventory, string? Failure, bool Applied);

public static class Listings
{
    /// <summary>
    /// Lists through <paramref name="listAudio"/> and, when <paramref name="radio"/> names one,
    /// that radio's receivers. Exceptions other than a listing timeout or failure reach the caller.
    /// </summary>
    public static async Task<ListingResult> RefreshAsync(ListingGuard guard, Func<Task<DecoderInventory>> listAudio,
        string? radio)
    {
        if (guard.StillHeld is { } held)
            return new ListingResult(held with { Warnings = Array.Empty<string>(), Message = null },
                "the last listing is still stuck in the audio driver or an SDR radio's library", false);
        DecoderInventory listed;
        string? failure = null;
        try
        {
            listed = await listAudio().ConfigureAwait(false);
            if (radio is not null)
            {
                // The radio's own listing gives its receivers; the audio devices stay those of the
                // first listing.
                var named = await DecoderDevices.ListInputsAsync(
                    new DecoderLaunch(GatedDecoder.DefaultPath, Array.Empty<string>()), DecoderDevices.Timeout,
                    null, radio).ConfigureAwait(false);
                listed = listed with { Sdr = named.Sdr, Warnings = [.. listed.Warnings, .. named.Warnings] };
            }
        }
        catch (ListingTimeoutException timedOut)
        {
            // The stuck listing is held, so the next refresh does not start another beside it.
            guard.Cut(timedOut);
            listed = timedOut.Partial;
            failure = timedOut.Message;
        }
        catch (ListingFailedException failed)
        {
            listed = failed.Partial;
            failure = failed.Message;
        }
        var warnings = DecoderDevices.LoggedWarnings(listed.Warnings, radio).ToList();
        return new ListingResult(listed with { Message = warnings.Count == 0 ? null : string.Join(Environment.NewLine, warnings) },
            failure, true);
    }
}
