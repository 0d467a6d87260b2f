/*
 * Turns one JSON record from the decoder into a typed message, or throws FormatException on the
 * first rule it breaks. Parse first caps the raw size and rejects duplicate keys anywhere. It then
 * checks the fields every record shares, switches on the type and demands that type's exact key
 * set. Small readers (S, U, Bound, Decimal, Hex and the Check helpers) each fetch one field and
 * enforce its type and range as it is read. Hello records then pass their sites through
 * ValidateSites, and frame records go through ValidateFrame, which reparses both byte encodings
 * and requires them to agree with the metadata.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using PTC.Worker.Collector;

namespace CYDELIN.Feeder.Core;

public static class GenisysDecoderProtocol
{
    /// <summary>
    /// Fields every record type carries; Keys prepends them to the type-specific names so ExactKeys
    /// compares one full set.
    /// </summary>
    private static readonly string[] Common = ["type", "v", "protocol", "run", "sequence", "utc"];

    public static GenisysDecoderMessage Parse(JsonElement root)
    {
        // Size is measured in characters of the raw JSON text, so a record of exactly 65,536
        // characters still passes.
        if (root.GetRawText().Length > 65_536)
            throw new FormatException("Native record exceeds 64 KiB.");
        // Runs before any field is read because ExactKeys builds a hash set of names, which would
        // collapse a repeated key and let it through.
        UniqueKeys(root);
        // The shared fields are read before the type is known, so a record missing one of them
        // fails here in Get rather than in the later key-set check.
        if (U(root, "v") != 1 || S(root, "protocol", 16) != "genisys")
            throw new FormatException("Invalid native version/protocol.");
        // Only the hyphenated 36-character form is accepted, and the all-zero GUID is refused.
        if (!Guid.TryParseExact(S(root, "run", 36), "D", out var run) || run == Guid.Empty)
            throw new FormatException("Invalid native run UUID.");
        // Sequence arrives as a decimal string, not a JSON number; see Decimal for the accepted
        // shapes.
        var sequence = Decimal(root, "sequence");
        var utc = Utc(S(root, "utc", 24));
        switch (S(root, "type", 32))
        {
            case "genisys_hello":
                Keys(root, "decoder_version", "decoder_sha256", "config_sha256", "input_kind", "time_basis", "relay_profile", "sites");
                var sites = Get(root, "sites");
                // Same 1 to 16 limit that ValidateSites enforces, checked first so an oversized
                // array is refused before its elements are parsed.
                if (sites.ValueKind != JsonValueKind.Array || sites.GetArrayLength() is < 1 or > 16)
                    throw new FormatException("Invalid native sites.");
                // Site checks each element's own fields; ValidateSites then applies the rules that
                // span elements and the tighter display-name limit.
                var immutable = sites.EnumerateArray().Select(Site).ToImmutableArray();
                ValidateSites(immutable);
                var kind = S(root, "input_kind", 16);
                var basis = S(root, "time_basis", 16);
                // The time basis must match the input kind: sd9-udp pairs only with host-receive,
                // and sd9-replay only with captured-replay.
                if (kind is not ("sd9-udp" or "sd9-replay") ||
                    basis != (kind == "sd9-udp" ? "host-receive" : "captured-replay") ||
                    S(root, "relay_profile", 32) != "observed-texas")
                    throw new FormatException("Unsupported native input/time/profile.");
                return new GenisysHelloMessage(run, sequence, utc, S(root, "decoder_version", 128), Sha(root, "decoder_sha256"),
                    Sha(root, "config_sha256"), kind, basis, "observed-texas", immutable);

            case "genisys_frame":
                Keys(root,"site_id","relay_address","peer_ip","peer_port","local_ip","local_port","datagram_ordinal",
                    "candidate_index","station","kind","checksum","wire_hex","relay_hex");
                // Bound caps candidate_index at 63 and station at 255 before the casts, so neither
                // narrowing can wrap. Peer and local IPs here may not be 0.0.0.0.
                var frame = new GenisysFrameMessage(run, sequence, utc, Id(root, "site_id"), RelayAddress(root, "relay_address"),
                    Ip(root, "peer_ip", false), Port(root, "peer_port"), Ip(root, "local_ip", false), Port(root, "local_port"),
                    Decimal(root, "datagram_ordinal"), (int)Bound(root, "candidate_index", 63), (byte)Bound(root, "station", 255),
                    S(root, "kind", 32), S(root, "checksum", 16), Hex(root, "wire_hex", 512), Hex(root, "relay_hex", 266));
                // Field readers check each value alone; the frame is returned only after both byte
                // encodings agree with its metadata.
                ValidateFrame(frame);
                return frame;

            case "genisys_status":
                Keys(root, "counters");
                return new GenisysStatusMessage(run, sequence, utc, Counters(Get(root, "counters")));

            case "genisys_bye":
                Keys(root, "reason", "counters", "drained");
                return new GenisysByeMessage(run, sequence, utc, S(root, "reason", 128), Counters(Get(root, "counters")), B(root, "drained"));
            default:
                throw new FormatException("Unknown native record type.");
        }
    }

    /// <summary>
    /// Public, so it can check frames not built by Parse, which is why the byte bounds are repeated
    /// here instead of relying on Hex.
    /// </summary>
    public static void ValidateFrame(GenisysFrameMessage frame)
    {
        // The first wire byte must be 241, 242 or 243; anything else is refused before the parser
        // sees it.
        if (frame.Wire.IsDefaultOrEmpty || frame.Wire.Length > 512 || frame.Wire[0] is < 241 or > 243 ||
            frame.Relay.IsDefaultOrEmpty || frame.Relay.Length > 266)
            throw new FormatException("Unsupported native wire/relay bounds/header.");
        // A successful parse that still yields a null message is treated as a rejection too.
        if (!GenisysMessageParser.TryParseWire(frame.Wire.AsSpan(), out var wire, out var wireError) || wire is null)
            throw new FormatException($"Native wire rejected: {wireError}");
        if (!GenisysMessageParser.TryParseRelay(frame.Relay.AsSpan(), GenisysRelayProfile.ObservedTexas, out var relay, out var relayError) || relay is null)
            throw new FormatException($"Native relay rejected: {relayError}");
        // Relay byte 11 must equal the wire's first byte, except that a wire header of 243 must
        // appear there as 252. The length test keeps the index in range.
        if (frame.Relay.Length < 12 || frame.Relay[11] != (frame.Wire[0] == 243 ? 252 : frame.Wire[0]))
            throw new FormatException("Native relay header is not the wire's (a checkback's F3 is written FC).");
        // Only three kinds map to names; any other kind throws.
        var kind = wire.Kind switch
        {
            GenisysMessageKind.Acknowledgement => "acknowledgement",
            GenisysMessageKind.Indication => "indication",
            GenisysMessageKind.Checkback => "checkback",
            _ => throw new FormatException("Native controls are unsupported.")
        };
        // Any checksum status other than Verified is named not-present, so the metadata can only
        // say valid or not-present.
        var checksum = wire.Checksum == GenisysChecksumStatus.Verified ? "valid" : "not-present";
        // The frame's station, kind and checksum strings must match the wire parse. The relay
        // parse must carry the frame's relay address and the wire parse's kind, checksum,
        // normalized bytes and pairs.
        if (frame.Station != wire.Station || frame.Kind != kind || frame.Checksum != checksum ||
            relay.RelayAddress != frame.RelayAddress || relay.Kind != wire.Kind ||
            relay.Checksum != wire.Checksum || !relay.NormalizedMessage.AsSpan().SequenceEqual(wire.NormalizedMessage.AsSpan()) ||
            !relay.Pairs.SequenceEqual(wire.Pairs))
            throw new FormatException("Native wire/relay/metadata disagreement.");
    }

    /// <summary>
    /// Checks the whole site list together and repeats the per-field checks that Site already
    /// applies during parsing.
    /// </summary>
    public static void ValidateSites(IReadOnlyList<GenisysSiteDefinition> sites)
    {
        if (sites.Count is < 1 or > 16)
            throw new FormatException("Configure 1..16 SD9 sites.");
        HashSet<string> ids = new(StringComparer.Ordinal), relays = new(StringComparer.Ordinal);
        for (var index = 0; index < sites.Count; index++)
        {
            var site = sites[index];
            CheckId(site.SiteId); CheckRelay(site.RelayAddress); CheckIp(site.BindAddress, true); CheckIp(site.PeerAddress, false);
            // Display names are limited here to 128 Unicode scalar values, although S allowed up
            // to 512 UTF-16 units when reading. HashSet.Add returning false marks a repeated ID or
            // relay address.
            if (site.DisplayName.EnumerateRunes().Count() > 128 ||
                site.LocalPort is < 1 or > 65_535 || site.PeerPort is < 1 or > 65_535 ||
                !ids.Add(site.SiteId) || !relays.Add(site.RelayAddress))
                throw new FormatException("Invalid or duplicate SD9 site.");
            if (sites.Take(index).Any(prior => prior.LocalPort == site.LocalPort &&
                    (prior.BindAddress == site.BindAddress || prior.BindAddress == "0.0.0.0" || site.BindAddress == "0.0.0.0")))
                throw new FormatException("Overlapping SD9 binds.");
        }
    }

    private static GenisysSiteDefinition Site(JsonElement e)
    {
        ExactKeys(e, "site_id","display_name","relay_address","bind_address","local_port","peer_address","peer_port");
        return new GenisysSiteDefinition(Id(e, "site_id"), S(e, "display_name", 512), RelayAddress(e, "relay_address"),
            Ip(e, "bind_address", true), Port(e, "local_port"), Ip(e, "peer_address", false), Port(e, "peer_port"));
    }

    /// <summary>
    /// Shared by status and bye records; each site's counters and the input log's flags are checked
    /// against each other.
    /// </summary>
    private static GenisysCounters Counters(JsonElement e)
    {
        ExactKeys(e, "progress", "sites", "queued_output", "dropped_output", "input_log");
        var sites = Get(e, "sites");
        // Counter sites are keyed by site ID, 1 to 16 of them; the names are not matched against
        // any hello's site list here.
        if (sites.ValueKind != JsonValueKind.Object || sites.EnumerateObject().Count() is < 1 or > 16)
            throw new FormatException("Invalid native counter sites.");
        var builder = ImmutableDictionary.CreateBuilder<string, GenisysSiteCounters>(StringComparer.Ordinal);
        foreach (var property in sites.EnumerateObject())
        {
            CheckId(property.Name);
            var site = property.Value;
            ExactKeys(site, "datagrams","bytes","accepted_peer","foreign_peer","oversize","truncated","last_receive_ms",
                "acknowledgements","indications","checkbacks","noise_bytes","rejections","last_message_utc");
            var rejections = Get(site, "rejections");
            // At most 32 rejection reasons per site, each name 1 to 64 characters with an unsigned
            // integer count.
            if (rejections.ValueKind != JsonValueKind.Object || rejections.EnumerateObject().Count() > 32)
                throw new FormatException("Invalid rejection counters.");
            var reasons = ImmutableDictionary.CreateBuilder<string, ulong>(StringComparer.Ordinal);
            foreach (var reason in rejections.EnumerateObject())
            {
                if (reason.Name.Length is < 1 or > 64) throw new FormatException("Invalid rejection reason.");
                reasons.Add(reason.Name, Unsigned(reason.Value));
            }
            // JSON null gives null. Otherwise the value must be an Int64 from 0 to
            // 253,402,300,799,999 inclusive, and anything else, such as a string or a negative
            // number, throws.
            var lastReceiveRaw = Get(site, "last_receive_ms");
            long? lastReceiveMs = lastReceiveRaw.ValueKind == JsonValueKind.Null ? null : (lastReceiveRaw.TryGetInt64(out var value) && value is >= 0 and <= 253_402_300_799_999
            ? value : throw new FormatException("Invalid receive time."));
            var last = Get(site, "last_message_utc");
            var counters = new GenisysSiteCounters(U(site, "datagrams"), U(site, "bytes"), U(site, "accepted_peer"),
                U(site, "foreign_peer"), U(site, "oversize"), U(site, "truncated"), lastReceiveMs, U(site, "acknowledgements"),
                U(site, "indications"), U(site, "checkbacks"), U(site, "noise_bytes"), reasons.ToImmutable(),
                last.ValueKind == JsonValueKind.Null ? null : Utc(S(site, "last_message_utc", 24)));
            // Accepted and foreign peer counts may not exceed total datagrams, and oversize may
            // not exceed accepted. For example, datagrams 10, accepted 8, oversize 9 fails.
            if (counters.AcceptedPeer > counters.Datagrams || counters.ForeignPeer > counters.Datagrams || counters.Oversize > counters.AcceptedPeer)
                throw new FormatException("Inconsistent receive counters.");
            builder.Add(property.Name, counters);
        }
        var log = Get(e, "input_log");
        ExactKeys(log, "complete", "bytes", "records", "dropped", "limit_reached", "error", "drained");
        var errorElement = Get(log, "error");
        // The byte count is capped at 67,108,864, and error is either null or a string of up to
        // 4096 characters.
        var health = new GenisysLogHealth(B(log, "complete"), Bound(log, "bytes", 67_108_864), U(log, "records"), U(log, "dropped"),
            B(log, "limit_reached"), errorElement.ValueKind == JsonValueKind.Null ? null : S(log, "error", 4096), B(log, "drained"));
        // A log marked complete must have dropped nothing, not have hit its limit and carry no
        // error; an incomplete log may have any of these.
        if (health.Complete && (health.Dropped != 0 || health.LimitReached || health.Error is not null))
            throw new FormatException("Inconsistent input-log health.");
        return new GenisysCounters(U(e, "progress"), builder.ToImmutable(), Bound(e, "queued_output", 4097), U(e, "dropped_output"), health);
    }

    /// <summary>
    /// Recurses through arrays and nested objects, so a duplicate key at any depth is refused.
    /// </summary>
    private static void UniqueKeys(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (var property in e.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new FormatException("Duplicate native JSON key.");
                UniqueKeys(property.Value);
            }
        }
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (var item in e.EnumerateArray()) UniqueKeys(item);
    }

    private static void Keys(JsonElement e, params string[] extra) => ExactKeys(e, [.. Common, .. extra]);

    /// <summary>
    /// Order does not matter, but the names must equal the expected set exactly: a missing or extra
    /// field throws, and so does a non-object value.
    /// </summary>
    private static void ExactKeys(JsonElement e, params string[] expected)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.EnumerateObject().Select(p => p.Name).ToHashSet(StringComparer.Ordinal).SetEquals(expected))
            throw new FormatException("Unexpected/missing native fields.");
    }

    private static JsonElement Get(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var value) ? value : throw new FormatException($"Missing native {key}");

    /// <summary>
    /// max counts UTF-16 code units, and only a JSON string is accepted, never a number or null.
    /// </summary>
    private static string S(JsonElement e, string key, int max)
    {
        var value = Get(e, key);
        if (value.ValueKind != JsonValueKind.String) throw new FormatException($"Invalid native {key}");
        var text = value.GetString()!;
        return text.Length <= max ? text : throw new FormatException($"Oversize native {key}");
    }

    /// <summary>
    /// Only JSON numbers that fit UInt64 pass, so negatives and values above its maximum throw.
    /// </summary>
    private static ulong Unsigned(JsonElement e)
        => e.ValueKind == JsonValueKind.Number && e.TryGetUInt64(out var value) ? value : throw new FormatException("Invalid unsigned native counter.");

    private static ulong U(JsonElement e, string key) => Unsigned(Get(e, key));

    /// <summary>
    /// Inclusive bound: with max 63, the value 63 passes and 64 throws.
    /// </summary>
    private static ulong Bound(JsonElement e, string key, ulong max) => U(e, key) is var value && value <= max ? value : throw new FormatException($"Native {key} exceeds bound.");

    /// <summary>
    /// Ports run from 1 to 65,535; a zero port gets its own message, and a larger one fails in
    /// Bound.
    /// </summary>
    private static int Port(JsonElement e, string key) => (int)(Bound(e, key, 65_535) is > 0 and var value ? value : throw new FormatException("Zero native port."));

    /// <summary>
    /// Only JSON true and false count; strings such as "true" and numbers throw.
    /// </summary>
    private static bool B(JsonElement e, string key)
    {
        var value = Get(e, key);
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new FormatException("Invalid native boolean.")
        };
    }

    /// <summary>
    /// Accepts 1 to 20 ASCII digits with no leading zero, so zero itself is refused. Example: "42"
    /// gives 42, while "042" and "+42" throw. "18446744073709551616" passes the digit test but
    /// overflows TryParse and throws.
    /// </summary>
    private static ulong Decimal(JsonElement e, string key)
    {
        var text = S(e, key, 20);
        return text.Length == 0 || text[0] == '0' || text.Any(c => c is < '0' or > '9') || !ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? throw new FormatException($"Invalid positive decimal native {key}")
            : value;
    }

    /// <summary>
    /// max is in bytes, so the text may hold twice as many characters. An odd length throws here,
    /// and non-hex characters make Convert.FromHexString throw.
    /// </summary>
    private static ImmutableArray<byte> Hex(JsonElement e, string key, int max)
    {
        var text = S(e, key, max * 2);
        return text.Length % 2 == 0 ? [.. Convert.FromHexString(text)] : throw new FormatException("Invalid native hex length.");
    }

    private static string Sha(JsonElement e, string key)
    {
        var text = S(e, key, 64);
        // Exactly 64 hex digits in either case; the text is returned as given, not normalized.
        return text.Length == 64 && text.All(Uri.IsHexDigit) ? text : throw new FormatException("Invalid native SHA-256.");
    }

    private static string Id(JsonElement e, string key)
    {
        var text = S(e, key, 64);
        CheckId(text);
        return text;
    }

    private static void CheckId(string text)
    {
        // IDs are 1 to 64 ASCII letters, digits, hyphens or underscores.
        if (text.Length is < 1 or > 64 || text.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new FormatException("Invalid SD9 site ID.");
    }

    private static string RelayAddress(JsonElement e, string key)
    {
        var text = S(e, key, 9);
        CheckRelay(text);
        return text;
    }

    private static void CheckRelay(string text)
    {
        // Exactly nine ASCII digits; leading zeros are kept because the value stays a string.
        if (text.Length != 9 || text.Any(c => c is < '0' or > '9'))
            throw new FormatException("Invalid native relay address.");
    }

    private static string Ip(JsonElement e, string key, bool wildcard)
    {
        var text = S(e, key, 15);
        CheckIp(text, wildcard);
        return text;
    }

    private static void CheckIp(string text, bool wildcard)
    {
        if (!IPAddress.TryParse(text, out var address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            address.ToString() != text || (!wildcard && address.Equals(IPAddress.Any)) ||
            address.Equals(IPAddress.Broadcast) || address.GetAddressBytes()[0] is >= 224 and <= 239)
            throw new FormatException("Invalid literal SD9 IPv4.");
    }

    private static DateTimeOffset Utc(string text)
    {
        // Needs exactly three fractional digits and a trailing Z, and the result is held at offset
        // zero.
        return DateTimeOffset.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value : throw new FormatException("Invalid native UTC.");
    }
}

/// <summary>
/// Carries either an accepted message or an error text. IsFault looks only at Error, so a result
/// with both set still counts as a fault.
/// </summary>
public sealed record NativeSessionResult(DecoderMessage? Accepted, string? Error)
{
    public bool IsFault => Error is not null;
}
