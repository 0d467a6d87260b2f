/*
 * Appends UTF-8 lines to one log file per UTC day and switches files when a line's day differs
 * from the day of the open file. On each switch, and hourly after a failed prune, it prunes older
 * dated files down to a fixed number of days. All state sits behind one lock. Failures never reach
 * the caller; they show through Error until a later success clears them.
 */
namespace CYDELIN.Feeder.Core;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

// Each UTF-8 line goes to the file of the UTC day of its timestamp.
// The day's file is opened when needed and older days are pruned.
public sealed class DailyFile : System.IDisposable
{
  const string DateFormat = "yyyyMMdd";

  // Once there is an error, older files can survive. Retry at least hourly.
  public static readonly System.TimeSpan PruneRetry = System.TimeSpan.FromHours(1);
  readonly string _folder;
  readonly string _prefix;
  readonly string _extension;
  readonly int _keepDays;
  readonly System.TimeProvider _time;
  readonly Regex _name; // PathFor(day) name, also under the former prefix.
  readonly object _gate = new();

  // Tests replace only the destination. Production remains one day file.
  internal System.Func<string, System.IO.Stream> Open { get; init; } =
    path => new System.IO.FileStream(path, System.IO.FileMode.Append, System.IO.FileAccess.Write,
      System.IO.FileShare.Read, 0);

  System.IO.Stream _stream;
  System.DateOnly _day;
  System.DateTimeOffset _pruned;
  bool _disposed;
  string _writeError, _pruneError;

  public DailyFile(string folder, string prefix, string extension, int keepDays,
    System.TimeProvider time = null, string formerPrefix = null)
  {
    _folder = folder; _prefix = prefix; _extension = extension; _keepDays = keepDays; _time = time ?? System.TimeProvider.System;
    // With a former prefix the pattern accepts either name, so pruning also removes days written
    // under the old prefix, while new files always use the current one.
    var names = formerPrefix == null
      ? Regex.Escape(prefix) : $"(?:{Regex.Escape(prefix)}|{Regex.Escape(formerPrefix)})";
    _name = new Regex($@"^{names}-(\d{{8}})\.{Regex.Escape(extension)}$");
  }

  // The latest write or prune failure, if any.
  public string Error { get { lock (_gate) return _writeError ?? _pruneError; } }

  public string PathFor(System.DateOnly day) => System.IO.Path.Combine(_folder, $"{_prefix}-{day.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture)}.{_extension}");

  public void WriteLine(string line)
  {
    WriteLine(_ => line);
  }

  public void WriteLine(System.Func<System.DateTimeOffset, string> line)
  { WriteLine(null, line); }

  // A late entry passes its own timestamp, so it lands in the file of its
  // UTC day rather than the current one.
  public void WriteLine(System.DateTimeOffset? utc, System.Func<System.DateTimeOffset, string> line)
  {
    lock (_gate)
    {
      try
      {
        var now = utc ?? _time.GetUtcNow(); var today = System.DateOnly.FromDateTime(now.UtcDateTime);
        // A late entry for another day also counts as a switch. It closes the current file, opens
        // that day's file and prunes relative to that day, and the next current entry switches
        // back.
        if (_stream == null || today != _day)
        {
          // A long UTC-day jump cannot keep writing yesterday's name or age.
          CloseStream(); System.IO.Directory.CreateDirectory(_folder); Prune(today, now);
          _stream = Open(PathFor(today)); _day = today;
        }
        else if (_pruneError != null && now - _pruned >= PruneRetry)
          Prune(today, now);
        // The stream is opened without a buffer, so each whole line with its newline reaches the
        // file in one write.
        _stream.Write(System.Text.Encoding.UTF8.GetBytes(line(now) + "\n"));
        Interlocked.Exchange(ref _writeError, null);
      }
      catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException)
      {
        // A failure drops the stream, so the next line reopens the file and tries again; the error
        // stays until a write succeeds.
        Interlocked.Exchange(ref _writeError, $"{_prefix} files in {_folder}: {error.Message}");
        CloseStream();
      }
      finally
      {
        // A session has no cleanup phase of its own for one of these logs:
        // a disposal that beats an in-flight record closes the file now
        // rather than leaking it for the life of the application.
        if (_disposed)
          CloseStream();
      }
    }
  }

  // Delete exact prefix/date files outside today's UTC retention. A
  // failure stays visible.
  void Prune(System.DateOnly today, System.DateTimeOffset now)
  {
    // The retry clock starts at this attempt, and the old error is cleared so that only this
    // pass's failures remain.
    _pruned = now; Interlocked.Exchange(ref _pruneError, null);
    try
    {
      var files = new System.Collections.Generic.List<(System.DateOnly, string)>();
      foreach (var file in System.IO.Directory.EnumerateFiles(_folder))
      {
        var match = _name.Match(System.IO.Path.GetFileName(file));
        if (match.Success && System.DateOnly.TryParseExact(match.Groups[1].Value, DateFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day)
          && day < today) files.Add((day, file));
      }
      // Only days before today are candidates and today always stays, so the newest keepDays − 1
      // earlier days are kept. With keepDays 3 and files from one, two and five days ago, the
      // five-day-old file is deleted. Distinct matters because both prefixes can share a day.
      var kept = files.Select(file => file.Item1).Distinct().OrderDescending().Take(_keepDays - 1).ToHashSet();
      foreach (var (fileDay, file) in files)
        if (!kept.Contains(fileDay))
          try { System.IO.File.Delete(file); }
          catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException)
          { Interlocked.Exchange(ref _pruneError, $"{_prefix} files in {_folder}: could not delete {System.IO.Path.GetFileName(file)}: {error.Message}"); }
    }
    catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException)
    { Interlocked.Exchange(ref _pruneError, $"{_prefix} files in {_folder}: could not list them: {error.Message}"); }
  }

  void CloseStream()
  {
    // The field is cleared before disposing, so a failed close still leaves no stream, and the
    // close error is dropped.
    var current = _stream; _stream = null;
    try { current?.Dispose(); }
    catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException)
    { }
  }

  public void Dispose()
  {
    lock (_gate) { _disposed = true; CloseStream(); }
  }
}
