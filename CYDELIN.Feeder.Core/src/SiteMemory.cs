/*
 * Keeps the learned picture of a remote site and saves it as snake_case JSON. Decoded records go
 * through Learn, which records senders, counts how long each stream keeps one offset and nulls
 * template bytes that vary. Fits, Deviations, FamilyFits and the state lookups then test later
 * payloads against that picture. Snapshot and Load prune stale entries before they save or after
 * they load, and Write replaces the file through a temporary copy. MergeLogs loads the file,
 * replays the packet logs into a fresh memory with Seed and merges it in, so entries already in
 * the file win over those from the logs.
 */
using System.Text.Json;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// What has been learned about the remote site, kept across restarts in <c>site-memory.json</c>. It
/// holds the senders and the first records heard from each, the streams and the offsets they are read
/// at, and the message types with the bytes that have stayed the same so far.
/// </summary>
public sealed partial class SiteMemory
{
    /// <summary>
    /// Used as the file name in Load's error messages.
    /// </summary>
    public const string FileName = "site-memory.json";

    /// <summary>
    /// How long a stream, template or state may go unseen before it is forgotten. A site changes; a
    /// template of bytes that no longer appear for a month is not worth standing on.
    /// </summary>
    public static readonly TimeSpan Forget = TimeSpan.FromDays(30);

    /// <summary>
    /// How long a sender's address is kept. A sender not heard of for a year is a different site or a
    /// retired one.
    /// </summary>
    public static readonly TimeSpan ForgetSender = TimeSpan.FromDays(365);

    /// <summary>Stable after this many other records of a template in its stream and at its LCN agree.</summary>
    public const int StableAfter = 3;

    /// <summary>The most states kept for one type; the oldest goes first.</summary>
    public const int MaxStates = 512;

    /// <summary>
    /// SnakeCaseLower turns property names such as VariableBy into variable_by, so saved files must
    /// use those keys to load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>Senders known to this site: source address to the first records heard from that sender.</summary>
    private readonly Dictionary<string, SenderState> _senders = new(StringComparer.Ordinal);
    /// <summary>
    /// Per stream: the offset it is read at, how many records in a row agreed on it, and whether it
    /// has been marked as the changing one.
    /// </summary>
    private readonly Dictionary<SiteStream, StreamState> _streams = new();
    /// <summary>
    /// Per message type: each byte position holds the value every record so far has had there, or
    /// null once two records disagreed.
    /// </summary>
    private readonly Dictionary<SiteType, TemplateState> _templates = new();

    public int Senders => _senders.Count;

    /// <summary>
    /// Copies the keys into a new list, so later learning does not change a list already handed
    /// out.
    /// </summary>
    public IReadOnlyList<string> SenderIds() => [.. _senders.Keys];
    public int Streams => _streams.Count;

    public int Types => _templates.Count;

    /// <summary>
    /// The latest LastSeen over senders, streams and templates, or null when all three are empty;
    /// template states and sightings do not count.
    /// </summary>
    public DateTimeOffset? Newest
    {
        get
        {
            DateTimeOffset? newest = null;
            foreach (var at in _senders.Values.Select(s => s.LastSeen).Concat(_streams.Values.Select(s => s.LastSeen)).Concat(_templates.Values.Select(t => t.LastSeen)))
            {
                // Only a strictly later time replaces the running newest.
                if (newest is { } n && at <= n)
                {
                    continue;
                }

                newest = at;
            }

            return newest;
        }
    }

    /// <summary>
    /// With otherThan given, the sender must also have a stored record other than that one: records
    /// ["A"] with otherThan "A" gives false.
    /// </summary>
    public bool Knows(string sender, string? otherThan = null)
        => _senders.TryGetValue(sender, out var state) && (otherThan is null || state.Records.Exists(r => r != otherThan));

    internal StreamState? Stream(SiteStream key) => _streams.GetValueOrDefault(key);
    internal TemplateState? Template(SiteType type) => _templates.GetValueOrDefault(type);

