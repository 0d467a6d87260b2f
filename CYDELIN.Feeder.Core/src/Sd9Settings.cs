/*
 * Holds operator-entered SD9 site rows and turns them into validated decoder inputs.
 * Sd9SiteSettings converts to a GenisysSiteDefinition for validation and back again for copying.
 * Validate reports failures as a message list instead of throwing. WriteRunConfig validates the
 * rows, checks the input kind, writes a uniquely named manifest and returns a launch profile
 * carrying the manifest's own file hash.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

/// <summary>One operator-entered SD9 site before validation.</summary>
public sealed class Sd9SiteSettings
{
    public string SiteId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string RelayAddress { get; set; } = "";
    public string BindAddress { get; set; } = "";
    public int LocalPort { get; set; }
    public string PeerAddress { get; set; } = "";
    public int PeerPort { get; set; }

    /// <summary>
    /// Null values assigned through the setters, for example from JSON null, become empty strings
    /// in the definition.
    /// </summary>
    public GenisysSiteDefinition ToDefinition() => new(
        SiteId ?? "", DisplayName ?? "", RelayAddress ?? "", BindAddress ?? "",
        LocalPort, PeerAddress ?? "", PeerPort);

    /// <summary>
    /// Copies by round-tripping through a definition, so null strings in the source become empty
    /// strings in the clone.
    /// </summary>
    public Sd9SiteSettings Clone() => From(ToDefinition());

    public static Sd9SiteSettings From(GenisysSiteDefinition d) => new()
    {
        SiteId = d.SiteId, DisplayName = d.DisplayName, RelayAddress = d.RelayAddress,
        BindAddress = d.BindAddress, LocalPort = d.LocalPort, PeerAddress = d.PeerAddress,
        PeerPort = d.PeerPort
    };
}

public static class Sd9Settings
{
    public static IReadOnlyList<string> Validate(IReadOnlyList<Sd9SiteSettings> sites)
    {
        // A null list or any null row yields one generic message without calling the protocol
        // validator.
        if (sites is null || sites.Any(s => s is null))
            return ["Configure valid SD9 site rows."];
        try
        {
            // Only FormatException becomes a message; any other exception from validation
            // propagates to the caller.
            GenisysDecoderProtocol.ValidateSites(sites.Select(s => s.ToDefinition()).ToArray());
            return [];
        }
        catch (FormatException ex) { return [ex.Message]; }
    }

    /// <summary>
    /// Writes the strict site manifest consumed by the decoder and returns a launch profile
    /// pinned to the manifest's hash.
    /// </summary>
    public static GenisysLaunchProfile WriteRunConfig(string folder, IReadOnlyList<Sd9SiteSettings> sites, string inputKind)
    {
        IReadOnlyList<string> errors = Validate(sites);
        if (errors.Count > 0)
            throw new ArgumentException(string.Join(" ", errors), nameof(sites));
        bool supported;
        // Only "sd9-udp" and "sd9-replay" are accepted; any other kind, including null, throws.
        switch (inputKind)
        {
            case "sd9-udp" or "sd9-replay":
                supported = true;
                break;
            default:
                supported = false;
                break;
        }
        if (!supported)
            throw new ArgumentException("Unsupported SD9 input kind.", nameof(inputKind));
        Directory.CreateDirectory(folder);
        // Rows are cloned, so later edits to the caller's rows change neither the written manifest
        // nor the returned profile.
        Sd9SiteSettings[] manifestSites = sites.Select(s => s.Clone()).ToArray();
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1, sites = manifestSites
        }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        // A GUID name together with CreateNew means every call writes a new file and never
        // overwrites an earlier manifest.
        string manifestPath = Path.GetFullPath(Path.Combine(folder, "sd9-sites-" + Guid.NewGuid().ToString("N") + ".json"));
        using (FileStream stream = new(manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        {
            stream.Write(manifest);
            stream.Flush(true);
        }
        // The hash is taken from the flushed file on disk, and the definitions come from the same
        // clones that were serialized.
        return new GenisysLaunchProfile(manifestSites.Select(s => s.ToDefinition()).ToArray(),
            GatedDecoder.FileSha256(manifestPath), inputKind, manifestPath);
    }
}
