/*
 * Compares each decoder library in a folder against a fixed name-to-SHA-256 manifest and collects
 * one message per absent, unreadable or differently hashed file. Callers pick the manifest through
 * ExpectedHashesForProcess or ExpectedHashesForPlatform, which return the full table only for a
 * 64-bit Windows process and an empty one otherwise, then pass it to Check. An empty manifest
 * makes Check return no problems, so the check passes without touching the folder.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// The SHA-256 manifest for the decoder runtime that the application may run
/// itself. Shared by the pre-extraction trust boundary (release archive) and
/// the post-extraction backstop, so the two cannot diverge.
/// </summary>
public static class DecoderRuntime
{
    /// <summary>
    /// Single shared empty manifest returned for every case other than 64-bit Windows; because it
    /// is read-only, no caller can add entries to it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyHashes =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

    /// <summary>
    /// Hashes of the native runtime libraries the application is entitled to RUN.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ExpectedHashes { get; } =
        new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>
            {
                ["rtlsdr.dll"] =
                    "7dedeb81402e70445e920a4ba984a61853e80440334c2c15c044fc4b7926766e",
                ["libusb-1.0.dll"] =
                    "08317af15d3763821c1c28aefaf33657512316dd0430d16923e237eda921db2e",
                ["pthreadVC2.dll"] =
                    "26351398759299d5bb1f56a611fb7a69b249c858e6c25febb5608f0d34f42201",
                ["airspy.dll"] =
                    "c7887c2b61d698030043eb3a0d5ae11898633b9917845c1dc559b717390f3612",
                ["hydrasdr.dll"] =
                    "3d59aec4d45b4b6d40b2d9a6f6555a2a2a0169e495a9d978eff10603c4cd1a38"
            });

    /// <summary>
    /// The manifest a process of this bitness may legitimately need. The feeder
    /// ships a 64-bit runtime only; a 32-bit process demodulates nothing, so its
    /// check passes with nothing to compare instead of convicting a healthy
    /// install of files a correct 32-bit host never loads.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ExpectedHashesForProcess(bool is64BitProcess) =>
        ExpectedHashesForPlatform(OperatingSystem.IsWindows(), is64BitProcess);

    /// <summary>
    /// The manifest a PLATFORM needs, split out so the predicate is provable on
    /// a platform CI cannot select. Only a 64-bit Windows process needs the
    /// Windows DLLs; every other combination gets an empty manifest.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ExpectedHashesForPlatform(
        bool isWindows,
        bool is64BitProcess) =>
        isWindows && is64BitProcess ? ExpectedHashes : EmptyHashes;

    /// <summary>
    /// Names the runtime files that are absent or do not hash as expected.
    /// An empty list means the runtime is the released one.
    /// </summary>
    /// <param name="expectedHashes">Defaults to the 64-bit manifest; a caller
    /// in a 32-bit process should pass <see cref="ExpectedHashesForProcess"/>.</param>
    public static IReadOnlyList<string> Check(
        string decoderFolder,
        IReadOnlyDictionary<string, string>? expectedHashes = null)
    {
        var problems = new List<string>();
        // A null argument falls back to the full 64-bit table, so a 32-bit caller that omits it is
        // checked against files it never loads.
        foreach (var (name, expected) in expectedHashes ?? ExpectedHashes)
        {
            try
            {
                var actual = GatedDecoder.FileSha256(Path.Combine(decoderFolder, name));
                // The comparison ignores letter case, so an uppercase and a lowercase rendering of
                // the same digest both count as a match.
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add($"{name}: SHA-256 mismatch (expected {expected}; found {actual}).");
                }
            }
            catch (Exception exception) when (
                exception is FileNotFoundException or DirectoryNotFoundException)
            {
                // Both of these exception types derive from IOException, so this filter must stay
                // before the broader one; if the two were swapped, a missing file would be
                // reported as unreadable.
                problems.Add($"{name}: missing runtime file.");
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                // Any other exception type escapes Check rather than being recorded.
                problems.Add($"{name}: unreadable runtime file ({exception.Message}).");
            }
        }

        // Holds one entry per failing file, in manifest enumeration order; a matching install
        // yields an empty list.
        return problems;
    }
}
