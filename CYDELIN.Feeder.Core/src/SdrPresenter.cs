/*
 * Pure rules for merging SDR inventories and checking a device choice. Merge keeps one radio's
 * devices and resolves a configured serial, or else an index, to a picked entry, adding a
 * placeholder with index -1 when it cannot be found. Replace and MergePartial fold a fresh listing
 * into the held roster; MergePartial tags held devices that were not reported again with a name
 * suffix. ChoiceProblem uses that suffix and NeedsIndex to reject choices that cannot be opened.
 */
namespace CYDELIN.Feeder.Core;

/// <summary>Pure SDR-selection rules.</summary>
public static class SdrDeviceChoice
{
    /// <summary>
    /// Appended to device names; ChoiceProblem detects it by substring, so it must not be removed
    /// or reworded separately.
    /// </summary>
    private const string NotListedAgain = " (not listed again)";

    public static (IReadOnlyList<SdrDeviceMessage> Devices, SdrDeviceMessage Picked) Merge(IEnumerable<SdrDeviceMessage> inventory,
        string? configuredSerial, int? configuredIndex, string radio = "rtlsdr")
    {
        List<SdrDeviceMessage> devices = [.. inventory.Where(d => d.Radio == radio)];
        SdrDeviceMessage? picked = null;
        // A configured serial takes precedence over an index; when neither is set, Picked is
        // returned as null.
        if (!string.IsNullOrWhiteSpace(configuredSerial))
        {
            List<SdrDeviceMessage> matches = [.. devices.Where(d => SdrSettings.SameSerial(radio, d.Serial, configuredSerial))];
            // If zero or several devices match, say two units sharing one serial, a placeholder
            // with index -1 is labelled disconnected or ambiguous and appended to the list.
            picked = matches.Count == 1
                ? matches[0]
                : new SdrDeviceMessage(-1, configuredSerial,
                    $"{configuredSerial} ({(matches.Count == 0 ? "disconnected" : "ambiguous serial — choose an index")})", "", "", radio);
            if (matches.Count != 1) devices.Add(picked);
        }
        else if (configuredIndex is { } index)
        {
            int at = devices.FindIndex(d => d.Index == index);
            if (at >= 0)
            {
                // The found entry is replaced by a copy renamed with its index, so the list and
                // Picked hold the same record.
                picked = devices[at] with { Name = devices[at].Name + $" (index {index})" };
                devices[at] = picked;
            }
            else
            {
                picked = new SdrDeviceMessage(-1, "", $"SDR index {index} (disconnected)", "", "", radio);
                devices.Add(picked);
            }
        }
        return (devices, picked);
    }

    /// <summary>Whether the indexed radio must be selected by its own index (no serial, or more than one unit).</summary>
    public static bool NeedsIndex(IEnumerable<SdrDeviceMessage> devices, SdrDeviceMessage device, string radio) =>
        string.IsNullOrWhiteSpace(device.Serial)
        || devices.Count(d => d.Radio == radio && d.Index >= 0 && SdrSettings.SameSerial(radio, d.Serial, device.Serial)) > 1;

    /// <summary>
    /// Inventory delivery for the combined client: a listing for one radio (<paramref name="radio"/>)
    /// replaces only that radio's held devices. Plain enumeration requests (<paramref name="radio"/> null)
    /// replace every held device except SDRplay units.
    /// </summary>
    public static IReadOnlyList<SdrDeviceMessage> Replace(IEnumerable<SdrDeviceMessage> held,
        IReadOnlyList<SdrDeviceMessage> listed, string? radio)
    {
        if (radio is not null)
        {
            List<SdrDeviceMessage> merged = [.. held.Where(d => d.Radio != radio), .. listed];
            return merged;
        }
        // A plain enumeration keeps only held SDRplay units, placed after the new listing.
        return [.. listed, .. held.Where(d => d.Radio == "sdrplay")];
    }

    /// <summary>
    /// Applies one refreshed inventory to the client's combined roster. Devices of that radio that
    /// the fresh listing omits are kept but marked as not listed again.
    /// </summary>
    public static DecoderInventory? MergePartial(DecoderInventory? held, DecoderInventory partial, string? radio)
    {
        // With nothing held, the partial inventory is taken unchanged.
        if (held is null) return partial;
        // Defines the refreshed scope the same way Replace does: a null radio means every radio
        // except SDRplay.
        static bool InSet(SdrDeviceMessage d, string? r) => r is null ? d.Radio != "sdrplay" : d.Radio == r;
        List<SdrDeviceMessage> next = held.Sdr.ToList();
        foreach (SdrDeviceMessage read in partial.Sdr)
        {
            // Prefers a held entry that also has the same index, then any same device; each
            // reported device removes at most one held entry, so what stays in next was not
            // reported.
            int at = next.FindIndex(h => SameDevice(h, read) && h.Index == read.Index);
            if (at < 0) at = next.FindIndex(h => SameDevice(h, read));
            if (at >= 0) next.RemoveAt(at);
        }
        // Audio devices are matched by name; the fresh entry wins, and held entries with other
        // names are kept.
        List<DeviceMessage> audio = [.. partial.Audio, .. held.Audio.Where(h => partial.Audio.All(p => p.Name != h.Name))];
        // Leftovers in scope get the suffix only once because of the EndsWith check; leftovers of
        // other radios keep their names. Warnings come only from the partial inventory.
        List<SdrDeviceMessage> sdr = [.. partial.Sdr, .. next.Select(h => InSet(h, radio) && !h.Name.EndsWith(NotListedAgain, StringComparison.Ordinal)
            ? h with { Name = h.Name + NotListedAgain } : h)];
        return new DecoderInventory(audio, sdr, partial.Warnings);
    }

    private static bool SameDevice(SdrDeviceMessage a, SdrDeviceMessage b)
    {
        if (a.Radio != b.Radio) return false;
        // With a serial, identity is the serial comparison; without one, only a serial-less device
        // with the same index matches.
        if (!string.IsNullOrWhiteSpace(a.Serial)) return SdrSettings.SameSerial(a.Radio, a.Serial, b.Serial);
        return string.IsNullOrWhiteSpace(b.Serial) && a.Index == b.Index;
    }

    public static string? ChoiceProblem(SdrDeviceMessage device, bool byIndex, CydelinFeederConfig saved, IReadOnlyList<SdrDeviceMessage> devices)
    {
        // A serial choice always counts as saved; an index choice counts only if the saved config
        // has no serial, the same index and a defined radio whose key matches.
        bool wasSaved = !byIndex
            || string.IsNullOrWhiteSpace(saved.SdrSerial) && saved.SdrIndex == device.Index
                && Enum.IsDefined(saved.SdrRadio) && SdrSettings.RadioKey(saved.SdrRadio) == device.Radio;
        if (!wasSaved)
        {
            if (device.Name.Contains(NotListedAgain, StringComparison.Ordinal))
                return "This device was not listed again: refresh the devices before choosing it.";
            // An unsaved choice is refused only for a non-RTL-SDR device with a real index that
            // must be opened by index.
            if (device.Radio == "rtlsdr" || device.Index < 0 || !NeedsIndex(devices, device, device.Radio))
                return null;
            return "This radio opens by serial, and this device has none of its own.";
        }
        return null;
    }
}

/// <summary>One entry of the tuner-gain selector.</summary>
public sealed record GainChoice(string Value, string Label)
{
    /// <summary>
    /// Makes list controls that display items through ToString show the label instead of the record
    /// text.
    /// </summary>
    public override string ToString() => Label;
}
