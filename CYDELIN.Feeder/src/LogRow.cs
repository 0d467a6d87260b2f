/*
 * One line of the Log tab: the time it was logged and its text. A class, not a record, because the
 * log finds its rows by identity (IndexOf, ScrollIntoView), and two lines logged in the same second
 * with the same text are still two rows.
 */
namespace CYDELIN.Feeder;

public sealed class LogRow(string time, string text)
{
    /// <summary>The local time the line was logged, as HH:mm:ss.</summary>
    public string Time { get; } = time;

    public string Text { get; } = text;
}
