/*
 * Holds the relay's connection and identity settings, stored as indented JSON beside the
 * executable unless another path is given. Load never throws: a missing, unreadable or malformed
 * file, or a JSON null, gives a fresh instance with the property defaults. Read targets through
 * EffectiveDestinations rather than Destinations, since it also honours the single
 * DestHost/DestPort pair.
 */
namespace CYDELIN.Feeder.Core;

using System.Text.Json;

/// <summary>
/// Persisted configuration for the forwarder: where to connect to the CYDELIN
/// NETServer on the Control channel, and what Username/Version to identify as.
/// </summary>
public sealed class ForwarderConfig
{
    public string   SourceHost        { get; set; } = "";          // CYDELIN NetServer IP/host
    public int      SourceControlPort { get; set; } = 4800;        // login (Control) port
    public string   Username          { get; set; } = "CYDELIN_User";
    public string   ClientVersion     { get; set; } = "2.6";
    public string   DestHost          { get; set; } = "";          // legacy single PITCH host
    public int      DestPort          { get; set; } = 6000;        // legacy single PITCH port
    public List<PitchDestination> Destinations { get; set; } = new();
    public string   PitchId           { get; set; } = "CYDELINForwarder";
    public string   PitchVersion      { get; set; } = "2.0.12";
    public bool     AutoStart         { get; set; } = false;
    public bool     AutoScroll        { get; set; } = true;

    /// <summary>
    /// Null entries and entries with a blank host are dropped. The legacy pair is used only when no
    /// list entry survives. For example, an empty list with DestHost " relay1 " gives one
    /// destination with host "relay1" and port DestPort.
    /// </summary>
    public IReadOnlyList<PitchDestination> EffectiveDestinations()
    {
        var configured = (Destinations ?? new List<PitchDestination>())
            .Where(d => d is not null && !string.IsNullOrWhiteSpace(d.Host))
            .ToList();
        if (configured.Count == 0 && !string.IsNullOrWhiteSpace(DestHost))
            configured.Add(new PitchDestination { Host = DestHost.Trim(), Port = DestPort });
        return configured;
    }

    public static string DefaultPath =>
        Path.Combine(AppContext.BaseDirectory, "forwarder.json");

    public static ForwarderConfig Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<ForwarderConfig>(File.ReadAllText(path)) ?? new ForwarderConfig();
        }
        catch { /* fall through to defaults */ }
        return new ForwarderConfig();
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        // Unlike Load, Save lets file and serialization exceptions reach the caller.
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }

    private static readonly JsonSerializerOptions JsonOptions =
        new() { WriteIndented = true };
}
