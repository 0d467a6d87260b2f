/*
 * Keeps one instance per physical folder. FolderHash resolves links, upper-cases on Windows, and
 * keeps 16 hex characters of a SHA-256 hash. Windows uses a named Global mutex; other systems hold
 * an exclusive FileStream on a lock file in the temp folder. TryAcquire with a wait retries every
 * 250 ms. Dispose releases whichever of the two fields is set.
 */
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// A named lock that lives exactly as long as the process that holds it: released on exit, and on a crash, without leaving anything behind.
/// </summary>
public sealed class InstanceLock : IDisposable
{
    /// <summary>
    /// Exactly one of the two fields is set, chosen by the constructor that was used.
    /// </summary>
    private readonly Mutex? _mutex;
    private readonly FileStream? _unixLock;

    /// <summary>FILE_FLAG_BACKUP_SEMANTICS: the only way to open a directory handle, and so to resolve one.</summary>
    private const uint BackupSemantics = 0x0200_0000;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string name, uint access, FileShare share, nint security, FileMode mode, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle file, [Out] char[] path, uint length, uint flags);

    private InstanceLock(Mutex mutex) => _mutex = mutex;
    private InstanceLock(FileStream unixLock) => _unixLock = unixLock;

    /// <summary>
    /// The hash part of the name, visible so the tests can check what programs will see.
    /// </summary>
    /// <remarks>
    /// The physical folder, not the name someone typed: <c>--folder C:\CYDELIN</c>, the same via <c>C:\CYDELIN\.</c> and the same again via
    /// <c>subst T: C:\CYDELIN</c> are one instance and must share one mutex.
    /// </remarks>
    internal static string FolderHash(string folder)
    {
        // Trimming separators makes C:\CYDELIN\ and C:\CYDELIN hash alike.
        var path = FinalPath(Path.GetFullPath(folder)).TrimEnd('\\', '/');
        if (OperatingSystem.IsWindows())
        {
            // NTFS and ReFS are case-insensitive: C:\CYDELIN and c:\CYDELIN are one folder and must share one mutex.
            path = path.ToUpperInvariant();
        }
        // 16 hex characters are 64 bits of the hash, enough to tell folders apart in a name.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..16];
    }

    /// <summary>The global name of <paramref name="kind"/> for a folder; "Global\" so sessions agree.</summary>
    /// <remarks>"Global\" lets a SYSTEM service watch a folder an interactive session holds.</remarks>
    public static string NameFor(string folder, string kind) => "Global\\CYDELINPitch-" + kind + "-" + FolderHash(folder);

    /// <summary>
    /// The path with every link resolved: reparse points, symlinks, <c>subst</c> and network drives.
    /// </summary>
    /// <remarks>
    /// <see cref="Path.GetFullPath"/> fixes <c>.\</c> and <c>..</c> but resolves nothing.
    /// </remarks>
    private static string FinalPath(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            // No kernel32 here: the same answer comes from walking the path.
            return ResolveUnixPath(path);
        }
        // Access 0 with every share flag opens the folder without conflicting with other users of
        // it.
        using var handle = CreateFileW(path, 0, FileShare.Read | FileShare.Write | FileShare.Delete,
            nint.Zero, FileMode.Open, BackupSemantics, nint.Zero);
        if (handle.IsInvalid)
        {
            // Missing or unreadable: the full path is the best there is.
            return path;
        }
        var buffer = new char[1024];
        var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
        // On a buffer that is too small, the call returns the size it needs, including the
        // terminator. That size is exactly what the retry allocates.
        if (length >= buffer.Length)
        {
            buffer = new char[length];   // longer than the first buffer; one retry, then give up
            length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
        }
        if (length == 0 || length >= buffer.Length)
        {
            return path;
        }
        var resolved = new string(buffer, 0, (int)length);
        // Strips the long-path prefix: \\?\UNC\srv\share becomes \\srv\share, and \\?\C:\CYDELIN
        // becomes C:\CYDELIN.
        return resolved.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + resolved[8..]
            : resolved.StartsWith(@"\\?\", StringComparison.Ordinal) ? resolved[4..]
            : resolved;
    }

    /// <summary>Links expanded on macOS or Linux: <c>/tmp</c> is a symlink there.</summary>
    private static string ResolveUnixPath(string fullPath)
    {
        try
        {
            // Each prefix on its own, so every linked component along the way is resolved.
            var parts = fullPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var built = "/";
            foreach (var part in parts)
            {
                // Components that do not exist are appended as typed, so a missing tail still
                // hashes consistently.
                var step = Path.Combine(built, part);
                if (Directory.Exists(step))
                {
                    // ResolveLinkTarget follows the whole chain to the final target.
                    built = new DirectoryInfo(step).ResolveLinkTarget(true)?.FullName ?? step;
                }
                else
                {
                    built = step;
                }
            }
            return built;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A component that cannot be read makes the whole path fall back to its unresolved
            // form.
            return fullPath;
        }
    }

    /// <summary>
    /// Tries to take the lock until <paramref name="wait"/> has passed.
    /// </summary>
    public static InstanceLock? TryAcquire(string folder, TimeSpan wait)
    {
        var sw = Stopwatch.StartNew();
        for (;;)
        {
            // The first attempt runs before any wait, so a zero wait still tries once.
            if (TryAcquire(folder) is { } acquired)
            {
                return acquired;
            }
            if (sw.Elapsed >= wait)
            {
                return null;
            }
            // Blocks the thread between attempts; the last attempt can end up to about 250 ms past
            // the wait.
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Takes the lock if no one holds it this instant.
    /// </summary>
    public static InstanceLock? TryAcquire(string folder)
    {
        // One instance per folder.
        if (!OperatingSystem.IsWindows())
        {
            return TryAcquireUnix(folder);
        }
        Mutex mutex;
        try
        {
            // The mutex is created unowned, then taken with a zero-time wait, so a held lock never
            // blocks here.
            mutex = new Mutex(false, NameFor(folder, "Instance"));
        }
        catch (UnauthorizedAccessException)
        {
            // Held under another account that this one cannot open.
            return null;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            // The name is taken by a handle that cannot be opened as a mutex.
            return null;
        }
        try
        {
            // Ownership belongs to this thread, so ReleaseMutex in Dispose succeeds only on it.
            if (mutex.WaitOne(0))
            {
                return new InstanceLock(mutex);
            }
        }
        catch (AbandonedMutexException)
        {
            // The old holder died; the lock is ours now.
            return new InstanceLock(mutex);
        }
        mutex.Dispose();   // held elsewhere: the usual exit
        return null;
    }

    /// <summary>macOS/Linux: an exclusive file lock in the temp folder instead of a named mutex.</summary>
    private static InstanceLock? TryAcquireUnix(string folder)
    {
        var name = "atcsfeeder-instance-" + FolderHash(folder) + ".lock";
        var path = Path.Combine(Path.GetTempPath(), name);

        try
        {
            // FileShare.None makes a second open of this file fail with IOException while the
            // stream stays open.
            return new InstanceLock(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException)
        {
            // The lock is held by another instance.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // The lock file cannot be opened by this user.
            return null;
        }
    }

    /// <summary>
    /// The Unix branch returns early because only the file stream was set.
    /// </summary>
    public void Dispose()
    {
        if (_unixLock is not null)
        {
            // Closing the handle releases the lock.
            _unixLock.Dispose();
            return;
        }
        if (_mutex is null)
        {
            return;
        }
        try
        {
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Not held by this thread; nothing to release.
        }
        _mutex.Dispose();
    }
}
