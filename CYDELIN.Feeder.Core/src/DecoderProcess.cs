/*
 * Wraps a started decoder child behind IDecoderProcess, either inside a job object or as a plain
 * process, and routes kill, peak-memory and CPU queries to whichever path applies. Exited is
 * created in the constructor and awaits the child's exit, normalising the POSIX SIGKILL code only
 * when Kill ran first. On non-Windows, peak memory is a monotonic maximum sampled at construction,
 * stdin close, kill, dispose and every read, because ReadLinuxProcPeakBytes returns 0 once the
 * status file is gone. Dispose runs once: it ends a job-less child, disposes the job, closes the
 * pipes and defers disposing the Process until exit.
 */
namespace CYDELIN.Feeder.Core;

using System.ComponentModel;
using System.Diagnostics;

public interface IDecoderProcess : IDisposable
{
    int Id { get; }
    Stream Stdout { get; }
    Stream Stderr { get; }
    /// <summary>
    /// Completes with the child's exit code, already normalised to KilledExitCode for a deliberate
    /// kill on POSIX.
    /// </summary>
    Task<int> Exited { get; }

    /// <summary>
    /// Highest memory committed by the decoder process, in bytes, or null when the
    /// platform cannot report it.
    /// </summary>
    long? PeakMemoryBytes { get; }
    void CloseStdin();
    void Kill();

    /// <summary>
    /// CPU time the process has consumed so far, or null if the platform can't
    /// report it.
    /// </summary>
    TimeSpan? TotalProcessorTime => null;
}

/// <summary>
/// Owns a decoder child process and its kill-on-close job object. Disposing the
/// job terminates the process, so an abnormal exit of this helper cannot leak a
/// decoder that keeps feeding stale data.
/// </summary>
public sealed partial class DecoderProcess : IDecoderCommandProcess, IDecoderProcess
{
    /// <summary>
    /// Fixed cap on decoder memory, as a job object process-memory limit. A demod
    /// bug that balloons a lane can then only take down the decoder child, never
    /// the machine or the helper's other radios.
    /// </summary>
    public const long MemoryLimit = 512L * 1024 * 1024;
    /// <summary>
    /// Baseline for I/Q-only launches, twice the ordinary 512 MiB baseline.
    /// </summary>
    public const long IqMemoryLimit = 1024L * 1024 * 1024;

    /// <summary>
    /// Exit code reported for a decoder we chose to kill (watchdog or shutdown).
    /// On POSIX the raw 128+SIGKILL exit code is normalized to this value.
    /// </summary>
    public const int KilledExitCode = 9;

    /// <summary>
    /// The ceiling scales linearly with the decoder's channel-lane count. The
    /// baseline budget covers six lanes; the floor of 6 keeps small radios at the
    /// baseline.
    /// </summary>
    public static long MemoryLimitFor(DecoderLaunch launch)
    {
        var baseline = launch.IqOnly() ? IqMemoryLimit : MemoryLimit;
        // Multiplying before dividing keeps the result exact in long arithmetic. For example, 12
        // lanes gives 512 MiB * 12 / 6 = 1 GiB, and 3 lanes is raised to 6, giving 512 MiB. An
        // I/Q-only launch with 12 lanes gets 2 GiB.
        return baseline * Math.Max(6, launch.Lanes()) / 6;
    }

    private readonly Process _process;
    private readonly JobObject? _job;
    /// <summary>
    /// Whether the child was actually placed in _job; when false, termination and memory queries
    /// bypass the job even if _job exists.
    /// </summary>
    private readonly bool _inJob;
    private readonly long _requestedMemoryLimit;
    /// <summary>
    /// Only ever raised by the compare-exchange loop in SampleUnixPeakMemory, so concurrent
    /// samplers cannot lower it.
    /// </summary>
    private long _unixPeakMemoryBytes;
    /// <summary>
    /// Volatile because Kill sets it on one thread and the Exited continuation reads it on another.
    /// </summary>
    private volatile bool _killed;
    /// <summary>
    /// 0 until the first Dispose; Interlocked.Exchange flips it to 1 so later calls return at once.
    /// </summary>
    private int _disposed;

    internal delegate bool JobAssigner(JobObject job, Process process);

