/*
 * Supplies what is needed to pin the bundled decoder executable to a SHA-256 digest: the platform
 * file name and path, a streamed file hash, and the expected digest. The expected digest comes
 * from assembly metadata when present, otherwise from the compiled constant.
 */
namespace CYDELIN.Feeder.Core;

using System.Reflection;
using System.Security.Cryptography;

public static class GatedDecoder
{
    public const string FileName = "cydelin-decoder.exe";
    public const string UnixFileName = "cydelin-decoder";
    public const string Sha256 = "ec1652913e77cc47b13d04db698b5b98ce6bf55ba3cd04e22e339bc29693ef38";

    public static string PlatformFileName => OperatingSystem.IsWindows() ? FileName : UnixFileName;

    /// <summary>
    /// Evaluated once, when the type is initialized. Without an explicit assembly, the entry
    /// assembly is searched before this library's own.
    /// </summary>
    public static string ExpectedSha256 { get; } =
        ReadMetadata("CydelinGatedDecoderSha256") ?? Sha256;

    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, PlatformFileName);

    public static string FileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // The hash is returned as 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    internal static string? ReadMetadata(string key, System.Reflection.Assembly? assembly = null) =>
        assembly is not null
            ? ReadFrom(assembly, key)
            : ReadFrom(System.Reflection.Assembly.GetEntryAssembly(), key)
              ?? ReadFrom(typeof(GatedDecoder).Assembly, key);

    /// <summary>
    /// The first attribute whose key matches and whose value is not blank wins. A null assembly or
    /// no match gives null.
    /// </summary>
    internal static string? ReadFrom(System.Reflection.Assembly? candidate, string k) =>
        candidate?.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                  .FirstOrDefault(a => a.Key == k && !string.IsNullOrWhiteSpace(a.Value))?.Value;
}