    /// <summary>
    /// The sightings kept with the memory: saved with it, and dropped when their recall runs out.
    /// </summary>
    internal List<Sighting> Sightings { get; } = [];

    public bool KnowsType(SiteType type) => _templates.ContainsKey(type);

    /// <summary>
    /// Whether the payload agrees with the bytes that the templates of the same label and length in
    /// other streams all hold the same. Null while there are fewer than two such templates or five
    /// records between them, or fewer than three such bytes from the fifth byte on.
    /// </summary>
    public bool? FamilyFits(SiteType type, string payload)
    {
        // The family is every template with the same label and length that belongs to another
        // stream; the type's own stream is left out.
        var family = _templates.Where(t => t.Key.Label == type.Label && t.Key.Length == type.Length && t.Key.Stream != type.Stream)
            .Select(t => t.Value).ToList();
        if (family.Count < 2 || family.Sum(t => t.Records) < 5)
        {
            return null;
        }

        // This list holds the positions where every family template has the same
        // non-null byte as the first one.
        var agreeing = Enumerable.Range(0, type.Length)
            .Where(i => family[0].Values[i] is { } fixedByte && family.TrueForAll(t => t.Values[i] == fixedByte))
            .ToList();
        // Counted from index 4, so agreeing bytes in the first four positions do not make the
        // family usable.
        if (agreeing.Count(i => i >= 4) < 3)
        {
            return null;
        }

        // Bytes are read by position up to type.Length, so the payload must hold at least that
        // many.
        var bytes = Convert.FromHexString(payload);
        return agreeing.TrueForAll(i => bytes[i] == family[0].Values[i]);
    }

    /// <summary>Whether this exact payload of this type has been seen before and is still in memory.</summary>
    public bool HasState(SiteType type, string payload)
        => _templates.TryGetValue(type, out var template) && template.States.ContainsKey(payload);

    /// <summary>
    /// Whether some state of the type differs from the payload in at most <paramref name="bits"/> bits.
    /// </summary>
    public bool NearState(SiteType type, string payload, int bits)
        => _templates.TryGetValue(type, out var template)
            && template.States.Keys.Any(s => Bits(s, payload) <= bits);

    /// <summary>
    /// The bits in which two hex payloads differ, over the length of the first.
    /// </summary>
    public static int Bits(string a, string b)
    {
        // Digits map directly; OR-ing with 0x20 lower-cases a letter, so 'A' and 'a' both give 10.
        int Nibble(char c) => c <= '9' ? c - '0' : (c | 0x20) - 'a' + 10;
        var bits = 0;
        for (var i = 0; i < a.Length; i++)
        {
            // Each hex character is four bits: "0F" against "1E" gives 1 bit for 0^1 plus 1 bit
            // for F^E, so 2.
            bits += System.Numerics.BitOperations.PopCount((uint)(Nibble(a[i]) ^ Nibble(b[i])));
        }

        return bits;
    }

    /// <summary>
    /// How many records the sender's types hold in all, in any stream, and whether one of those types
    /// has this length.
    /// </summary>
    internal (int Records, bool SameLength) SenderLength(string sender, int length)
    {
        var records = 0;
        var same = false;
        // Looks at every template whose stream has this sender as its source, whatever the
        // destination or LCN.
        foreach (var (type, state) in _templates)
        {
            if (type.Stream.Source != sender)
            {
                continue;
            }

            records += state.Records;
            // One matching length anywhere among the sender's types is enough to set the flag.
            same |= type.Length == length;
        }

        return (records, same);
    }

    /// <summary>
    /// Whether the observation still comes from the type it points at as it was made, rather than a
    /// type that has been forgotten and learned again since (now with another generation).
    /// </summary>
    internal bool SameGeneration(Sighting sighting) => sighting.Record.Type is { } type
        && _templates.TryGetValue(type, out var template) && template.Generation == sighting.Generation;

