/*
 * Runs the decoder once in listing mode and turns its output into an inventory of audio devices,
 * SDR receivers and stderr lines. ListInputsAsync starts the child process and reads stdout and
 * stderr on two concurrent tasks. Both tasks append to shared lists under one lock, while the
 * method races the process's exit against a timer. A timeout or a nonzero exit raises, carrying
 * whatever was collected. LoggedWarnings and Unstamped then filter those stderr lines for the
 * host.
 */
using System.Text.RegularExpressions;

namespace CYDELIN.Feeder.Core;

// The decoder's device vocabulary, as an enumeration: a short-lived child of the same
// engine that will feed, asked what it can hear and then dismissed.
//
// Listing rides its own process rather than a lane's. It starts nothing, captures
// nothing, opens no socket, confirms nothing -- which is why it must not go through the
// supervisor, whose presence installs the wind-down handling and can keep a healthy
// pipeline disconnected. And it must not be the engine lane 0 already runs: DSD+ opens
// its audio device exclusively, so two of its own, in the same moment, are the same
// busy-then-absent the whole program exists to make reliable. A failed probe is not an
// empty answer -- it raises.
public static class DecoderDevices
{
    // One answer in how long. The decoder resolves its devices in well under a second,
    // so this only fires when its audio driver has wedged before speaking -- and then it
    // must answer in this time, not when the driver gets around to it, which may be
    // never.
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Anchored with \A, so only a stamp at the very start of a line matches. The stamp spans 25
    /// characters including the trailing space; a stamp appearing later in a line is left alone.
    /// </summary>
    private static readonly Regex Stamp = new(@"\A\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}\.\d{3}Z ", RegexOptions.Compiled);

    // `radio == null` asks every transport there can be -- the audio probes always run,
    // a missing SDR is not an error. A real radio is asked for by name alone: a token
    // only changes how that one is reached. Lane 0's inventory is read with no radio at
    // all, because a listing that opened the dongle would hold it out from the decoder
    // feeding on it -- the same exclusive device this class exists to stop double-opening.
    public static async Task<IReadOnlyList<DeviceMessage>> ListAsync(DecoderLaunch launch, TimeSpan timeout, DecoderStarter? start = null)
    {
        // Asks with no radio and keeps only the audio devices, dropping the SDR list and the
        // stderr log; failures still raise from ListInputsAsync.
        return (await ListInputsAsync(launch, timeout, start, radio: null).ConfigureAwait(false)).Audio;
    }

