/*
 * Remembers when each lane and station pair was last heard, and writes the remembered pairs out as
 * versioned JSON for saving; Load reads that JSON back.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

public sealed class GenisysMemory
{
    public const string FileName = "genisys-memory.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly Dictionary<(int? Lane, byte Station), DateTimeOffset> _stations = [];

    public int Stations => _stations.Count;

    public DateTimeOffset? Newest => _stations.Count == 0 ? null : _stations.Values.Max();

    internal bool Knows(int? lane, byte station) => _stations.ContainsKey((lane, station));

    /// <summary>
    /// TryAdd keeps the first time a pair is learned, so learning a known pair again changes
    /// nothing.
    /// </summary>
    internal void Learn(int? lane, byte station, DateTimeOffset now) =>
        _stations.TryAdd((lane, station), now);

    internal void Heard(int? lane, byte station, DateTimeOffset now)
    {
        // The stored time only moves forward, so earlier or equal times are ignored and unknown
        // pairs are never added here.
        if (_stations.TryGetValue((lane, station), out var seen) && now > seen)
        {
            _stations[(lane, station)] = now;
        }
    }

    public byte[] Snapshot(DateTimeOffset now)
    {
        // Snapshot changes the memory: it first removes pairs not heard for longer than
        // SiteMemory.Forget, then writes version 1 sorted by lane, with null lanes first, then by
        // station.
        foreach (var key in _stations.Where(s => now - s.Value > SiteMemory.Forget)
            .Select(static s => s.Key).ToList())
        {
            _stations.Remove(key);
        }
        return JsonSerializer.SerializeToUtf8Bytes(
            new Saved(1, _stations.OrderBy(static s => s.Key.Lane).ThenBy(static s => s.Key.Station)
                .Select(static s => new SavedStation(s.Key.Lane, s.Key.Station, s.Value)).ToList()),
            Json);
    }

    /// <returns>The memory, or null: with <paramref name="error"/> when the file is not readable, without when it is not there.</returns>
    public static GenisysMemory? Load(string path, DateTimeOffset now, out string? error)
    {
        error = null;
        // A missing file is not an error: null comes back with error left null.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(path), Json);
            if (saved is not { Version: 1, Stations: not null })
            {
                throw new JsonException("not version 1, or no stations");
            }

            var memory = new GenisysMemory();
            foreach (var entry in saved.Stations)
            {
                // One malformed station rejects the whole file rather than loading part of it.
                if (entry is null || entry.Station is < 0 or > 255)
                {
                    throw new JsonException("a station outside 0 to 255");
                }

                var key = (entry.Lane, (byte)entry.Station);
                if (!memory._stations.TryGetValue(key, out var seen) || entry.LastHeard > seen)
                {
                    memory._stations[key] = entry.LastHeard;
                }
            }

            // Pairs that went stale while the file sat on disk are dropped, as Snapshot would.
            foreach (var key in memory._stations.Where(s => now - s.Value > SiteMemory.Forget)
                .Select(static s => s.Key).ToList())
            {
                memory._stations.Remove(key);
            }
            return memory;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            error = $"{FileName} could not be read ({ex.Message})";
            return null;
        }
    }

    private sealed record Saved(int Version, List<SavedStation> Stations);
    private sealed record SavedStation(int? Lane, int Station, DateTimeOffset LastHeard);
}