    /// <summary>
    /// The bytes of the payload that conflict with a type's values that have stayed the same through
    /// at least five records.
    /// </summary>
    public List<(int Position, byte Value)> Deviations(SiteType type, string payload)
    {
        // Fewer than five records gives no deviations even where bytes have held steady so far.
        if (!_templates.TryGetValue(type, out var t) || t.Records < 5)
        {
            return [];
        }

        var bytes = Convert.FromHexString(payload);
        // Positions already nulled never count; each hit is returned with the byte the payload has
        // there.
        return [.. Enumerable.Range(0, bytes.Length).Where(i => t.Values[i] is { } value && value != bytes[i]).Select(i => (i, bytes[i]))];
    }

    /// <summary>Whether the record fits what has been learned of its type so far.</summary>
    public bool FitsSoFar(SiteRecord record, int bits = 0) => record is { Type: { } type, Payload: { } payload } && _templates.TryGetValue(type, out var t) && Fits(t.Values, payload, bits);

    /// <summary>
    /// The payload fits when no fixed byte differs, or when exactly one differs by no more than the
    /// given number of bits.
    /// </summary>
    internal static bool Fits(byte?[] values, string payload, int bits)
    {
        var bytes = Convert.FromHexString(payload);
        var off = Enumerable.Range(0, bytes.Length).Where(i => values[i] is { } value && value != bytes[i]).ToList();
        // With values [10, null] and payload "11FF", only position 0 is off, by one bit, so bits 1
        // passes and the default 0 fails.
        return off.Count == 0 || off.Count == 1 && System.Numerics.BitOperations.PopCount(values[off[0]]!.Value ^ (uint)bytes[off[0]]) <= bits;
    }

    /// <summary>
    /// Folds one decoded record into memory and reports whether its offset stream has just become the
    /// changing one.
    /// </summary>
    public bool Learn(SiteRecord record, string hex, DateTimeOffset at, bool viaFamily = false)
    {
        // A sender is created the first time it is heard, and every record refreshes its LastSeen.
        if (!_senders.TryGetValue(record.Sender, out var sender))
        {
            _senders[record.Sender] = sender = new SenderState();
        }

        sender.LastSeen = at;
        // At most two distinct raw records are kept per sender; repeats and any later ones are not
        // stored.
        if (sender.Records.Count < 2 && !sender.Records.Contains(hex))
        {
            sender.Records.Add(hex);
        }

        if (record is { Type: { } type, Payload: { } payload })
        {
            var bytes = Convert.FromHexString(payload);
            // A new type starts from the first payload's bytes, all fixed, and its Generation is
            // this time, so a type forgotten and learned again gets a new one.
            if (!_templates.TryGetValue(type, out var t))
            {
                _templates[type] = t = new TemplateState { Values = Array.ConvertAll(bytes, b => (byte?)b), Generation = at, ViaFamily = viaFamily };
            }

            // Any position that disagrees with this payload is nulled for good; Learn never makes
            // a byte fixed again.
            for (var i = 0; i < bytes.Length; i++)
            {
                if (t.Values[i] is { } value && value != bytes[i])
                {
                    t.Values[i] = null;
                }
            }

            t.Records++;
            t.LastSeen = at;
            t.States[payload] = at;
            // States are bounded by MaxStates; the one with the oldest last-seen time is evicted.
            if (t.States.Count > MaxStates)
            {
                t.States.Remove(t.States.MinBy(s => s.Value).Key);
            }
        }

        // A record without a stream or offset teaches only about its sender and type.
        if (record is not { Stream: { } key, Offset: { } offset })
        {
            return false;
        }

        if (!_streams.TryGetValue(key, out var state))
        {
            // A first sighting starts a run of one at this offset and never reports a change.
            _streams[key] = new StreamState { Offset = offset, Run = 1, LastSeen = at };
            return false;
        }

        state.LastSeen = at;
        // Once a stream is variable, later records only refresh its time, so the change is
        // reported once.
        if (state.Variable)
        {
            return false;
        }

        if (state.Offset == offset)
        {
            state.Run++;
        }
        else
        {
            // Example: offsets 7, 7, 7, 9 reach 9 with a run of 3, so the stream turns variable
            // and true is returned; 7, 7, 9 only restarts the run at 9.
            if (state.Run >= StableAfter)
            {
                state.Variable = true;
                state.VariableBy = hex;
                return true;
            }

            state.Offset = offset;
            state.Run = 1;
        }

        return false;
    }

