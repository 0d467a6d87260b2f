/*
 * Supplies the fixed inputs of an update check: the manifest address, the signature address beside
 * it, the decoded verification key, a cookie-free HttpClient, and the running program's version as
 * major.minor.build. The address and key each read Rehearsal before falling back to the release
 * constants. The legacy-package flag is read once from a metadata marker.
 */
using System.Net.Http;
using System.Reflection;
using CYDELIN.Feeder.Core.Tuning;

namespace CYDELIN.Feeder.Core.Update;

/// Where updates are fetched from, with whose key.
public static class UpdateSource
{
    const string ReleaseManifest = "https://updates.example/latest.json";
    /// <summary>
    /// Base64 SubjectPublicKeyInfo text that Key decodes whenever no rehearsal key is supplied.
    /// </summary>
    const string ReleaseKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4hxv3qB4fm5mZULL9mwIbOCl1WodFJ4GSPIT2m5axyfD2WiAHZQ60iBk8wB3/eyWrL6zenlGkv2KLDO/qPuB0w==";

    /// Where the manifest is, unless a rehearsal points elsewhere.
    public static string Manifest => Rehearsal("CYDELIN_FEEDER_UPDATE_URL") ?? ReleaseManifest;

    /// <summary>
    /// The signature is always fetched from the manifest address with ".sig" appended, so a
    /// rehearsal address moves both together.
    /// </summary>
    public static string Signature => Manifest + ".sig";

    /// <summary>
    /// Each read decodes again and returns a new array, so a caller may change its copy freely.
    /// Text that is not valid Base64 throws FormatException.
    /// </summary>
    public static byte[] Key
        => Convert.FromBase64String(Rehearsal("CYDELIN_FEEDER_UPDATE_KEY") ?? ReleaseKey);

    /// A client that keeps no cookies, with a handler of its own.
    public static HttpClient NewHttpClient() => new(NewHandler());

    /// <summary>
    /// Every client gets its own handler, so disposing one client does not affect another.
    /// </summary>
    internal static SocketsHttpHandler NewHandler() => new() { UseCookies = false };

    /// Major, minor and build of the version, an unset build read as 0; no version
    /// reads as 0.0.0.
    internal static Version ThreeParts(Version? version)
        => version == null ? new Version(0, 0, 0) : new Version(version.Major, version.Minor, Math.Max(version.Build, 0));

    static string? Rehearsal(string variable)
        => null; // No rehearsal hook in this build.

    /// The running program's version, in three parts.
    public static Version CurrentVersion { get; } = ThreeParts(Assembly.GetEntryAssembly()?.GetName().Version);

    /// Whether this is the legacy Windows 7 package, told apart by its own metadata
    /// marker. Read once: the marker is constant for a given package.
    public static bool IsLegacyPackage { get; } = string.Equals(
        GatedDecoder.ReadMetadata("CydelinLegacyWin7"), "true", StringComparison.OrdinalIgnoreCase);
}
