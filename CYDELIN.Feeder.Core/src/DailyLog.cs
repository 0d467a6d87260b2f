/*
 * Builds timestamped text lines for a log file handled by DailyFile, which picks the file and
 * supplies the time for each write. Every physical line of a message gets its own timestamp
 * prefix.
 */
using System.Globalization;
using System.IO;

namespace CYDELIN.Feeder.Core;

/// <summary>Keep 14 days.</summary>
public sealed class DailyLog : IDisposable
{
    public const int KeepDays = 14;
    private const string Prefix = "atcsfeeder";
    private const string PitchPrefix = "atcspitch";
    private readonly DailyFile _file;

    public DailyLog(string folder, TimeProvider? time = null) =>
        _file = new DailyFile(folder, Prefix, "log", KeepDays, time, PitchPrefix);

    /// <summary>
    /// Lets the caller supply how a path is opened as a Stream, replacing DailyFile's default Open.
    /// </summary>
    internal DailyLog(string folder, TimeProvider time, System.Func<string, Stream> open) =>
        _file = new DailyFile(folder, Prefix, "log", KeepDays, time, PitchPrefix) { Open = open };

    public string? Error => _file.Error;

    public void Write(string line) => Write(null, line);

    public void Write(DateTimeOffset? utc, string line) => _file.WriteLine(utc, now =>
    {
        var stamp = now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'  ", CultureInfo.InvariantCulture);

        // A message "a\r\nb" becomes "<stamp>a\n<stamp>b", so every line begins with a stamp and
        // all line-ending styles become "\n".
        return stamp + line.ReplaceLineEndings("\n" + stamp);
    });

    public void Dispose() => _file.Dispose();
}
