/*
 * Asks an update site whether a release newer than the running version is offered. It fetches a
 * manifest and its detached signature and hands both, with a public key, to
 * UpdateManifest.TryRead. RunAsync calls CheckOnceAsync after a start delay and then once per
 * period, passing any genuine newer manifest to the caller's found callback. Failures become log
 * lines through Failed, which remembers every reason it has given, so each is written once per
 * instance.
 */
using System.Net.Http.Headers;

namespace CYDELIN.Feeder.Core.Update;

/// <summary>
/// The daily question "is there a newer feeder than this one?" — answered off the signed manifest
/// the update site holds. <b>This class never downloads the update itself.</b> The question is two
/// small GETs at the most, bounded in time.
/// </summary>
/// <remarks>
/// Every failure — no network, a timeout, the site down, a manifest that is refused — is reported
/// once and answered with <see langword="null"/>: nothing is installed and this copy keeps feeding.
/// </remarks>
public sealed class UpdateChecker(HttpClient http, Version current, TimeProvider time, Action<string> log,
    string? manifestUrl = null, byte[]? publicKey = null)
{
    /// <summary>How long the feeder waits before its first question.</summary>
    public static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(30);

    /// <summary>How often the question is asked — daily.</summary>
    public static readonly TimeSpan Period = TimeSpan.FromHours(24);

    /// <summary>The most a check is allowed to take before it is given up on.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>The largest manifest or signature accepted.</summary>
    public const int MaxManifestBytes = 64 * 1024;

    /// <summary>
    /// Without explicit values, the URL and the key come from UpdateSource.
    /// </summary>
    private readonly string _manifestUrl = manifestUrl ?? UpdateSource.Manifest;
    private readonly byte[] _publicKey = publicKey ?? UpdateSource.Key;
    /// <summary>
    /// Reasons already logged. The set is shared by every check and guarded by a lock in Failed.
    /// </summary>
    private readonly HashSet<string> _said = [];

    public Version Current => current;

    /// <summary>
    /// Whether the running copy is a release build: any version above <c>0.0.0</c>.
    /// </summary>
    public static bool IsReleaseBuild(Version version) => version > new Version(0, 0, 0);

    /// <summary>
    /// Whether checking and applying is offered at all: a release build, on Windows 10 or
    /// newer, as a 64-bit process — and not a legacy package.
    /// </summary>
    public static bool CanAutoUpdate(Version version) => CanAutoUpdate(
        version, OperatingSystem.IsWindowsVersionAtLeast(10), Environment.Is64BitProcess, UpdateSource.IsLegacyPackage);

    /// <summary>
    /// The same decision given its facts, so it can be tested against any OS value.
    /// </summary>
    internal static bool CanAutoUpdate(Version version, bool windows10OrNewer, bool is64BitProcess, bool legacyPackage)
        => IsReleaseBuild(version) && windows10OrNewer && is64BitProcess && !legacyPackage;

    /// <summary>
    /// One question. Returns the manifest when a newer feeder is offered and genuine, otherwise
    /// <see langword="null"/> — having already reported the reason, once per distinct reason, when
    /// the check failed or the manifest was refused.
    /// </summary>
    public async Task<UpdateManifest?> CheckOnceAsync(CancellationToken stop)
    {
        // The timeout runs on the injected TimeProvider and covers both fetches together, not each
        // one separately. A cancellation caused by stop is not caught below, so it reaches the
        // caller.
        using var timeout = new CancellationTokenSource(Timeout, time);
        using var both = CancellationTokenSource.CreateLinkedTokenSource(stop, timeout.Token); // stop still wins
        try
        {
            var json = await FetchAsync(_manifestUrl, both.Token).ConfigureAwait(false);
            // The signature sits at the manifest's URL plus ".sig" and is decoded as ASCII text.
            var signature = await FetchAsync(_manifestUrl + ".sig", both.Token).ConfigureAwait(false);

            var manifest = UpdateManifest.TryRead(json, System.Text.Encoding.ASCII.GetString(signature), _publicKey, out var reason);
            if (manifest is null)
            {
                // One line names why the manifest was refused.
                Failed($"{Name(_manifestUrl)} was refused: {reason}");
                return null;
            }

            // A genuine manifest for the same or an older version returns null without any log
            // line.
            return manifest.Version > current ? manifest : null;
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            Failed($"no answer within {Timeout.TotalSeconds:0} s"); // the site, not the shutdown
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or CheckFailure)
        {
            // Exceptions of any other type leave this method; RunAsync logs them through Failed.
            Failed(ex.Message.TrimEnd('.'));
            return null;
        }
    }

    /// <summary>
    /// The loop. Asks once at <see cref="StartDelay"/> after it starts, then once per
    /// <see cref="Period"/> (twenty-four hours) for as long as the process lives.
    /// <paramref name="enabled"/> is asked before each question so the choice takes effect at the
    /// next one without a restart.
    /// </summary>
    public async Task RunAsync(Func<bool> enabled, Action<UpdateManifest> found, CancellationToken stop)
    {
        try
        {
            await Task.Delay(StartDelay, time, stop).ConfigureAwait(false);
            while (true)
            {
                try
                {
                    // When enabled returns false, no request is made, but the loop still waits a
                    // full Period before asking again.
                    if (enabled() && await CheckOnceAsync(stop).ConfigureAwait(false) is { } manifest)
                    {
                        found(manifest);
                    }
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    // Cancellation from stop reaches the outer catch, which ends the task quietly.
                    // Any other failure is logged and the loop goes on.
                    throw;
                }
                catch (Exception ex)
                {
                    Failed(ex.Message.TrimEnd('.'));
                }

                await Task.Delay(Period, time, stop).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>Reads the body as a stream, refusing anything over <see cref="MaxManifestBytes"/>.</summary>
    private async Task<byte[]> FetchAsync(string url, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // ToString(3) gives major.minor.build, so version 1.4.2 sends "CYDELIN-Feeder/1.4.2".
        request.Headers.UserAgent.ParseAdd("CYDELIN-Feeder/" + current.ToString(3));

        // ResponseHeadersRead returns once the headers arrive. The body is then read below under
        // the size limit instead of being buffered whole by HttpClient.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new CheckFailure($"{Name(url)}: the site answered {(int)response.StatusCode}");
        }

        await using var body = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);

        // One byte more than allowed tells an oversized document apart without buffering all of it.
        byte[] buffer = new byte[MaxManifestBytes + 1];
        // ReadAtLeastAsync stops once 65,537 bytes are read or the body ends. A total of 65,537
        // therefore means the document is larger than allowed.
        int total = await body.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancel).ConfigureAwait(false);
        if (total > MaxManifestBytes)
        {
            throw new CheckFailure($"{Name(url)} is over {MaxManifestBytes / 1024} KB");
        }

        // The slice copies only the bytes received into a new array.
        return buffer[..total];
    }

    private static string Name(string url)
    {
        // Keeps the part after the last slash. With no slash, LastIndexOf gives -1 and the whole
        // string is kept.
        var slash = url.LastIndexOf('/') + 1;
        return url[slash..];
    }

    /// <summary>
    /// Names a reason once per process, so a site that stays dark does not repeat itself on
    /// every check.
    /// </summary>
    private void Failed(string reason)
    {
        bool first;
        lock (_said)
        {
            // Reasons match by exact text, so a site that answers 503 and later 404 is reported
            // twice, each one once.
            first = _said.Add(reason); // the first time this reason is given
        }

        if (first)
        {
            log("Update check: " + reason + ".");
        }
    }

    /// <summary>
    /// A reason the question could not be answered, phrased to stand on its own after the line's ": ".
    /// </summary>
    private sealed class CheckFailure(string message) : Exception(message);
}
