/*
 * Gives one process per working folder a stop signal that other processes can trigger. On Windows,
 * Create makes a named manual-reset event and Send sets it. Elsewhere, Create binds a Unix domain
 * socket in the temp folder, and a background accept loop waits for a one-byte token that Send
 * writes and expects echoed back. On both platforms Create refuses to start if a live instance
 * already holds the signal, WaitAsync completes once a stop arrives, and Dispose releases the
 * event or closes the socket and deletes its file.
 */
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CYDELIN.Feeder.Core;

public sealed class StopSignal : IDisposable
{
    private readonly EventWaitHandle? _event;

    private readonly Socket? _unixListener;
    private readonly string? _unixSocketPath;
    private readonly TaskCompletionSource? _unixDone;
    /// <summary>
    /// Flipped to 1 by Interlocked.Exchange so that Dispose does its cleanup at most once, even
    /// when called concurrently.
    /// </summary>
    private int _disposed;

    private StopSignal(EventWaitHandle handle) => _event = handle;

    private StopSignal(Socket listener, string socketPath, TaskCompletionSource done)
    {
        _unixListener = listener;
        _unixSocketPath = socketPath;
        _unixDone = done;
    }

    internal static string UnixSocketPathFor(string folder) =>
        Path.Combine(Path.GetTempPath(), "atcsfeeder-stop-" + InstanceLock.FolderHash(folder) + ".sock");

    public static StopSignal Create(string folder)
    {
        if (!OperatingSystem.IsWindows())
        {
            return CreateUnix(folder);
        }

        string name = InstanceLock.NameFor(folder, "Stop");
        using WindowsIdentity user = WindowsIdentity.GetCurrent();
        var security = new EventWaitHandleSecurity();
        // The owner gets full control, and LocalSystem and Administrators may also set and wait on
        // the event, so an elevated or service process can send the stop.
        security.AddAccessRule(new EventWaitHandleAccessRule(user.User!, EventWaitHandleRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
        security.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
        EventWaitHandle handle = EventWaitHandleAcl.Create(initialState: false, EventResetMode.ManualReset, name, out bool created, security);
        // created is false when the name already exists, which means another process owns this
        // folder's signal, so the opened handle is released before refusing.
        if (!created)
        {
            handle.Dispose();
            throw new InvalidOperationException("Another program holds this folder's stop signal (" + name + "): not starting.");
        }

        return new StopSignal(handle);
    }

    private static StopSignal CreateUnix(string folder)
    {
        string path = UnixSocketPathFor(folder);
        var endpoint = new UnixDomainSocketEndPoint(path);
        // A leftover socket file is either live or stale: a successful connect means a listener is
        // running, and a failed connect means the file was abandoned and can be removed.
        if (File.Exists(path))
        {
            using Socket probe = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            try
            {
                probe.Connect(endpoint);
                // Only SocketException is caught below, so this refusal reaches the caller.
                throw new InvalidOperationException("Another program holds this folder's stop signal (" + path + "): not starting.");
            }
            catch (SocketException)
            {
                try { File.Delete(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Binding would fail while the stale file remains, so startup is refused
                    // instead.
                    throw new InvalidOperationException("Another program holds this folder's stop signal (" + path + "): not starting.");
                }
            }
        }

        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        try
        {
            listener.Bind(endpoint);
            // Limits the socket file to its owner so that other users cannot connect and send a
            // stop.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            listener.Listen(4);
        }
        catch
        {
            listener.Dispose();
            throw;
        }
        // Asynchronous continuations keep awaiting code from running inline on the accept loop.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var signal = new StopSignal(listener, path, done);
        _ = Task.Run(signal.AcceptUnixLoopAsync);
        return signal;
    }

    private async Task AcceptUnixLoopAsync()
    {
        if (_unixListener is null || _unixDone is null)
        {
            return;
        }
        // Disposing the listener makes the pending accept throw, which ends the loop quietly
        // without completing the stop task.
        try
        {
            // Each connection is read for one byte. Anything other than the token 1, including a
            // connection closed at once, is dropped, and the loop accepts the next client.
            while (!_unixDone.Task.IsCompleted)
            {
                using Socket client = await _unixListener.AcceptAsync().ConfigureAwait(false);
                var buffer = new byte[1];
                int received = await client.ReceiveAsync(buffer, SocketFlags.None).ConfigureAwait(false);
                if (received > 0 && buffer[0] == 1)
                {
                    // Echoes the token as the acknowledgment that SendUnix waits for, then
                    // completes the stop.
                    await client.SendAsync(buffer, SocketFlags.None).ConfigureAwait(false);
                    _unixDone.TrySetResult();
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
        }
    }

    public static bool Send(string folder)
    {
        if (!OperatingSystem.IsWindows())
        {
            return SendUnix(folder);
        }

        try
        {
            // Returns false when no instance has created this folder's event.
            if (!EventWaitHandle.TryOpenExisting(InstanceLock.NameFor(folder, "Stop"), out EventWaitHandle? handle))
            {
                return false;
            }
            using (handle) return handle.Set();
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool SendUnix(string folder)
    {
        string path = UnixSocketPathFor(folder);
        if (!File.Exists(path))
        {
            return false;
        }
        try
        {
            using Socket client = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            // Two-second timeouts keep the sender from hanging on a listener that accepts but
            // never answers.
            client.ReceiveTimeout = 2000;
            client.SendTimeout = 2000;
            client.Connect(new UnixDomainSocketEndPoint(path));
            var tokenBuffer = new byte[1] { 1 };
            client.Send(tokenBuffer);
            var reply = new byte[1];
            int received = client.Receive(reply);
            // Returns true only if the listener echoed the single token byte.
            return received == 1 && reply[0] == 1;
        }
        catch (Exception ex) when (ex is SocketException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public Task WaitAsync()
    {
        // On Unix, every call shares the one task that the accept loop completes.
        if (_unixDone is not null)
        {
            return _unixDone.Task;
        }
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        RegisteredWaitHandle? registration = null;
        // Each call registers its own wait. The event is manual-reset and stays set, so a wait
        // registered after the stop still completes at once. The null check covers a callback that
        // fires before the assignment returns.
        registration = ThreadPool.RegisterWaitForSingleObject(_event!, (_, _) =>
        {
            done.TrySetResult();
            registration?.Unregister(null);
        }, null, -1, executeOnlyOnce: true);
        return done.Task;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _event?.Dispose();
        if (_unixListener is not null)
        {
            _unixListener.Dispose();
            if (_unixSocketPath is not null)
            {
                // Failures are ignored and leave a stale file, which the next Create probes and
                // removes.
                try { File.Delete(_unixSocketPath); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }
}
