/*
 * Downloads a release zip into the update folder, checking size and SHA-256 as it streams, unpacks
 * it under update/new and checks the exe's version (PrepareAsync). SwapAndHandOver then moves each
 * release file in, keeping the replaced one under update/old, writes update/pending and starts the
 * new exe, undoing what it moved when that fails. At every start BeforeStart reads the pending and
 * started markers to choose between doing nothing, recovering a half-done swap, marking the first
 * start, or putting the kept files back, and Commit later removes the markers. PrepareAsync must
 * come before SwapAndHandOver; the markers, update/new, update/old and the static OwedFolders set
 * are the state these calls share.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;

namespace CYDELIN.Feeder.Core.Update;

/// <summary>
/// Puts a release's zip into place and hands over to it, both inside the folder
/// the program runs from, and undoes it when it does not come to.
///
/// The release is downloaded and checked, then unpacked into update/new. Each of
/// its files replaces the program's own, which is set aside in update/old/&lt;path&gt;.
/// The swap leaves update/pending, holding the previous version, and the new
/// version is started. Its first start leaves update/started; when a start finds
/// both markers, the new version did not come to, and the files in update/old are
/// put back over the folder, a file still in use moved into update/trash.
/// <see cref="Commit"/> deletes the markers once the new version stands.
/// </summary>
public sealed class UpdateInstaller(string folder, HttpClient http,
    Func<string, IReadOnlyList<string>, IUpdateProcess>? start = null,
    Func<string, Version?>? exeVersion = null,
    TimeProvider? time = null)
{
    /// <summary>
    /// The exe is swapped last, and whether it sits in update/new or update/old tells recovery how
    /// far a swap got.
    /// </summary>
    public const string ExeName = "CYDELIN.Feeder.exe";
    public const string FolderName = "update";

    /// <summary>How long a download may stop answering before it is given up on.</summary>
    public static readonly TimeSpan StallWait = TimeSpan.FromSeconds(60);

    /// <summary>How long the installer waits to be sure the new version started for good.</summary>
    public static readonly TimeSpan HandOverWait = TimeSpan.FromSeconds(5);

    public static readonly TimeSpan AfterUpdateWait = TimeSpan.FromSeconds(60);

    /// <summary>Tries to take a file back from writer's hold, scanner's or indexer's.</summary>
    private const int UndoTries = 6;
    /// <summary>
    /// With six tries, a file that stays held open is waited on through five pauses, 2.5 s in all,
    /// before UndoOne gives up on it.
    /// </summary>
    private static readonly TimeSpan UndoPause = TimeSpan.FromMilliseconds(500);

    /// <summary>Tries to delete the marker a new version was started with.</summary>
    private const int CommitTries = 5;
    /// <summary>
    /// Five tries with four pauses between them: Commit waits at most 0.8 s before it leaves the
    /// markers for the next start.
    /// </summary>
    private static readonly TimeSpan CommitPause = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// The full paths of program folders whose failed update could not be undone
    /// at start; <see cref="Commit"/> leaves their markers in place.
    /// </summary>
    private static readonly HashSet<string> OwedFolders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The only entries allowed at the top of the update folder; anything else makes Foreign true,
    /// so CleanUp never deletes a folder it did not make.
    /// </summary>
    private static readonly string[] OwnNames = ["new", "old", "trash", "pending", "started", "release.zip.part"];
    /// <summary>
    /// Skipping reparse points keeps recursion from following a link out of the folder; unreadable
    /// entries are passed over rather than throwing.
    /// </summary>
    private static readonly EnumerationOptions Within = new() { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true };

    private readonly string _update = Path.Combine(folder, FolderName);

    /// <summary>Starts a file with the arguments as separate entries.</summary>
    private readonly Func<string, IReadOnlyList<string>, IUpdateProcess> _start = start
        ?? StartProcess;

    /// <summary>Reads the version out of a release's CYDELIN.Feeder.exe: the first three parts of its file version, where there is one.</summary>
    private readonly Func<string, Version?> _exeVersion = exeVersion
        ?? FileVersion;

    /// <summary>
    /// Drives the StallWait timers, so a supplied provider decides when a stalled stage is
    /// cancelled.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>Where the new release is unpacked: update\new.</summary>
    private string New => Path.Combine(_update, "new");

    /// <summary>Where the running version's files are kept while a new one is in place: update\old.</summary>
    private string Old => Path.Combine(_update, "old");

    /// <summary>Every file under a folder, none of them reached over a link.</summary>
    private static IEnumerable<string> Files(string directory) => Directory.EnumerateFiles(directory, "*", Within);

    /// <summary>Whether a path relative to the folder's root is the program's exe.</summary>
    private static bool IsExe(string relative) => relative.Equals(ExeName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An update folder holding a name the program does not use, or one that
    /// cannot be read: not the program's own, so never cleaned up nor recovered.
    /// </summary>
    private static bool Foreign(string update)
    {
        try
        {
            // A missing update folder is not foreign, and neither is an empty one, since All over
            // no entries is true.
            return Directory.Exists(update)
                && !Directory.EnumerateFileSystemEntries(update)
                    .All(entry => OwnNames.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// pending holds the replaced version as three parts, written by the swap; started is written
    /// at the new version's first start, holding "resume" or nothing.
    /// </summary>
    private static string PendingMarker(string folder) => Path.Combine(folder, FolderName, "pending");
    private static string StartedMarker(string folder) => Path.Combine(folder, FolderName, "started");

    /// <summary>
    /// Downloads a release and checks it, unpacks it into update/new and makes
    /// sure its CYDELIN.Feeder.exe is the version the manifest names; on an error
    /// the update folder is cleaned up. Refuses before the download when the
    /// update folder is not the program's own, an update waits for its first
    /// start, an earlier one cannot be undone or its files are still there.
    /// </summary>
    public async Task PrepareAsync(UpdateManifest manifest, IProgress<double>? progress, CancellationToken stop)
    {
        if (Foreign(_update))
            throw new UpdateException("a folder named update that is not this program's own is in the program's folder: move it away to install updates", true);
        // While pending stands, update/old holds the only copy of the previous version, so a new
        // download must not replace it.
        if (File.Exists(PendingMarker(folder)))
            throw new UpdateException("an update is already in place and waits for its first start: close CYDELIN Feeder and start it again", false);

        string? recovery;
        // Recovery with afterUpdate false puts back a swap left part-way by an earlier attempt
        // and, on success, empties the update folder through CleanUp.
        if (!TryRecover(folder, afterUpdate: false, out recovery))
            throw new UpdateException($"an earlier update could not be undone ({recovery}): close what holds the file and try again, or copy the files in {FolderName}\\old into the program's folder", false);
        // After that cleanup, any file still found under update means it could not be deleted;
        // files parked in trash are not counted.
        var leftover = Leftover();
        if (leftover is not null)
            throw new UpdateException($"a file of an earlier update is still in use ({Path.GetFileName(leftover)}): close what holds it and try again", true);

        try
        {
            Directory.CreateDirectory(_update);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException($"the program's folder cannot be written to: {error.Message.TrimEnd('.')}", true);
        }

        // The name is listed in OwnNames, so a leftover part file does not make the folder
        // foreign.
        string part = Path.Combine(_update, "release.zip.part");
        try
        {
            await DownloadAsync(manifest, part, progress, stop).ConfigureAwait(false);
            // update/new is empty here, because Leftover found no file in it, so the extract's
            // no-overwrite rule only trips on a zip that names one file twice.
            Extract(part);
            // The zip is removed once unpacked; only update/new stays for the swap.
            File.Delete(part);

            string newExe = Path.Combine(New, ExeName);
            if (!File.Exists(newExe))
                throw new UpdateException($"the release's zip has no {ExeName} at its root", true);
            // The exe is checked after unpacking, so a release whose zip and digest match but
            // which carries another build is still refused.
            var got = _exeVersion(newExe);
            if (got != manifest.Version)
                throw new UpdateException($"the release's {ExeName} is version {got?.ToString() ?? "unknown"}, not {manifest.Version}", true);
        }
        catch (Exception error)
        {
            // Any failure deletes the whole update folder, part file and unpacked files alike, so
            // the next attempt starts from nothing.
            CleanUp(folder);
            // A cancellation the caller did not ask for came from a timeout outside NotStalled,
            // such as the HttpClient's own.
            if (error is OperationCanceledException && !stop.IsCancellationRequested)
                throw new UpdateException("the download did not answer in time", true);
            // I/O and HTTP errors are reworded; UpdateExceptions and the caller's own cancellation
            // are rethrown unchanged.
            if (error is IOException or UnauthorizedAccessException or HttpRequestException)
                throw new UpdateException(error.Message.TrimEnd('.'), true);
            throw;
        }
    }

    private async Task DownloadAsync(UpdateManifest manifest, string part, IProgress<double>? progress, CancellationToken stop)
    {
#pragma warning disable CA2007 // awaits of separate statements in one using block all continue on the capturing context
        using var request = new HttpRequestMessage(HttpMethod.Get, manifest.Url);
        // ResponseHeadersRead makes SendAsync return once the headers are in, so the body is
        // streamed; even the wait for headers is bounded by StallWait.
        using var response = await NotStalled(cancel => http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel), stop).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new UpdateException($"the download answered {(int)response.StatusCode}", true);
        var length = response.Content.Headers.ContentLength;
        // A declared length that differs is refused before any body is read; a missing header is
        // allowed, and the byte count below decides.
        if (length is not null && length != manifest.Size)
            throw new UpdateException("the download does not match the release (its size differs)", true);

        await using var body = await NotStalled(response.Content.ReadAsStreamAsync, stop).ConfigureAwait(false);
        // FileMode.Create truncates a part file left from before, so bytes are never appended to
        // an old download.
        await using var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0;
        while (true)
        {
            // Each read is bounded on its own, so a slow download of any length goes through as
            // long as no single read waits more than 60 s.
            int read = await NotStalled(cancel => body.ReadAsync(buffer, cancel).AsTask(), stop).ConfigureAwait(false);
            if (read == 0)
                break;
            total += read;
            // The count is checked before writing, so an oversized body never puts more than the
            // manifest's size on disk.
            if (total > manifest.Size)
                throw new UpdateException("the download is larger than the release", true);
            hash.AppendData(buffer, 0, read);
            await file.WriteAsync(buffer.AsMemory(0, read), stop).ConfigureAwait(false);
            // Reports a fraction from 0 to 1, e.g. 40960 of 163840 bytes reports 0.25; with a size
            // of zero the first byte already throws above, so no division by zero is reported.
            progress?.Report((double)total / manifest.Size);
        }
        // The digest is compared ordinally as lowercase hex, so the manifest's Sha256 must be
        // lowercase to match.
        string got = Convert.ToHexStringLower(hash.GetHashAndReset());
        // The total check catches a body that ended early when no Content-Length was sent.
        if (total != manifest.Size || got != manifest.Sha256)
            throw new UpdateException("the download does not match the release", true);
#pragma warning restore CA2007
    }

    /// <summary>
    /// Runs one stage of the download under StallWait: a stage that does not
    /// finish within it is cancelled and given up on, so a connected download
    /// that has stopped moving data cannot hold the installer back for ever.
    /// </summary>
    private async Task<T> NotStalled<T>(Func<CancellationToken, Task<T>> step, CancellationToken stop)
    {
#pragma warning disable CA2007 // awaits of separate statements in one using block all continue on the capturing context
        using var stall = new CancellationTokenSource(StallWait, _time);
        // Either source cancels the stage: the caller's stop or the stall timer started when the
        // stage began.
        using var either = CancellationTokenSource.CreateLinkedTokenSource(stop, stall.Token);
        try
        {
            return await step(either.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stall.IsCancellationRequested && !stop.IsCancellationRequested)
        {
            // Only a stall with the caller not cancelling becomes this error; the caller's own
            // cancellation passes through as it is.
            throw new UpdateException($"the download stalled for {StallWait.TotalSeconds:0} s", true);
        }
#pragma warning restore CA2007
    }

    /// <summary>
    /// Opens the downloaded zip and writes its files under update\new, refusing
    /// any entry that would land outside it and a zip that cannot be read.
    /// </summary>
    private void Extract(string zipPath)
    {
        // The trailing separator keeps a sibling such as update/new2 from passing the prefix test
        // below.
        string root = Path.GetFullPath(New) + Path.DirectorySeparatorChar;
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                // Zips made with backslashes are read the same as with slashes, so folder entries
                // and nested paths are recognised either way.
                string name = entry.FullName.Replace('\\', '/');
                if (name.EndsWith('/'))
                    continue; // a folder entry; the files come with their own
                string target = Path.GetFullPath(Path.Combine(root, name));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new UpdateException("the release's zip holds a file outside its folder", true);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // overwrite false makes a zip naming the same file twice fail with an IOException,
                // which PrepareAsync rewords.
                entry.ExtractToFile(target, overwrite: false);
            }
        }
        catch (InvalidDataException)
        {
            throw new UpdateException("the release's zip cannot be read", true);
        }
    }

    /// <summary>
    /// Moves every file of the release in update\new over the program's folder,
    /// the replaced ones set aside in update\old, marks the update as in place
    /// with oldVersion in update\pending, and starts the new version with
    /// --after-update oldVersion (and --resume where asked). When the new version
    /// does not stay running for HandOverWait, or a step fails, it is stopped and
    /// the folder is put back as it was, as far as that goes.
    /// </summary>
    public void SwapAndHandOver(Version oldVersion, bool resume)
    {
        // PrepareAsync leaves the exe here and a completed swap moves it away, so this also
        // refuses a second swap of the same release.
        if (!File.Exists(Path.Combine(New, ExeName)))
            throw new UpdateException("no release is ready to install", true);

        // Each entry records a file as it is taken; hadOld tells Undo whether a kept file exists
        // to put back.
        List<(string relative, bool hadOld)> moved = [];
        // Names the stage under way, so an unexpected error is reported with what was being done.
        string step = "the release's files could not be listed";
        IUpdateProcess? process = null;
        try
        {
            LoadEverything();
            // The exe goes last, so an interrupted swap leaves the previous exe running the folder
            // and the new one still in update/new, which is how TryRecover spots a part-way swap.
            var names = SwapOrder(Files(New).Select(file => Path.GetRelativePath(New, file)));
            foreach (string relative in names)
            {
                step = "could not replace " + relative;
                string current = Path.Combine(folder, relative), stored = Path.Combine(New, relative), previous = Path.Combine(Old, relative);
                bool hadOld = File.Exists(current);
                if (hadOld)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(previous)!);
                    // File.Move does not overwrite; update/old was found empty before the
                    // download, so each kept file has its path free.
                    File.Move(current, previous);
                }
                // Recorded before the release file moves in, so a failure between the two moves is
                // still undone: UndoOne finds the release file still stored and only moves the
                // kept one back.
                moved.Add((relative, hadOld));
                Directory.CreateDirectory(Path.GetDirectoryName(current)!);
                File.Move(stored, current);
            }

            step = "the update could not be marked as in place";
            // A started marker left from before would make the new version's first start look like
            // a second one and roll it back at once.
            File.Delete(StartedMarker(folder));
            // BeforeStart compares this version with the one starting, to tell the previous
            // version's own start from the new one's.
            File.WriteAllText(PendingMarker(folder), oldVersion.ToString(3));
            step = "the new version could not be started";
            List<string> arguments = ["--after-update", oldVersion.ToString(3)];
            if (resume)
                arguments.Add("--resume");
            process = _start(Path.Combine(folder, ExeName), arguments);
            // WaitForExit returning true means the child exited within HandOverWait, which counts
            // as failure; a child still running after it is taken as started, and pending stays
            // for Commit.
            if (process.WaitForExit(HandOverWait))
                throw new UpdateException($"the new version did not stay running for {HandOverWait.TotalSeconds:0} s", true);
        }
        catch (Exception error)
        {
            if (process is not null)
                try
                {
                    // The child is stopped before the files are put back, so it does not hold them
                    // open.
                    process.Kill();
                }
                catch (Exception)
                {
                    // best effort; the files are put back whether or not the child let go
                }
            // UpdateException messages already say what failed; other errors are prefixed with the
            // stage.
            string failed = error is UpdateException ? error.Message : step + ": " + error.Message.TrimEnd('.');

            string marker = PendingMarker(folder);
            List<string> stuck;
            bool disarmed = false;
            // The marker comes down first; where even that fails, the files are
            // not put back under it at all.
            if (File.Exists(marker) && !Try(() => File.Delete(marker)))
            {
                stuck = ["update\\pending could not be removed"];
                disarmed = true;
            }
            else
            {
                // Undo walks back what was moved, newest first, and returns a line for each file
                // it could not put back.
                stuck = Undo(moved);
                // The new exe stays in place with the old one kept in update\old:
                // the marker goes back up, so the recovery at a later start can
                // put the previous version back.
                if (stuck.Count > 0
                    && File.Exists(Path.Combine(folder, ExeName))
                    && !File.Exists(Path.Combine(New, ExeName))
                    && File.Exists(Path.Combine(Old, ExeName)))
                    disarmed = Try(() => File.WriteAllText(marker, oldVersion.ToString(3)));
            }
            // Everything was put back: only the original failure is reported.
            if (stuck.Count == 0)
                throw new UpdateException(failed, true);
            throw new UpdateException(disarmed
                ? $"{failed}; and the new version could not be taken out again ({string.Join("; ", stuck)}): it stays in place, with the previous version's files kept in {FolderName}\\old. Close CYDELIN Feeder and start it again: if it does not come up, the start after that puts the previous version back"
                : $"{failed}; and the folder could not be put back as it was ({string.Join("; ", stuck)}): the previous version's files are in {FolderName}\\old, and Try Again puts them back first", false);
        }
        finally
        {
            // Only the handle is released; a child that started for good keeps running.
            process?.Dispose();
        }
    }

    /// <summary>
    /// Loads every assembly the loaded ones reference, and theirs in turn, before
    /// any file of the folder is replaced, so the running program does not later
    /// load a file of the other version. A start from a file on disk loads nothing
    /// unless always is set. Returns the number of assemblies loaded this way.
    /// </summary>
    internal static int LoadEverything(bool always = false)
    {
        int loaded = 0;
        try
        {
            // Only an entry assembly with an empty Location, as a single-file bundle reports, goes
            // on; a null entry assembly returns 0 as well.
            if (!always && Assembly.GetEntryAssembly() is not { Location: "" })
                return 0; // a normal start from a file on disk loads nothing ahead of time
            // Assemblies are tracked by simple name without case, so each name is loaded at most
            // once whatever version a reference asks for.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            Queue<Assembly> queue = new();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (seen.Add(assembly.GetName().Name ?? ""))
                    queue.Enqueue(assembly);
            // A breadth-first walk: every assembly loaded here is queued, so its own references
            // are followed too.
            while (queue.TryDequeue(out var assembly))
            {
                foreach (var referenced in assembly.GetReferencedAssemblies())
                    if (referenced.Name is { } name && seen.Add(name))
                        try
                        {
                            queue.Enqueue(Assembly.Load(referenced));
                            loaded++;
                        }
                        catch (Exception)
                        {
                            // a reference that cannot be loaded is left to load as it would have
                        }
            }
        }
        catch (Exception)
        {
            // loading ahead is best effort; the swap reports what it could not do
        }
        // Counts only what Assembly.Load brought in, not the assemblies already loaded.
        return loaded;
    }

    /// <summary>
    /// The order the release's files are put over the program's own: everything
    /// but CYDELIN.Feeder.exe first, by ordinal path, the exe last of all.
    /// </summary>
    internal static IReadOnlyList<string> SwapOrder(IEnumerable<string> relativePaths)
    {
        var names = relativePaths.ToList();
        // E.g. ["b.dll", the exe, "a\\c.dll"] becomes ["a\\c.dll", "b.dll", the exe]; ordinal
        // order puts upper case before lower, and the exe is matched without case.
        return [.. names.Where(path => !IsExe(path)).Order(StringComparer.Ordinal), .. names.Where(IsExe)];
    }

    private List<string> Undo(List<(string relative, bool hadOld)> moved)
    {
        List<string> stuck = [];
        // Reversing the swap's order brings the exe back first, so the previous exe returns before
        // anything else.
        foreach (var (relative, hadOld) in ((IEnumerable<(string, bool)>)moved).Reverse())
        {
            var reason = UndoOne(relative, hadOld);
            // A file that will not move is recorded and the walk goes on with the others, unless
            // it is the exe.
            if (reason is not null)
            {
                stuck.Add(relative + ": " + reason);
                // With the exe still in place, every file after it is still in
                // place too and is taken no further back than this.
                if (IsExe(relative))
                    break;
            }
        }
        return stuck;
    }

    /// <summary>
    /// Puts one release file back where it stood, retrying what a writer, a
    /// scanner or the indexer still holds; returns why a file that will not
    /// leave in time stays, or null.
    /// </summary>
    private string? UndoOne(string relative, bool hadOld)
    {
        string current = Path.Combine(folder, relative), stored = Path.Combine(New, relative), previous = Path.Combine(Old, relative);
        string? reason = null;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // Each move is guarded by Exists, so a retry resumes where the last attempt
                // stopped instead of moving a file twice.
                if (!File.Exists(stored) && File.Exists(current))
                    File.Move(current, stored);
                // With hadOld false there is nothing to restore: the release file was only taken
                // out.
                if (hadOld && File.Exists(previous))
                    File.Move(previous, current);
                reason = null;
                break;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                if (attempt >= UndoTries)
                {
                    reason = error.Message.TrimEnd('.');
                    break;
                }
                // Blocks the calling thread between tries.
                Thread.Sleep(UndoPause);
            }
        }
        return reason;
    }

    /// <summary>
    /// Puts back an interrupted update at the program's start and cleans up the
    /// update folder. Returns the line to say about it, why it could not be
    /// undone, or null.
    /// </summary>
    public static string? RecoverAtStart(string folder, bool afterUpdate)
    {
        string? failure;
        if (!TryRecover(folder, afterUpdate, out failure))
            return $"An interrupted update could not be undone ({failure}): copy the files in {FolderName}\\old into the program's folder, or download CYDELIN Feeder again.";
        // On success failure holds the line to show, or null when nothing happened.
        return failure;
    }

    private static bool TryRecover(string folder, bool afterUpdate, out string? line)
    {
        string update = Path.Combine(folder, FolderName), old = Path.Combine(update, "old");
        line = null;
        // A foreign update folder is left alone entirely, not even cleaned.
        if (Foreign(update))
            return true;
        // A swap waiting for its first start belongs to BeforeStart; recovery here does not touch
        // it.
        if (File.Exists(PendingMarker(folder)))
        {
            line = "an update is in place and waits for its first start";
            return false;
        }
        try
        {
            // With afterUpdate set, kept files are never put back; the update folder is only
            // cleaned below.
            if (!afterUpdate && Directory.Exists(old))
            {
                var saved = Files(old).ToList();
                // The new exe still in update/new means the swap stopped before its last move, so
                // the folder is a mix and the kept files go back.
                if (saved.Count > 0 && File.Exists(Path.Combine(update, "new", ExeName)))
                {
                    // Loaded ahead because the files about to be replaced may belong to the
                    // running program.
                    LoadEverything();
                    foreach (var item in saved)
                        PutBack(item, Path.Combine(folder, Path.GetRelativePath(old, item)), Path.Combine(update, "trash"));
                    line = "An update was interrupted part-way: the previous version's files were put back.";
                }
                else if (File.Exists(Path.Combine(old, ExeName)))
                    line = "An update was interrupted after its files were in place: this is the new version.";
            }
        }
        catch (Exception error)
        {
            line = error.Message.TrimEnd('.');
            return false;
        }
        // Runs on every path that returns true, deleting what was put back from and the unpacked
        // release.
        CleanUp(folder);
        return true;
    }

    /// <summary>
    /// Moves a kept file back over the program folder's own; where the folder's
    /// file is held open, that one is moved into the trash folder first.
    /// </summary>
    private static void PutBack(string file, string target, string trash)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        try
        {
            File.Move(file, target, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // With no file at the target, the failure lies with the kept file itself and is
            // rethrown.
            if (!File.Exists(target))
                throw;

            Directory.CreateDirectory(trash);
            // Moving the held file aside frees its name; the Guid prefix keeps two held files of
            // the same name from colliding in trash.
            File.Move(target, Path.Combine(trash, $"{Guid.NewGuid():N}-{Path.GetFileName(target)}"));
            // The target's name is free now, so this move needs no overwrite.
            File.Move(file, target);
        }
    }

    /// <summary>
    /// Settles the update folder before the program starts. Without a pending
    /// update it recovers an interrupted one; at the new version's first start it
    /// leaves update\started; when update\started is already there, the new
    /// version did not come to, and the previous version's files are put back.
    /// running is the version now starting: where it is the version the update
    /// replaced, its files need not be kept in update\old.
    /// </summary>
    public static UpdateStart BeforeStart(string folder, bool afterUpdate, bool resume, Version? running = null)
    {
        // Returns default without touching anything.
        if (Foreign(Path.Combine(folder, FolderName)))
            return default;
        var pending = PendingMarker(folder);
        var started = StartedMarker(folder);
        if (!File.Exists(pending))
            return new UpdateStart(RecoverAtStart(folder, afterUpdate), false, false);
        if (!File.Exists(started))
        {
            // The marker records whether the first start resumed, so a later put-back can report
            // quietly; a failed write is ignored here.
            Try(() => File.WriteAllText(started, resume ? "resume" : ""));
            // A start without --after-update reached the new version some other way than the
            // hand-over, so the user is told.
            return new UpdateStart(afterUpdate ? null : "An update was interrupted after its files were in place: this is the new version.", false, false);
        }

        // The full path is the key in OwedFolders, matching Commit's lookup.
        string old = Path.Combine(folder, FolderName, "old"), root = Path.GetFullPath(folder);
        try
        {
            bool quiet = File.ReadAllText(started).Trim() == "resume";
            // E.g. pending holding "2.3.1" and running 2.3.1: the version the update replaced is
            // the one starting, so a missing kept exe does not stop the put-back.
            bool settle = running is not null && Version.TryParse(File.ReadAllText(pending).Trim(), out var replaced) && replaced == running;
            var set = Directory.Exists(old) ? Files(old).ToList() : [];
            // Without the kept exe, putting back the other files would leave a folder of two
            // versions, so nothing is moved.
            if (!settle && !set.Any(file => IsExe(Path.GetRelativePath(old, file))))
                return new UpdateStart($"CYDELIN Feeder did not start after its update, and the previous version could not be put back ({ExeName} is missing from {FolderName}\\old): if this version does not start, download CYDELIN Feeder again.", false, false);

            LoadEverything();
            foreach (var item in set)
                PutBack(item, Path.Combine(folder, Path.GetRelativePath(old, item)), Path.Combine(folder, FolderName, "trash"));

            // The put-back succeeded, so an earlier failure in this process no longer holds Commit
            // back.
            lock (OwedFolders)
                OwedFolders.Remove(root);
            Try(() => File.Delete(pending));
            Try(() => File.Delete(started));
            CleanUp(folder);
            return new UpdateStart("CYDELIN Feeder did not start after its update: the previous version was put back.", !settle, quiet);
        }
        catch (Exception error)
        {
            // Commit in this process then leaves pending and started in place, so the next start
            // tries the put-back again.
            lock (OwedFolders)
                OwedFolders.Add(root);
            return new UpdateStart(
                $"An update that did not start could not be undone ({error.Message.TrimEnd('.')}): the folder is not all one version. Start CYDELIN Feeder again, or copy the files in {FolderName}\\old into the program's folder, or download CYDELIN Feeder again.", false, false) { Owed = true };
        }
    }

    /// <summary>
    /// Checks the fences that hold back an old executable left by an update, putting back the write
    /// protection where it can; returns the location of one whose write protection stays lost, or
    /// null.
    /// </summary>
    public static string? Reconcile(string folder)
    {
        // A fence stands only while pending does: update\old then holds the only copy of the
        // previous version, and its exe is made read-only where it is not yet.
        var lost = Unfenced(folder);
        if (lost is null || Try(() => File.SetAttributes(lost, File.GetAttributes(lost) | FileAttributes.ReadOnly)))
            return null;
        return Path.GetDirectoryName(lost);
    }

    /// <summary>
    /// Reports each fence that is not in place, through <paramref name="report"/> (location,
    /// message), until they are restored or <paramref name="stop"/> says to end.
    /// </summary>
    public static async Task ReportFencesUntilRestoredAsync(string folder, Action<string, string> report, Func<bool> stop)
    {
        // Each lost fence is reported once; the loop ends when none is lost or stop says so.
        HashSet<string> said = new(StringComparer.OrdinalIgnoreCase);
        while (!stop() && Unfenced(folder) is { } lost)
        {
            string location = Path.GetDirectoryName(lost)!;
            if (said.Add(location))
                report(location, $"The previous version's {ExeName}, kept at {location} until this update's first start is through, is no longer write-protected: restore its write protection to hold it back.");
            await Task.Delay(FencePause).ConfigureAwait(false);
        }
    }

    /// <summary>How often ReportFencesUntilRestoredAsync looks at the fences again.</summary>
    private static readonly TimeSpan FencePause = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The previous version's exe kept in update\old while update\pending stands, when it is not
    /// read-only; otherwise null.
    /// </summary>
    private static string? Unfenced(string folder)
    {
        string kept = Path.Combine(folder, FolderName, "old", ExeName);
        try
        {
            if (Foreign(Path.Combine(folder, FolderName)) || !File.Exists(PendingMarker(folder)) || !File.Exists(kept))
                return null;
            return File.GetAttributes(kept).HasFlag(FileAttributes.ReadOnly) ? null : Path.GetFullPath(kept);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Takes the new version as started for good: deletes update\started and
    /// update\pending, retrying a few times, and cleans up the update folder.
    /// Leaves a folder whose failed update could not be undone as it is.
    /// </summary>
    public static void Commit(string folder)
    {
        try
        {
            string pending = PendingMarker(folder);
            // A foreign folder and one with nothing pending are left as they are.
            if (Foreign(Path.Combine(folder, FolderName)) || !File.Exists(pending))
                return;
            // OwedFolders is static, so this only covers put-backs that failed in the same
            // process.
            lock (OwedFolders)
                if (OwedFolders.Contains(Path.GetFullPath(folder)))
                    return;
            for (int attempt = 1; ; attempt++)
            {
                // started goes first on every try; the loop ends only once pending is gone.
                Try(() => File.Delete(StartedMarker(folder)));
                if (Try(() => File.Delete(pending)))
                    break;
                // When pending still stands after the last try, the method returns without
                // cleaning, and the next start finds it in place.
                if (attempt >= CommitTries)
                    return;
                Thread.Sleep(CommitPause);
            }
            CleanUp(folder);
        }
        catch (Exception)
        {
            // left for the next start
        }
    }

    /// <summary>
    /// The command line to start the program with after a failed update: the
    /// update's own arguments left out, --update-failed with the failed version
    /// added, and --resume where asked.
    /// </summary>
    public static IReadOnlyList<string> RelaunchArguments(IReadOnlyList<string> arguments, Version failed, bool resume)
    {
        List<string> result = [];
        for (int index = 0; index < arguments.Count; index++)
        {
            // Both flags carry a value, which index++ skips; --resume is dropped and added back
            // only when asked. E.g. ["--after-update", "2.3.1", "--resume", "x"] with failed 2.4.0
            // and resume false gives ["x", "--update-failed", "2.4.0"].
            if (arguments[index] is "--after-update" or "--update-failed")
                index++;
            else if (arguments[index] != "--resume")
                result.Add(arguments[index]);
        }
        result.AddRange(["--update-failed", failed.ToString(3)]);
        if (resume)
            result.Add("--resume");
        return result;
    }

    /// <summary>A file an earlier update left in the update folder, or null.</summary>
    private string? Leftover()
    {
        if (!Directory.Exists(_update))
            return null;
        // Part files are looked for only at the top; new and old are searched all the way down;
        // trash is not searched, so files parked there never block an update.
        return Directory.EnumerateFiles(_update, "*.part")
            .Concat(new[] { New, Old }.Where(Directory.Exists).SelectMany(Files))
            .FirstOrDefault();
    }

    /// <summary>
    /// Deletes the update folder of the program's folder, as far as it can; a
    /// file that cannot be deleted is moved into its trash folder.
    /// </summary>
    public static void CleanUp(string folder)
    {
        string update = Path.Combine(folder, FolderName);
        // The trailing separator makes the prefix test below match only files inside trash.
        string trash = Path.Combine(update, "trash") + Path.DirectorySeparatorChar;
        try
        {
            if (!Directory.Exists(update) || Foreign(update))
                return;
            foreach (string file in Files(update).ToList())
                if (!Try(() =>
                    {
                        // Clearing the attributes lets a read-only file be deleted.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    })
                    && !file.StartsWith(trash, StringComparison.OrdinalIgnoreCase))
                    Try(() =>
                    {
                        Directory.CreateDirectory(trash);
                        File.Move(file, Path.Combine(trash, $"{Guid.NewGuid():N}-{Path.GetFileName(file)}"));
                    });
            // Longest paths first, so a child folder is removed before its parent; a folder still
            // holding files is left.
            foreach (string directory in Directory.EnumerateDirectories(update, "*", Within).OrderByDescending(directory => directory.Length).ToList())
                Try(() => Directory.Delete(directory));
            Try(() => Directory.Delete(update));
        }
        catch (Exception)
        {
            // cleaned up again at a later start
        }
    }

    /// <summary>
    /// Only I/O and access errors count as a failed try; any other exception propagates to the
    /// caller.
    /// </summary>
    private static bool Try(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static Version? FileVersion(string path)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        if (info.FileVersion is not null)
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
        return null;
    }

    internal static IUpdateProcess StartProcess(string exe, IReadOnlyList<string> arguments)
    {
        // ArgumentList needs UseShellExecute false and passes each entry as one argument, spaces
        // and all; the working folder is the exe's own.
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        foreach (string argument in arguments)
            info.ArgumentList.Add(argument);
        // A null from Process.Start becomes an IOException, which SwapAndHandOver reports as the
        // start failing.
        return new StartedProcess(Process.Start(info) ?? throw new IOException(Path.GetFileName(exe) + " did not start."));
    }

    private sealed class StartedProcess(Process process) : IUpdateProcess, IDisposable
    {
        public bool WaitForExit(TimeSpan wait) => process.WaitForExit(wait);

        public void Kill()
        {
            try
            {
                // The whole tree is stopped, then waited on for up to 5 s so its files are let go
                // before the put-back.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(TimeSpan.FromSeconds(5));
            }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception or NotSupportedException or AggregateException)
            {
                // the process has already gone, or cannot be stopped
            }
        }

        public void Dispose() => process.Dispose();
    }
}