    /// <summary>
    /// Keeps a record that has been seen before fresh without learning anything from it: a repeat that
    /// revealed nothing new must not let the sender or the position that produced it be forgotten.
    /// </summary>
    public void Touch(SiteRecord record, DateTimeOffset at)
    {
        // Touch only moves times forward and never creates a sender, stream or template that is
        // not already known.
        if (_senders.TryGetValue(record.Sender, out var sender) && at > sender.LastSeen)
        {
            sender.LastSeen = at;
        }

        if (record.Stream is { } key && _streams.TryGetValue(key, out var stream) && at > stream.LastSeen)
        {
            stream.LastSeen = at;
        }

        if (record.Type is { } type && _templates.TryGetValue(type, out var template) && at > template.LastSeen)
        {
            template.LastSeen = at;
        }
    }

    /// <summary>
    /// Marks a known stream as changing without the run check in Learn; an unknown stream is left
    /// as it is.
    /// </summary>
    public void MarkVariable(SiteStream key, string hex)
    {
        if (_streams.TryGetValue(key, out var state))
        {
            state.Variable = true;
            state.VariableBy = hex;
        }
    }

    /// <summary>
    /// Puts a changing stream back to learning at this offset, for when the bytes that were changing
    /// are known for the types it carries and are no longer the answer for the stream.
    /// </summary>
    public void Relearn(SiteStream key, int offset)
    {
        if (_streams.TryGetValue(key, out var state))
        {
            state.Offset = offset;
            // The run is set to StableAfter, so the very next record at a different offset turns
            // the stream variable again, while records at this offset keep extending the run.
            state.Run = StableAfter;
            state.Variable = false;
            state.VariableBy = null;
        }
    }

    /// <summary>
    /// The nulled positions stop counting in Fits, Deviations and FamilyFits, and Learn never makes
    /// them fixed again.
    /// </summary>
    public void MarkVariable(SiteType type, IEnumerable<int> positions)
    {
        if (_templates.TryGetValue(type, out var t))
        {
            foreach (var p in positions)
            {
                t.Values[p] = null;
            }
        }
    }

    /// <summary>
    /// Returns null on success, or the error text from Write.
    /// </summary>
    public string? Save(string path, DateTimeOffset now) => Write(path, Snapshot(now));

    /// <summary>
    /// What the memory contains as JSON, after forgetting what has gone stale.
    /// </summary>
    internal byte[] Snapshot(DateTimeOffset now)
    {
        // Pruning comes first, so a saved file never holds what has already gone stale; this
        // changes the live memory too.
        Prune(now);
        // Written as version 2, the only version Load accepts.
        return JsonSerializer.SerializeToUtf8Bytes(new Saved(2,
            [.. _senders.Select(s => new SenderEntry(s.Key, s.Value.LastSeen, s.Value.Records))],
            [.. _streams.Select(s => new StreamEntry(s.Key.Source, s.Key.Destination, s.Key.Lcn, s.Value.Offset, s.Value.Run, s.Value.Variable, s.Value.VariableBy, s.Value.LastSeen))],
            [.. _templates.Select(t => new TemplateEntry(t.Key.Stream.Source, t.Key.Stream.Destination, t.Key.Stream.Lcn, t.Key.Label, t.Value.Values, t.Value.Records, t.Value.LastSeen, t.Value.Generation,
                [.. t.Value.States.Select(s => new StateEntry(s.Key, s.Value))], t.Value.ViaFamily))],
            [.. Sightings.Select(g => new SightingEntry(g.At, g.Reason, g.Hex, g.Primary, g.Deviations.ConvertAll(d => new DeviationEntry(d.Item1, d.Item2)), g.Generation))]), Json);
    }

