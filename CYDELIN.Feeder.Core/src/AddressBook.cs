// The address book: the names bound to controller addresses, and the time each address was last heard. It is filled by names users type in and by the senders seen on the wire. An empty name is allowed: an address that has only been heard is still listed.

namespace CYDELIN.Feeder.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>One controller the book knows: its dotted address ("181.7.0"), the name the wire or a user gave it, and the last time a packet was read from the address, or null when the wire has never shown it.</summary>
public sealed record AddressEntry(string Address, string Name, DateTimeOffset? LastHeard);

/// <summary>
/// Entries are kept in the order they were first added: _order holds the sequence and _entries
/// holds the data under ordinal keys.
/// </summary>
public sealed class AddressBook
{
    public const string FileName = "addresses.csv";

    // Interval between periodic saves of the book.
    public static readonly TimeSpan SaveEvery = TimeSpan.FromMinutes(5);

    private const string Header = "Address,Name,Last Heard";

    /// <summary>
    /// Both collections must always hold the same addresses, because Entries looks up every address
    /// in _order. Add and SetName's removal therefore change both together.
    /// </summary>
    private readonly List<string> _order = [];
    private readonly Dictionary<string, AddressEntry> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// _unreadable makes Save do nothing for the rest of this book's life. _kept records that the
    /// .bak copy has already been handled this session.
    /// </summary>
    private bool _unreadable, _kept;

    /// <summary>Set when the file existed but could not be read: the app keeps the book but refuses to write until the user fixed or deleted the file.</summary>
    public string? LoadNote { get; private set; }

    /// <summary>True once a name was bound or a heard time advanced since the last Save.</summary>
    public bool Dirty { get; private set; }
    /// <summary>
    /// Each call builds a new snapshot list, so callers may hold it across later changes.
    /// </summary>
    public IReadOnlyList<AddressEntry> Entries =>
        _order.Select(a => _entries[a]).ToList();