    public static async Task<DecoderInventory> ListInputsAsync(DecoderLaunch launch, TimeSpan timeout, DecoderStarter? start = null,
        string? radio = null)
    {
        // With no starter given, the real process starter is used; a caller can pass another one
        // in its place.
        start ??= DecoderProcess.Start;

        var args = radio is null ? new[] { "--list-devices" } : new[] { "--list-devices", "--radio", radio };
        // The with-expression copies the launch settings and replaces only Arguments, so the
        // caller's launch value is left unchanged.
        var process = start(launch with { Arguments = args });
        try
        {
            process.CloseStdin();

            var devices = new List<DeviceMessage>();
            var sdr = new List<SdrDeviceMessage>();
            var log = new List<string>();
            // One lock guards all three lists: both readers append from thread-pool tasks, and the
            // timeout path may copy the lists before the readers have finished.
            var gate = new object();

            async Task ReadStdout()
            {
                await foreach (var line in new LineReader(process.Stdout).ReadLinesAsync().ConfigureAwait(false))
                {
                    // Lines that parse to neither device type are dropped, and so is the warning
                    // this call reports.
                    var message = DecoderProtocol.Parse(line, out var warning);
                    lock (gate)
                    {
                        // The listing names the stick, not just whether one is
                        // there, so a second one reports itself instead of shadowing
                        // the first.
                        switch (message)
                        {
                            case DeviceMessage device: devices.Add(device); break;
                            case SdrDeviceMessage receiver: sdr.Add(receiver); break;
                        }
                    }
                }
            }

            async Task ReadStderr()
            {
                await foreach (var line in new LineReader(process.Stderr).ReadLinesAsync().ConfigureAwait(false))
                    lock (gate) log.Add(line);
            }

            // Both streams are drained at once, so a child writing heavily to one pipe cannot
            // stall on it while the other is being read.
            var stdout = Task.Run(ReadStdout);
            var stderr = Task.Run(ReadStderr);

            // A decoder whose audio driver and SDR libraries wedged before
            // producing a line would hold this listing until something external killed
            // it. The timeout is parameterizable so the hang is testable without waiting
            // ten seconds; realistically the decoder resolves its devices in well under a
            // second.
            if (await Task.WhenAny(process.Exited, Task.Delay(timeout)).ConfigureAwait(false) != process.Exited)
            {
                process.Kill();
                DecoderInventory salvaged;
                // Copied under the lock because the readers may still be appending after Kill;
                // ToArray gives the exception lists that no later write can change.
                lock (gate) salvaged = new DecoderInventory(devices.ToArray(), sdr.ToArray(), log.ToArray());
                // The exception also carries the Exited task, so a handler can still observe when
                // the killed child actually goes.
                throw new ListingTimeoutException(
                    $"Listing the input devices took more than {timeout.TotalSeconds:0} s; the audio driver or an SDR radio's library may be stuck.",
                    process.Exited,
                    salvaged);
            }
            // Exit has already won the race, so this await only yields the exit code.
            var code = await process.Exited.ConfigureAwait(false);

            // Waits for both readers to reach end of stream, so every list below is complete and
            // is read without the lock.
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);

            if (code != 0)
            {
                // The decoder dies the moment the audio driver stops answering -- before
                // it has listed what it had -- or when a real radio's library cannot be
                // loaded. Its protocol lines, when it got as far as printing them, are
                // the same facts with the reasons beside them: report them rather than
                // abandoning the listing for the count. The *partial inventory rides
                // along*, so the host can display what was seen while still telling the
                // truth about the failure.
                var reason = $"Listing the input devices failed (exit code {code})" + (log.Count > 0 ? ": " + log[^1] : ".");
                // The reason quotes the last stderr line, for example exit code 1 with a last line
                // X gives "failed (exit code 1): X". The reason is also appended to the salvaged
                // log.
                var salvaged = new DecoderInventory(devices, sdr, log.Concat(new[] { reason }).ToArray());
                // Only a failure that still listed at least one device or receiver raises the
                // typed exception with the inventory. With nothing listed, a plain
                // InvalidOperationException raises and the log is not carried.
                if (devices.Count + sdr.Count > 0)
                    throw new ListingFailedException(reason, salvaged);
                throw new InvalidOperationException(reason);
            }

            // Returns the lists themselves without copying; both readers have finished, so nothing
            // writes to them afterwards.
            return new DecoderInventory(devices, sdr, log);
        }
        finally
        {
            // Runs on success, timeout and failure alike; in the timeout path it runs after Kill.
            process.Dispose();
        }
    }

    // WARN: lines are routine chatter outside a session -- the decoder cannot know
    // that a missing SDR library in listing mode means no SDR lane was requested,
    // and so warns. Only the host knows the mode; it keeps the routine ones out
    // of its error log, which is where the response text lands first.
    public static IEnumerable<string> LoggedWarnings(IEnumerable<string> warnings, string? radio) =>
        radio is null ? warnings.Where(w => !IsRoutine(Unstamped(w))) : warnings;

    /// <summary>
    /// Two notices must match exactly, while the library-load lines match by prefix because their
    /// tails vary. Comparison is ordinal, so culture cannot change the result.
    /// </summary>
    private static bool IsRoutine(string text) =>
        text == "no AirSpys listed: none is connected" ||
        text == "no HydraSDRs listed: none is connected" ||
        text.StartsWith("driver info: Loaded AirSpy library from: ", StringComparison.Ordinal) ||
        text.StartsWith("driver info: Loaded HydraSDR library from: ", StringComparison.Ordinal) ||
        text.StartsWith("driver info: libhydrasdr ", StringComparison.Ordinal);

    // A decoder line may carry a UTC timestamp prefix; strip it so the rest
    // of the line can be examined.
    public static string Unstamped(string line)
    {
        var match = Stamp.Match(line);
        // A stamped line loses its first 25 characters; an unstamped line comes back unchanged.
        return match.Success ? line[match.Length..] : line;
    }
}
