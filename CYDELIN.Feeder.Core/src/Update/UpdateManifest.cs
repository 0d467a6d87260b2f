/*
 * Turns a server's release description into a trusted UpdateManifest or into a one-line reason for
 * refusing it. TryRead first verifies an ECDSA P-256/SHA-256 signature over the exact raw bytes,
 * using Verified, and refuses before any parsing if that fails. It then parses exactly one JSON
 * object and checks each field in turn: version, url, sha256 and size. Text, ThreeNumbers, Allowed
 * and OneLine each check or normalise one field. The out refusal is null only when a manifest is
 * returned.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CYDELIN.Feeder.Core.Update;

/// A release, as the server describes it: what version, where the package is, how
/// to check the package came down whole, and how big it is.
public sealed record UpdateManifest(System.Version Version, System.Uri Url, string Sha256, long Size, string Notes)
{
    /// The largest package this will take.
    public const long MaxZipBytes = 1024L * 1024 * 1024;

    /// The most characters of notes kept.
    public const int MaxNotes = 200;

    /// What the manifest says, or why not.
    ///
    /// The signature is checked first, over the bytes, before anything reads them.
    public static UpdateManifest? TryRead(ReadOnlySpan<byte> json, string signatureBase64, ReadOnlySpan<byte> publicKey, out string? refusal)
    {
        // ---- 1. The signature -------------------------------------------------
        if (!Verified(json, signatureBase64, publicKey))
        {
            refusal = "its signature does not verify";
            return null;
        }

        // ---- 2. What's in it --------------------------------------------------
        JsonDocument document;
        // A JsonException from malformed input or trailing bytes is caught below and gives the
        // same refusal as a structural mismatch.
        try
        {
            // Exactly one value and nothing after it.
            var reader = new Utf8JsonReader(json);
            // TryParseValue consumes one value, so a further successful Read means trailing
            // content such as a second object, and the input is refused.
            if (!JsonDocument.TryParseValue(ref reader, out document) || reader.Read())
            {
                refusal = "it is not a manifest";
                return null;
            }
        }
        catch (JsonException)
        {
            refusal = "it is not a manifest";
            return null;
        }

        // The parsed document holds pooled buffers, and this block returns them on every exit
        // path, including each refusal.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                refusal = "it is not a manifest";
                return null;
            }

            var versionText = Text(root, "version");
            // A missing or non-string version is refused just like a badly formed one, for example
            // "1.2" or "1.2.3-beta".
            if (versionText == null || ThreeNumbers(versionText) is not { } version)
            {
                refusal = "its version is not three numbers";
                return null;
            }

            var urlText = Text(root, "url");
            if (urlText == null || !Uri.TryCreate(urlText, UriKind.Absolute, out var url) || !Allowed(url))
            {
                refusal = "its url is not an https address";
                return null;
            }

            var sha = Text(root, "sha256");
            // 64 hex digits are the 32 bytes of a SHA-256 digest, and upper- or lower-case digits
            // are both accepted here.
            if (sha == null || sha.Length != 64 || !sha.All(char.IsAsciiHexDigit))
            {
                refusal = "its sha256 is not 64 hex digits";
                return null;
            }

            long size;
            // The size must be a JSON number that fits in a long, from 1 up to MaxZipBytes
            // (1,073,741,824). A string such as "100" is refused.
            if (!root.TryGetProperty("size", out var sizeElement) || sizeElement.ValueKind != JsonValueKind.Number
                || !sizeElement.TryGetInt64(out size) || size is < 1 or > MaxZipBytes)
            {
                refusal = "its size is not a zip's";
                return null;
            }

            refusal = null;
            // The hash is lower-cased so callers can compare it ordinally. Missing or non-string
            // notes become an empty string.
            return new UpdateManifest(version, url, sha.ToLowerInvariant(), size, OneLine(Text(root, "notes") ?? ""));
        }
    }

    /// The signature over these bytes, by this key.
    static bool Verified(ReadOnlySpan<byte> json, string signatureBase64, ReadOnlySpan<byte> publicKey)
    {
        var signature = signatureBase64.AsSpan().Trim();
        // Decoded Base64 is always shorter than its text, so a buffer of the text's length is
        // always large enough.
        Span<byte> bytes = new byte[signature.Length];
        if (signature.Length == 0 || !Convert.TryFromBase64Chars(signature, bytes, out var written))
            return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            // A malformed key makes the import throw CryptographicException, which is caught and
            // counted as a failed verification.
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            // Only the written bytes are passed, and the signature must be DER-encoded, not the
            // raw r||s form.
            return ecdsa.VerifyData(json, bytes[..written], HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException) { return false; }
    }

    static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// Three dot-separated numbers of up to nine digits each, and nothing else.
    static Version? ThreeNumbers(string text)
    {
        var parts = text.Split('.');
        // Nine digits at most means every part is at most 999,999,999, so it parses as uint and
        // casts to int without overflow. Leading zeros are kept as numbers, so "01.2.3" reads as
        // 1.2.3.
        return parts.Length == 3 && parts.All(p => p.Length is > 0 and <= 9 && p.All(char.IsAsciiDigit))
                && uint.Parse(parts[0]) is var major && uint.Parse(parts[1]) is var minor && uint.Parse(parts[2]) is var build
               ? new Version((int)major, (int)minor, (int)build)
               : null;
    }

    static bool Allowed(Uri url) => url.Scheme == Uri.UriSchemeHttps;

    /// One line, short: control characters dropped, whitespace runs made one space.
    static string OneLine(string notes)
    {
        var words = notes.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                         .Select(w => new string(w.Where(c => !char.IsControl(c)).ToArray())).Where(w => w.Length > 0);
        var text = string.Join(' ', words);
        // Cutting comes after joining, so a note may end mid-word at exactly 200 characters.
        return text.Length <= MaxNotes ? text : text[..MaxNotes];
    }
}