    public static AddressBook Load(string path)
    {
        AddressBook book = new();
        // A missing file gives an empty book that Save will write normally.
        if (!File.Exists(path))
            return book;
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using StreamReader reader = new(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            bool first = true;
            while (reader.ReadLine() is { } line)
            {
                // Fields always returns at least one element, so fields[0] exists even for an
                // empty line.
                List<string> fields = Fields(line);
                string address = fields[0].Trim();
                // The header test applies only to the first line and ignores case. An "Address"
                // row further down is read as data.
                if (first && address.Equals("Address", StringComparison.OrdinalIgnoreCase))
                {
                    first = false;   // a header only sits on the first line, wherever it came from
                    continue;
                }
                first = false;
                if (address.Length == 0)
                    continue;
                string name = fields.Count > 1 ? Clean(fields[1]) : "";
                // A missing or unparsable time becomes null. Text without an offset is taken as
                // UTC, and every value is shifted to offset zero, matching what Save writes.
                DateTimeOffset? heard = fields.Count > 2 &&
                    DateTimeOffset.TryParse(fields[2].Trim(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset value)
                    ? value : null;
                if (book._entries.TryGetValue(address, out AddressEntry? existing))
                    book._entries[address] = existing with   // a later line repeats an address: the first non-empty name wins, the newer heard survives
                    {
                        Name = existing.Name is { Length: > 0 } ? existing.Name : name,
                        LastHeard = Newest(existing.LastHeard, heard),
                    };
                else
                    book.Add(new AddressEntry(address, name, heard));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Refuse to continue quietly: a read failure shown later as an empty list would overwrite good data
            book._unreadable = true;
            // Clearing drops any lines read before the failure, so no partial book is shown.
            book._order.Clear();
            book._entries.Clear();
            book.LoadNote = $"addresses.csv could not be read ({exception.Message}); names are not saved until CYDELIN Feeder is opened again.";
        }
        return book;
    }

    /// <summary>
    /// An unknown address and a heard but unnamed one both return an empty string.
    /// </summary>
    public string NameOf(string address) =>
        _entries.TryGetValue(address, out AddressEntry? entry) ? entry.Name : "";

    /// <summary>Binds a name to an address; an empty name clears whatever was bound. An address that ends with no name and no Last Heard is dropped from the list, so clearing every name a sender ever gave does not pin it in the file forever.</summary>
    public bool SetName(string address, string name)
    {
        // The name is cleaned before comparing, so "Main\tSt" matches a stored "Main St" and
        // returns false. True means the book changed.
        name = Clean(name);
        if (_entries.TryGetValue(address, out AddressEntry? existing))
        {
            if (existing.Name == name)
                return false;
            // An address that has been heard keeps its entry with an empty name.
            if (name.Length == 0 && existing.LastHeard is null)
            {
                _entries.Remove(address);
                _order.Remove(address);
            }
            else
                _entries[address] = existing with { Name = name };
        }
        else if (name.Length > 0)
            Add(new AddressEntry(address, name, null));
        else
            return false;
        Dirty = true;
        return true;
    }

    /// <summary>Folds senders' last-heard stamps into the book and marks it dirty only when a stamp actually advanced: a controller the book does not know yet is recorded too (nameless).</summary>
    public void Heard(IReadOnlyList<SenderCount> senders)
    {
        foreach (SenderCount sender in senders)
        {
            // Senders with no packets or no address are skipped.
            if (sender.Packets == 0 || sender.Address.Length == 0)
                continue;
            // Keys are stored in the form CydelinAddress.Dotted returns, so lookups here match
            // SetName and Load only when callers use that form too.
            string address = CydelinAddress.Dotted(sender.Address);
            if (!_entries.TryGetValue(address, out AddressEntry? existing))
            {
                Add(new AddressEntry(address, "", sender.LastHeard));
                Dirty = true;
            }
            else if (existing.LastHeard is not { } previous || sender.LastHeard > previous)
            {
                _entries[address] = existing with { LastHeard = sender.LastHeard };
                Dirty = true;
            }
        }
    }

    /// <summary>Writes the address list in the order the entries were added, to a .tmp file renamed over the old one, leaving Dirty clear. The first save of a session copies an existing file to addresses.csv.bak, and a file that could not be read is never written: saving over it would overwrite the only copy.</summary>
    public void Save(string path)
    {
        if (_unreadable)
            return;
        // The backup is taken once per session and replaces any older .bak. _kept is set even when
        // no file existed, so a later save never backs up a file this session wrote.
        if (!_kept && File.Exists(path))
            File.Copy(path, path + ".bak", true);
        _kept = true;
        string temporary = path + ".tmp";
        // FileMode.Create truncates any .tmp left by an interrupted save.
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write))
        using (StreamWriter writer = new(stream, new UTF8Encoding(true)))
        {
            writer.WriteLine(Header);
            foreach (AddressEntry entry in Entries)
            {
                // Times are written in UTC with seconds and a Z suffix, which Load reads back as
                // UTC.
                string heard = entry.LastHeard is { } value
                    ? value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                    : "";
                writer.WriteLine($"{Field(entry.Address)},{Field(entry.Name)},{heard}");
            }
            writer.Flush();
            // Flush(true) pushes the bytes to disk before the rename, so the rename cannot install
            // a file whose contents were never written.
            stream.Flush(true);
        }
        // If anything above throws, the old file stays in place and Dirty remains set.
        File.Move(temporary, path, true);
        Dirty = false;
    }

    private void Add(AddressEntry entry)
    {
        _entries[entry.Address] = entry;
        _order.Add(entry.Address);
    }

    /// <summary>
    /// Null counts as older than any time, so Newest(null, t) and Newest(t, null) both give t.
    /// </summary>
    private static DateTimeOffset? Newest(DateTimeOffset? a, DateTimeOffset? b)
    {
        if (a is null)
            return b;
        return b is null || a > b ? a : b;
    }

    /// <summary>
    /// Line breaks and tabs become single spaces, and the ends are trimmed. For example, " A\r\nB "
    /// becomes "A B", which keeps each entry on one CSV line.
    /// </summary>
    internal static string Clean(string name) =>
        string.Join(' ', name.Split(['\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// Only text with a comma or a quote is wrapped, with inner quotes doubled: a"b is written as
    /// "a""b".
    /// </summary>
    private static string Field(string text)
    {
        if (text.IndexOfAny([',', '"']) < 0)
            return text;
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// This reverses Field. Inside quotes a doubled quote yields one quote, and a single quote ends
    /// quoting. A quote outside quoting starts it anywhere in a field, and an unclosed quote runs
    /// to the end of the line.
    /// </summary>
    private static List<string> Fields(string line)
    {
        List<string> fields = [];
        StringBuilder current = new();
        bool quoted = false;
        for (int index = 0; index < line.Length; index++)
        {
            char ch = line[index];
            if (quoted)
            {
                if (ch != '"')
                    current.Append(ch);
                else if (index + 1 < line.Length && line[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                }
                else
                    quoted = false;
            }
            else if (ch == '"')
                quoted = true;
            else if (ch == ',')
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
                current.Append(ch);
        }
        // The last field is always added, so "a," gives two fields, the second empty.
        fields.Add(current.ToString());
        return fields;
    }
}
