/*
 * Starts the decoder child: the process with its redirected pipes and, on Windows, the
 * memory-capped kill-on-close job object it is placed in.
 */
namespace CYDELIN.Feeder.Core;

using System.ComponentModel;
using System.Diagnostics;

public sealed partial class DecoderProcess
{
    /// <summary>
    /// Starts the decoder for <paramref name="launch"/>; <paramref name="assign"/> places it in the
    /// job object (null for the default assignment).
    /// </summary>
    internal static IDecoderProcess Start(DecoderLaunch launch, JobAssigner? assign)
    {
        // A decoder unpacked without its execute bit could not start off Windows.
        EnsureUnixExecutable(launch.ExePath);
        var info = new ProcessStartInfo(launch.ExePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in launch.Arguments) info.ArgumentList.Add(argument);
        // The child inherits the feeder's environment; the launch only adds to it.
        foreach (var (name, value) in launch.Environment ?? new Dictionary<string, string>())
            info.Environment[name] = value;
        var limit = MemoryLimitFor(launch);
        JobObject? job = null;
        // A job that cannot be made leaves the child outside any job, as a failed assignment does.
        if (OperatingSystem.IsWindows())
            try { job = new JobObject(limit); }
            catch (Win32Exception) { job = null; }
        Process process;
        try
        {
            process = Process.Start(info) ?? throw new InvalidOperationException("The decoder did not start: " + launch.ExePath);
        }
        catch
        {
            job?.Dispose();
            throw;
        }
        var inJob = job is not null && (assign ?? JobObject.Assign)(job, process);
        return new DecoderProcess(process, job, inJob, limit);
    }
}