    /// <summary>Writes the snapshot to a temporary file and moves it over the path; the error, or null.</summary>
    internal static string? Write(string path, byte[] snapshot, Func<string, Stream>? open = null)
    {
        try
        {
            // The temporary file sits next to the target, so the move stays in one directory.
            var temporary = path + ".tmp";
            // The bytes reach the device before the rename: a host that does not get to flush its
            // caches when it loses the power otherwise leaves a renamed file that never became bytes.
            using (var file = open?.Invoke(temporary) ?? new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                file.Write(snapshot);
            }

            // Overwriting move: a reader sees either the old file or the complete new one.
            File.Move(temporary, path, overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors turn into a message; other exceptions propagate.
            return $"{Path.GetFileName(path)}: {ex.Message}";
        }
    }

    /// <returns>The memory, or null: with <paramref name="error"/> when the file is not readable, without when it is not there.</returns>
    public static SiteMemory? Load(string path, DateTimeOffset now, out string? error)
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
            // Version 1 gets its own message instead of the generic read error.
            if (saved?.Version == 1)
            {
                error = $"{FileName} is from an earlier version";
                return null;
            }

            // Any other version, or a missing sender, stream or template list, is thrown so that
            // it ends in the catch below as a read error.
            if (saved is not { Version: 2, Senders: not null, Streams: not null, Templates: not null })
            {
                throw new JsonException("not version 2, or no senders, streams or templates");
            }

            var memory = new SiteMemory();
            foreach (var entry in saved.Senders)
            {
                // One malformed sender, stream or template rejects the whole file rather than
                // loading part of it.
                if (entry?.Address is null || entry.Records is null)
                {
                    throw new JsonException("a sender without its address or records");
                }

                if (entry.Records.Exists(r => r is null))
                {
                    throw new JsonException("a sender with a null record");
                }

                // Records are cut to two, the same bound Learn keeps.
                memory._senders[entry.Address] = new SenderState
                {
                    LastSeen = entry.LastSeen,
                    Records = [.. entry.Records.Take(2)]
                };
            }

            foreach (var entry in saved.Streams)
            {
                if (entry?.Source is null || entry.Destination is null)
                {
                    throw new JsonException("a stream without its addresses");
                }

                memory._streams[new SiteStream(entry!.Source!, entry.Destination!, entry.Lcn)] = new StreamState
                {
                    Offset = entry.Offset,
                    Run = entry.Run,
                    Variable = entry.Variable,
                    VariableBy = entry.VariableBy,
                    LastSeen = entry.LastSeen
                };
            }

            foreach (var entry in saved.Templates)
            {
                if (entry?.Source is null || entry.Destination is null || entry.Label is null || entry.Values is null)
                {
                    throw new JsonException("a template without its type or values");
                }

                // Values come from the file as they are; the type's length below is taken from
                // their count.
                var template = new TemplateState { Values = entry!.Values!, Records = entry.Records, LastSeen = entry.LastSeen, Generation = entry.Generation, ViaFamily = entry.ViaFamily };
                foreach (var state in entry.States ?? [])
                {
                    // A state is dropped unless it has exactly two hex digits per value and begins
                    // with the label, compared without regard to case.
                    if (state?.Payload is not { } text || text.Length != 2 * entry.Values.Length || !text.All(char.IsAsciiHexDigit) || !text.StartsWith(entry.Label, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Upper-casing folds two spellings of one payload into one key under the
                    // ordinal comparer.
                    template.States[text.ToUpperInvariant()] = state.LastSeen;
                }

                // Trimmed to the ceiling Learn bounds them by, keeping the newest.
                foreach (var dropped in template.States.OrderByDescending(x => x.Value).Skip(MaxStates).Select(x => x.Key).ToList())
                {
                    template.States.Remove(dropped);
                }

                // The template's length in its key is the number of saved values.
                memory._templates[new SiteType(new SiteStream(entry.Source!, entry.Destination!, entry.Lcn), entry.Values.Length, entry.Label!)] = template;
            }

            // Unlike senders and templates, a bad sighting is skipped quietly and the rest still
            // load.
            foreach (var entry in saved.Sightings ?? [])
            {
                var hex = entry?.Hex?.ToUpperInvariant();
                // A sighting needs a rule, a hex record that SiteRecord.Read accepts, and
                // deviations that agree with that record's payload.
                if (entry?.Rule is not null && hex is not null && entry.Deviations is not null
                    && SiteRecord.Read(hex) is { } record && Agrees(entry.Deviations, record))
                {
                    memory.Sightings.Add(new Sighting(entry.At, entry.Rule, record, entry.Deviations.ConvertAll(d => (d.Position, d.Value)), hex, entry.Primary, entry.Generation));
                }
            }

            // Pruning here drops what went stale while the file sat on disk.
            memory.Prune(now);
            return memory;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            error = $"{FileName} could not be read ({ex.Message})";
            return null;
        }
    }

    /// <summary>
    /// Whether the deviations name bytes of the record's payload in rising order and at the values the
    /// payload carries there.
    /// </summary>
    private static bool Agrees(List<DeviationEntry> deviations, SiteRecord record)
    {
        // A record without a payload gives no bytes, so any deviation fails while an empty list
        // still agrees.
        var bytes = Convert.FromHexString(record.Payload ?? "");
        var previous = -1;
        foreach (var d in deviations)
        {
            // Positions must rise strictly: [(2, x), (2, x)] fails, as does a position past the
            // end or a byte that differs.
            if (d is null || d.Position <= previous || d.Position >= bytes.Length || bytes[d.Position] != d.Value)
            {
                return false;
            }

            previous = d.Position;
        }

        return true;
    }

    /// <summary>
    /// Brings what another memory has into this one: a sender, stream or template that is not here yet
    /// is copied in, one that is keeps what it has.
    /// </summary>
    public (int Senders, int Streams, int Types) Merge(SiteMemory older)
    {
        int senders = 0, streams = 0, types = 0;
        foreach (var (source, state) in older._senders)
        {
            // TryAdd keeps the entry already here; records are copied so the two memories never
            // share a list.
            if (_senders.TryAdd(source, new SenderState { LastSeen = state.LastSeen, Records = [.. state.Records] }))
            {
                senders++;
            }
        }

        foreach (var (key, state) in older._streams)
        {
            if (_streams.TryAdd(key, new StreamState { Offset = state.Offset, Run = state.Run, Variable = state.Variable, VariableBy = state.VariableBy, LastSeen = state.LastSeen }))
            {
                streams++;
            }
        }

        foreach (var (type, state) in older._templates)
        {
            // New templates are copied deeply, values array and states included, so changes to one
            // memory do not reach the other; sightings are not merged.
            if (!_templates.ContainsKey(type))
            {
                var copy = new TemplateState { Values = (byte?[])state.Values.Clone(), Records = state.Records, LastSeen = state.LastSeen, Generation = state.Generation, ViaFamily = state.ViaFamily };
                foreach (var (payload, at) in state.States)
                {
                    copy.States[payload] = at;
                }

                _templates[type] = copy;
                types++;
            }
        }

        return (senders, streams, types);
    }

    /// <summary>
    /// Takes up a loaded memory: its senders, streams and templates replace the ones held here, each
    /// keeping the later of the two times it was last seen, and its sightings are added.
    /// </summary>
    internal void TakeUp(SiteMemory loaded)
    {
        static DateTimeOffset Later(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

        foreach (var (source, state) in loaded._senders)
        {
            // The loaded state object itself is adopted and its LastSeen raised to the later time,
            // so the loaded memory is changed too.
            if (_senders.TryGetValue(source, out var heard))
            {
                state.LastSeen = Later(state.LastSeen, heard.LastSeen);
            }

            // Whatever else the held entry had, such as runs, records and values, is replaced by
            // the loaded one.
            _senders[source] = state;
        }

        foreach (var (key, state) in loaded._streams)
        {
            if (_streams.TryGetValue(key, out var heard))
            {
                state.LastSeen = Later(state.LastSeen, heard.LastSeen);
            }

            _streams[key] = state;
        }

        foreach (var (type, state) in loaded._templates)
        {
            if (_templates.TryGetValue(type, out var heard))
            {
                state.LastSeen = Later(state.LastSeen, heard.LastSeen);
            }

            _templates[type] = state;
        }

        // Sightings are appended as they are, with no check against those already held.
        Sightings.AddRange(loaded.Sightings);
    }

    /// <summary>
    /// Brings the knowledge in the packet logs of <paramref name="logs"/> into the memory at
    /// <paramref name="path"/>, keeping what the memory has and writing the result back. Reports what
    /// was added, for the start-up output; the two are <c>false</c> and a reason when nothing was done.
    /// </summary>
    public static (bool Saved, string Message) MergeLogs(string path, string logs, DateTimeOffset now)
    {
        if (!Directory.Exists(logs))
        {
            return (false, $"Site memory not merged: no folder {logs}.");
        }

        // Nothing is merged without an existing memory file; the logs alone do not create one.
        var memory = Load(path, now, out var error);
        if (memory is null)
        {
            return (false, $"Site memory not merged: {error ?? "no site-memory.json here"}.");
        }

        // The logs are replayed into a separate memory, which then only fills gaps in the loaded
        // one.
        var journal = Seed(logs, now);
        var (senders, streams, types) = memory.Merge(journal);
        // On a failed save the message carries Write's error text.
        if (memory.Save(path, now) is { } problem)
        {
            return (false, $"Site memory not merged: {problem}");
        }

        return (true, $"Site memory: merged {senders} senders, {streams} streams and {types} message types from the packet logs in {logs} ({journal.Senders} senders there).");
    }

    /// <summary>
    /// Replays every <c>packets-*.jsonl</c> record of <paramref name="folder"/>, in name order, into a
    /// fresh memory, then forgets what has gone stale.
    /// </summary>
    public static SiteMemory Seed(string folder, DateTimeOffset now)
    {
        var memory = new SiteMemory();
        string[] names;
        try
        {
            // Ordinal name order decides the replay order, and so which offsets and first records
            // Learn sees first.
            names = [.. Directory.EnumerateFiles(folder, "packets-*.jsonl").Order(StringComparer.Ordinal)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder yields an empty memory, not an error.
            return memory;
        }

        foreach (var name in names)
        {
            try
            {
                // ReadWrite and Delete sharing let a log be read while another process still
                // writes, moves or deletes it.
                using var reader = new StreamReader(new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                while (reader.ReadLine() is { } line)
                {
                    // Each line goes to SeedLine; a line it cannot use adds nothing.
                    memory.SeedLine(line);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // One log that cannot be read must not lose what the rest have to say.
            }
        }

        // Pruning after the replay drops what the logs hold but is already older than the forget
        // windows.
        memory.Prune(now);
        return memory;
    }

    // A value of another kind or a missing field is something to pass over, not a reason the program
    // should stop.
    private static string? Text(JsonElement o, string name) => o.ValueKind is JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.String ? v.GetString() : null;

    private void Prune(DateTimeOffset now)
    {
        // The comparisons are strict, so an entry exactly at its window's age is kept.
        foreach (var source in _senders.Where(s => now - s.Value.LastSeen > ForgetSender).Select(s => s.Key).ToList())
        {
            _senders.Remove(source);
        }

        foreach (var key in _streams.Where(s => now - s.Value.LastSeen > Forget).Select(s => s.Key).ToList())
        {
            _streams.Remove(key);
        }

        foreach (var type in _templates.Where(t => now - t.Value.LastSeen > Forget).Select(t => t.Key).ToList())
        {
            _templates.Remove(type);
        }

        // Templates that survive still lose individual states not seen within Forget.
        foreach (var template in _templates.Values)
        {
            foreach (var payload in template.States.Where(s => now - s.Value > Forget).Select(s => s.Key).ToList())
            {
                template.States.Remove(payload);
            }
        }

        // A sighting goes when its recall has run out, and a payload sighting also when its type has
        // been forgotten and learned again since (another generation).
        Sightings.RemoveAll(g => g.Past(now) || g.Reason == "payload" && !SameGeneration(g));
    }

    /// <summary>
    /// Records holds at most two distinct raw records, the first heard from the sender.
    /// </summary>
    internal sealed class SenderState
    {
        public DateTimeOffset LastSeen { get; set; }
        public List<string> Records { get; set; } = [];
    }

    /// <summary>
    /// Run counts consecutive records at Offset; VariableBy holds the raw record that made the
    /// stream variable.
    /// </summary>
    internal sealed class StreamState
    {
        public int Offset { get; set; }
        public int Run { get; set; }
        public bool Variable { get; set; }
        public string? VariableBy { get; set; }
        public DateTimeOffset LastSeen { get; set; }
    }

    /// <summary>
    /// Values has one entry per payload byte, null where records have disagreed; Records counts
    /// every record learned, repeats included.
    /// </summary>
    internal sealed class TemplateState
    {
        public required byte?[] Values { get; init; }
        public int Records { get; set; }
        public DateTimeOffset LastSeen { get; set; }

        /// <summary>
        /// The instant the type was first learned: a type forgotten and learned again gets another, so
        /// an observation can tell whether it still points at the type it was made from.
        /// </summary>
        public DateTimeOffset Generation { get; init; }
        /// <summary>
        /// Payload hex to the time it was last seen, compared ordinally and capped at MaxStates.
        /// </summary>
        public Dictionary<string, DateTimeOffset> States { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Whether the type was first learned on the word of another unit of the same family rather
        /// than on its own.
        /// </summary>
        public bool ViaFamily { get; init; }
    }

    /// <summary>
    /// Generation is the template generation at the time of the sighting; when it is null,
    /// SameGeneration is false, so Prune drops any payload sighting without one.
    /// </summary>
    internal sealed record Sighting(DateTimeOffset At, string Reason, SiteRecord Record, List<(int, byte)> Deviations, string Hex, bool Primary, DateTimeOffset? Generation = null)
    {
        /// <summary>
        /// A <c>payload</c> sighting runs out on its own window (<see cref="SiteRules.PayloadRecall"/>),
        /// any other on <see cref="SiteRules.Recall"/>; one dated in the future is past as well.
        /// </summary>
        public bool Past(DateTimeOffset now) => now < At || now - At > (Reason == "payload" ? SiteRules.PayloadRecall : SiteRules.Recall);
    }

    /// <summary>
    /// The saved records below mirror the state classes, with stream and type keys flattened into
    /// source, destination, LCN and label.
    /// </summary>
    private sealed record SenderEntry(string Address, DateTimeOffset LastSeen, List<string> Records);

    private sealed record StreamEntry(string Source, string Destination, int Lcn, int Offset, int Run, bool Variable, string? VariableBy, DateTimeOffset LastSeen);

    /// <summary>
    /// The defaults let a template entry without generation, states or family flag still load.
    /// </summary>
    private sealed record TemplateEntry(string Source, string Destination, int Lcn, string Label, byte?[] Values, int Records, DateTimeOffset LastSeen,
        DateTimeOffset Generation = default, List<StateEntry>? States = null, bool ViaFamily = false);

    private sealed record StateEntry(string Payload, DateTimeOffset LastSeen);

    private sealed record SightingEntry(DateTimeOffset At, string Rule, string Hex, bool Primary, List<DeviationEntry> Deviations, DateTimeOffset? Generation = null);

    private sealed record DeviationEntry(int Position, byte Value);

    /// <summary>
    /// Sightings may be absent, and Load treats them as an empty list.
    /// </summary>
    private sealed record Saved(int Version, List<SenderEntry> Senders, List<StreamEntry> Streams, List<TemplateEntry> Templates, List<SightingEntry>? Sightings = null);
}
