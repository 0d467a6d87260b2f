/*
 * Reads .mcp files into McpFile records by taking key=value lines inside MCPInformation sections,
 * grouping the Address, Name and Milepost values by their numeric suffix, and keying the valid
 * addresses by their dotted form. McpImport merges several parsed files, compares their names with
 * the address book, and builds a sorted list of changes plus counts. It writes to the book only
 * when Apply is called. Summary and LogLines turn the counts into text, with N and Count adding
 * thousands separators and choosing singular or plural.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// One entry of an .mcp file: a name and a milepost for an address.
/// </summary>
public sealed record McpEntry(string Name, string Milepost)
{
    /// <summary>
    /// The name, followed by <c>(MP milepost)</c> when there is a milepost that is not zero.
    /// The empty string when there is no name.
    /// </summary>
    public string NameText => Name.Length == 0 ? ""
        : Milepost.Length > 0 && !(decimal.TryParse(Milepost, NumberStyles.Float, CultureInfo.InvariantCulture, out var mp) && mp == 0)
            ? Name + " (MP " + Milepost + ")"
            : Name;
}

/// <summary>
/// An MCP File: the section of an .mcp file with the addresses, each with its name
/// and its milepost. The rest of the file is not read.
/// </summary>
public sealed record McpFile(string FileName, string Sha256, int Entries, int? DeclaredCount, int Skipped,
    IReadOnlyDictionary<string, McpEntry> Addresses)
{
    /// <summary>The largest file taken; larger, error.</summary>
    public const int MaxBytes = 16 * 1024 * 1024;

    /// <summary>An address line : <c>MCPAddress0001</c>, <c>MCPName0001</c>, <c>MCPMilepost0001</c>.</summary>
    private static readonly Regex Key =
        new(@"^MCP(Address|Name|Milepost)([0-9]+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>ANSI, code page 1252, for names and mileposts. Read once, not per file.</summary>
    private static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;

    /// <summary>
    /// What this file brought, as counts: entries, addresses, those skipped and repeated,
    /// and whether its declared Count disagrees.
    /// </summary>
    public string Counts
    {
        get
        {
            var text = Count(Entries, "entry", "entries") + ", " + Count(Addresses.Count, "address", "addresses");
            if (Skipped > 0) { text += ", " + N(Skipped) + " skipped (not 6 to 16 digits)"; }
            // Every index that passes the digit check writes one dictionary slot, so the surplus
            // over distinct addresses counts collisions; for example, 10 entries, 2 skipped and 7
            // addresses gives 1 repeated.
            var repeated = Entries - Skipped - Addresses.Count;
            if (repeated > 0) { text += ", " + N(repeated) + " repeated"; }
            if (DeclaredCount is int declared && declared != Entries)
            {
                text += $"; its Count={declared} disagrees";
            }
            return text;
        }
    }

    /// <summary>Reads one file. Not there, over 16 MB : error.</summary>
    public static McpFile Read(string path)
    {
        // The share flags let the file be opened while another process holds it open for writing
        // or deleting.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The size is checked before the buffer is allocated, so an oversized file never gets a
        // byte array.
        if (stream.Length > MaxBytes)
        {
            throw new InvalidDataException("larger than " + (MaxBytes / (1024 * 1024)) + " MB");
        }
        var bytes = new byte[stream.Length];
        // ReadExactly throws if the stream ends before Length bytes have arrived.
        stream.ReadExactly(bytes);
        return Parse(Path.GetFileName(path), bytes);
    }

    /// <summary>
    /// Parses a file's bytes. Only the sections named MCPInformation are read, the rest
    /// of the file is left: the lines there look the same and could overwrite a value looked up.
    /// </summary>
    public static McpFile Parse(string fileName, byte[] bytes)
    {
        // Outer key is the numeric index; the inner dictionary maps Address, Name or Milepost to
        // its value, ignoring case.
        var sections = new Dictionary<int, Dictionary<string, string>>();
        int? declared = null;
        var inSection = false;

        // Byte-order-mark detection is on, so a file starting with a BOM is decoded by that
        // encoding instead of code page 1252.
        using (var reader = new StreamReader(new MemoryStream(bytes), Ansi, true))
        {
            while (reader.ReadLine() is { } line)
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed[0] == ';')
                {
                    continue;
                }
                if (trimmed[0] == '[' && trimmed[^1] == ']')
                {
                    // Every header resets inSection, so another section switches reading off, and
                    // a later MCPInformation header switches it back on, merging both sections.
                    inSection = trimmed[1..^1].Trim().Equals("MCPInformation", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                var eq = trimmed.IndexOf('=');
                if (!inSection || eq < 0)
                {
                    continue;
                }
                var name = trimmed[..eq].Trim();
                var value = trimmed[(eq + 1)..].Trim();

                if (name.Equals("Count", StringComparison.OrdinalIgnoreCase))
                {
                    // The last Count line wins. NumberStyles.None rejects signs, separators and
                    // decimals, so a value such as "+5" or "5.0" sets it back to null.
                    declared = int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var c) ? c : null;
                    continue;
                }

                var match = Key.Match(name);
                // The suffix is compared as an integer, so MCPName0001 and MCPName1 share index 1.
                // A suffix too large for int fails TryParse and the line is ignored.
                if (match.Success && int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                {
                    if (!sections.TryGetValue(index, out var section))
                    {
                        sections[index] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    // TryAdd keeps the first value of a field for an index, and later repeats are
                    // dropped.
                    section.TryAdd(match.Groups[1].Value, value);
                }
            }
        }

        var addresses = new Dictionary<string, McpEntry>(StringComparer.Ordinal);
        var skipped = 0;
        // Indexes are taken in ascending order, so when two of them give the same dotted address,
        // the higher index's name and milepost win.
        foreach (var (_, section) in sections.OrderBy(x => x.Key))
        {
            var address = section.GetValueOrDefault("Address", "");
            // An index without an Address line yields "", which is skipped like "12345" (five
            // digits) or "12A4567".
            if (address.Length is < 6 or > 16 || !address.All(char.IsAsciiDigit))
            {
                skipped++;
                continue;
            }
            addresses[CydelinAddress.Dotted(address)] = new McpEntry(
                AddressBook.Clean(section.GetValueOrDefault("Name", "")),
                AddressBook.Clean(section.GetValueOrDefault("Milepost", "")));
        }

        // The hash covers the raw bytes, and Entries counts every index seen, skipped ones
        // included.
        return new McpFile(fileName, Convert.ToHexStringLower(SHA256.HashData(bytes)),
            sections.Count, declared, skipped, addresses);
    }

    internal static string N(int n) => n.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Count(1, "entry", "entries") gives "1 entry", Count(1234, …) gives "1,234 entries", and zero
    /// takes the plural.
    /// </summary>
    internal static string Count(int n, string one, string many) => N(n) + " " + (n == 1 ? one : many);
}

/// <summary>
/// The import of MCP Files into an address book: the names they bring, as a list
/// computed beforehand, which <see cref="Apply"/> writes.
/// </summary>
/// <param name="book">The address book the names go to.</param>
/// <param name="files">The files read, which also say what each one brought.</param>
/// <param name="replace"><c>true</c> : the file's name replaces the one here; <c>false</c> : it only fills those left empty.</param>
/// <param name="nameControls"><c>true</c> : control addresses (…01.01) named after the site of the second one (…01.02), only those still empty.</param>
public sealed class McpImport
{
    public IReadOnlyList<McpFile> Files { get; }
    public bool NameControls { get; }

    /// <summary>The names to set, address and name, sorted by address, those to change only.</summary>
    public IReadOnlyList<(string Address, string Name)> Changes { get; }

    /// <summary>How many addresses the files brought.</summary>
    public int Addresses { get; }

    /// <summary>Those with a name in the files.</summary>
    public int Named { get; }

    /// <summary>Those of the list already here.</summary>
    public int Known { get; }

    /// <summary>Of Known, those the files name.</summary>
    public int KnownNamed { get; }

    /// <summary>Known addresses without a name here that get one.</summary>
    public int Filled { get; }

    /// <summary>Those whose name here is replaced by the files' one.</summary>
    public int Replaced { get; }

    /// <summary>Those whose name here differs from the files' one and is kept.</summary>
    public int Kept { get; }

    /// <summary>Addresses not in the list, to add with the name of the files.</summary>
    public int Added { get; }

    /// <summary>The control addresses named after their site (<c>NameControls</c>).</summary>
    public int ControlsNamed { get; }

    public McpImport(AddressBook book, IReadOnlyList<McpFile> files, bool replace, bool nameControls)
    {
        Files = files;
        NameControls = nameControls;

        var fromFiles = new Dictionary<string, McpEntry>(StringComparer.Ordinal);
        foreach (var (address, entry) in files.SelectMany(f => f.Addresses))
        {
            fromFiles[address] = entry;  // a later file wins
        }

        // Taken once, before any change, so Filled and Added are judged against the book as it was
        // at construction.
        var knownAddresses = book.Entries.Select(e => e.Address).ToHashSet(StringComparer.Ordinal);
        var changes = new List<(string Address, string Name)>();

        foreach (var (address, entry) in fromFiles)
        {
            // The comparison uses the full text with its "(MP …)" suffix, so a name here that
            // lacks the suffix counts as different.
            var file = entry.NameText;
            if (file.Length == 0)
            {
                continue;
            }
            Named++;
            if (knownAddresses.Contains(address))
            {
                KnownNamed++;
            }
            var name = book.NameOf(address);
            if (name == file)
            {
                continue;
            }

            // Keep is tested before replace, so an empty name here is written whatever replace
            // says; Filled and Added differ only in whether the book already lists the address.
            if (name.Length > 0 && !replace)
            {
                Kept++;
                continue;
            }
            if (name.Length > 0)
            {
                Replaced++;
            }
            else if (knownAddresses.Contains(address))
            {
                Filled++;
            }
            else
            {
                Added++;
            }
            changes.Add((address, file));
        }

        if (nameControls)
        {
            // The union reaches control addresses found only in the book as well as those found
            // only in the files.
            foreach (var address in knownAddresses.Union(fromFiles.Keys))
            {
                var parts = address.Split('.');
                // Matches exactly six dot-separated parts whose last two are "01", such as
                // "a.b.c.d.01.01".
                if (parts is not [_, _, _, _, "01", "01"])
                {
                    continue;  // not a control address
                }
                if (book.NameOf(address).Length > 0)
                {
                    continue;  // already named here
                }
                // A name from the files has already been handled by the first loop, and the
                // address's own name here is empty at this point, so skipping it avoids a second
                // change for the same address.
                if (fromFiles.GetValueOrDefault(address)?.NameText.Length > 0)
                {
                    continue;  // already named in the files
                }
                // Dropping the last two characters and appending "02" turns "…01.01" into
                // "…01.02". The site name comes only from the files and keeps its milepost suffix,
                // giving for example "Main (MP 5) (Control)".
                var site = fromFiles.GetValueOrDefault(address[..^2] + "02")?.NameText;
                if (site is { Length: > 0 })
                {
                    changes.Add((address, site + " (Control)"));
                    ControlsNamed++;
                }
            }
        }

        // Ordinal order keeps the result independent of culture; Apply writes in this order.
        changes.Sort((a, b) => string.CompareOrdinal(a.Address, b.Address));
        Changes = changes;
        Addresses = fromFiles.Count;
        // Known counts every address in the book, not only those the files mention.
        Known = knownAddresses.Count;
    }

    /// <summary>Writes the names to the book. Nothing else.</summary>
    public void Apply(AddressBook book)
    {
        foreach (var (address, name) in Changes)
        {
            // Names are written exactly as computed at construction, without looking again at the
            // names currently in the book.
            book.SetName(address, name);
        }
    }

    /// <summary>The counts, as lines for the screen.</summary>
    public IReadOnlyList<string> Summary()
    {
        var lines = new List<string>
        {
            $"In the files: {McpFile.Count(Addresses, "address", "addresses")}, {N(Named)} with a name.",
            $"Known here: {McpFile.Count(Known, "address", "addresses")}, {N(KnownNamed)} with a name there.",
            $"Names to fill: {N(Filled)}. Names to replace: {N(Replaced)}.",
        };
        // The Kept line appears only when some names were kept, and the control line only when
        // control naming was asked for; the Added line is always present.
        if (Kept > 0)
        {
            lines.Add("Names typed here that differ and are kept: " + N(Kept) + ".");
        }
        lines.Add("Addresses not known here, to add with their names: " + N(Added) + ".");
        if (NameControls)
        {
            lines.Add("Control addresses to name after their site: " + N(ControlsNamed) + ".");
        }
        return lines;
    }

    /// <summary>Its lines for the log: one per file, then the totals.</summary>
    public IReadOnlyList<string> LogLines()
    {
        // The hash and Counts text let each log line be matched to the exact file contents that
        // were imported.
        var lines = Files.Select(f => $"Import Names: {f.FileName}, SHA-256 {f.Sha256}: {f.Counts}.").ToList();
        lines.Add($"Import Names: {McpFile.Count(Filled, "name", "names")} filled, {N(Replaced)} replaced, " +
                  $"{McpFile.Count(Added, "address", "addresses")} added, " +
                  $"{McpFile.Count(ControlsNamed, "control address", "control addresses")} named, " +
                  $"{McpFile.Count(Kept, "typed name", "typed names")} kept; " +
                  $"known here: {McpFile.Count(Known, "address", "addresses")}, {N(KnownNamed)} with a name in the files.");
        return lines;
    }

    private static string N(int n) => McpFile.N(n);
}