    private DecoderProcess(Process process, JobObject? job, bool inJob, long requestedMemoryLimit)
    {
        _process = process;
        _job = job;
        _inJob = inJob;
        _requestedMemoryLimit = requestedMemoryLimit;
        // Sample before Exited starts so a very short-lived child still leaves a peak reading.
        SampleUnixPeakMemory();
        Exited = WaitForExitAsync();
    }

    /// <summary>
    /// Start the decoder with a memory-capped kill job.
    /// </summary>
    public static IDecoderProcess Start(DecoderLaunch launch)
        => Start(launch, null);

    public int Id => _process.Id;
    public Stream Stdout => _process.StandardOutput.BaseStream;
    public Stream Stderr => _process.StandardError.BaseStream;
    /// <summary>
    /// Binary feeder->child command pipe (the decoder's standard input).
    /// </summary>
    public Stream CommandInput => _process.StandardInput.BaseStream;
    public Task<int> Exited { get; }

    /// <summary>
    /// False when the decoder runs outside a kill-on-close job object.
    /// </summary>
    internal bool IsAssignedToJob => _inJob;

    public void CloseStdin()
    {
        // Closing stdin can end the decoder, so sample first. A close after Dispose or on a broken
        // pipe is swallowed.
        SampleUnixPeakMemory();
        try { _process.StandardInput.Close(); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    public void Kill()
    {
        // Set before terminating so WaitForExitAsync sees it when it maps exit code 137 to 9.
        _killed = true;
        SampleUnixPeakMemory();
        if (_inJob && _job != null) _job.Terminate(KilledExitCode);
        else TerminateWithoutJob(KilledExitCode);
    }

    /// <summary>
    /// The enforced memory ceiling: the job object's limit, or the requested limit
    /// where there is no job object.
    /// </summary>
    public long MemoryLimitBytes => _job?.ProcessMemoryLimit ?? _requestedMemoryLimit;

    /// <summary>
    /// Peak committed memory observed for this decoder, or null when the platform
    /// couldn't report it. Inside a job this is the job's process counter; on Unix
    /// it is the resident-set high-water mark sampled at lifecycle events.
    /// </summary>
    public long? PeakMemoryBytes
    {
        get
        {
            try
            {
                // The job counter reads 0 when nothing is recorded, and that is reported as null
                // rather than zero.
                if (_inJob && _job != null)
                {
                    var jobPeak = _job.PeakProcessMemoryUsed;
                    return jobPeak > 0 ? jobPeak : null;
                }
                // Windows child outside a job: the peak is queried directly from the process
                // handle.
                if (OperatingSystem.IsWindows())
                    return JobObject.TryGetPeakProcessMemory(_process.SafeHandle);
                SampleUnixPeakMemory();
                var value = Interlocked.Read(ref _unixPeakMemoryBytes);
                return value > 0 ? value : null;
            }
            catch (Exception e) when (e is Win32Exception or ObjectDisposedException or InvalidOperationException)
            {
                // A disposed or exited process surfaces as "unknown" instead of throwing to
                // callers.
                return null;
            }
        }
    }

    public TimeSpan? TotalProcessorTime
    {
        get
        {
            // Throws once the process object is disposed or the platform cannot report the value;
            // both become null.
            try { return _process.TotalProcessorTime; }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException)
            {
                return null;
            }
        }
    }

    private async Task<int> WaitForExitAsync()
    {
        await _process.WaitForExitAsync().ConfigureAwait(false);
        var exitCode = _process.ExitCode;
        // On POSIX a process killed by SIGKILL reports 128+9 = 137. We killed it
        // deliberately, so report the normalized value the watchdog and the
        // supervisor log expect across every platform.
        if (!OperatingSystem.IsWindows() && _killed && exitCode == 128 + KilledExitCode)
            return KilledExitCode;
        return exitCode;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        SampleUnixPeakMemory();
        // A job-less child is ended here with code 0; a child inside the job is ended when the job
        // is disposed.
        if (!_inJob) TerminateWithoutJob(0);
        _job?.Dispose(); // unassigned jobs have no kill-on-close member
        // Close the parent write end first so any still-running radio child observes EOF and
        // ends its otherwise-unbounded command loop instead of holding a child process alive.
        foreach (var stream in new IDisposable[] { _process.StandardInput, _process.StandardOutput, _process.StandardError })
            try { stream.Dispose(); } catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        // Dispose the process object only once it has exited; never synchronously
        // wait for termination here.
        if (Exited.IsCompleted)
            _process.Dispose();
        else
            _ = Exited.ContinueWith(_ => _process.Dispose(), TaskScheduler.Default);
    }

    /// <summary>
    /// On Windows the given exit code is applied through the process handle. Elsewhere the whole
    /// process tree is killed and the code is unused. A race with natural exit is swallowed.
    /// </summary>
    private void TerminateWithoutJob(uint exitCode)
    {
        try
        {
            if (OperatingSystem.IsWindows()) JobObject.TryTerminateProcess(_process.SafeHandle, exitCode);
            else if (!_process.HasExited) _process.Kill(true);
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
    }

    private static void EnsureUnixExecutable(string exePath)
    {
        // Only adds the user-execute bit when it is missing; any other mode bits are kept. Errors
        // leave the mode as it was.
        if (OperatingSystem.IsWindows() || !File.Exists(exePath)) return;
        try
        {
            var mode = File.GetUnixFileMode(exePath);
            if ((mode & UnixFileMode.UserExecute) == 0)
                File.SetUnixFileMode(exePath, mode | UnixFileMode.UserExecute);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or PlatformNotSupportedException) { }
    }

    private void SampleUnixPeakMemory()
    {
        if (OperatingSystem.IsWindows()) return;
        try
        {
            // Linux always exposes the kernel's own high-water mark. Refresh .NET's cached OS
            // counter only as a fallback when procfs is unavailable (for example, in an exotic
            // sandbox).
            var observed = ReadLinuxProcPeakBytes(_process.Id);
            // Falls back to .NET's working-set counter only when procfs returned nothing and the
            // child is still running; Refresh is needed, or the cached value would be stale.
            if (observed <= 0 && !_process.HasExited)
            {
                _process.Refresh();
                observed = _process.PeakWorkingSet64;
            }
            if (observed <= 0) return;
            long prior;
            // Retries only while the observed value is higher and another thread changed the field
            // in between. For example, if prior is 300 MB and observed is 250 MB, nothing is
            // written.
            do { prior = Interlocked.Read(ref _unixPeakMemoryBytes); }
            while (observed > prior && Interlocked.CompareExchange(ref _unixPeakMemoryBytes, observed, prior) != prior);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or PlatformNotSupportedException) { }
    }

    // /proc/<pid>/status VmHWM is kernel-provided high-water RSS; VmRSS is current.
    internal static long ReadLinuxProcPeakBytes(int pid)
    {
        var statusPath = $"/proc/{pid}/status";
        if (!File.Exists(statusPath)) return 0;
        var peak = 0L;
        // In the usual field order VmHWM precedes VmRSS, and the peak == 0 guard then ignores
        // VmRSS. VmRSS is used only when no VmHWM has been seen. "VmHWM:   20480 kB" yields 20480
        // * 1024 = 20971520 bytes.
        foreach (var line in File.ReadLines(statusPath))
        {
            if (line.StartsWith("VmHWM:", StringComparison.Ordinal)) peak = ParseProcKb(line.AsSpan(6));
            else if (line.StartsWith("VmRSS:", StringComparison.Ordinal) && peak == 0) peak = ParseProcKb(line.AsSpan(6));
        }
        // Linux labels these fields in power-of-two kB (KiB). Convert to bytes before
        // comparison with job-object byte limits.
        return peak * 1024L;
    }

    private static long ParseProcKb(ReadOnlySpan<char> value)
    {
        var trimmed = value.Trim();
        var space = trimmed.IndexOf(' ');
        // Takes the number before the unit: "   20480 kB" trims to "20480 kB" and parses "20480"
        // in invariant culture. Unparsable or non-positive values return 0, which callers treat as
        // "no reading".
        if (!long.TryParse(space > 0 ? trimmed.Slice(0, space) : trimmed, System.Globalization.CultureInfo.InvariantCulture, out var kb) || kb <= 0)
            return 0;
        return kb;
    }
}
