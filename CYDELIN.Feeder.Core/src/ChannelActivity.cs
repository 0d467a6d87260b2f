/*
 * Keeps, under one lock, a frame count and last-heard time per channel number, plus one slot for
 * traffic without a number. Static helpers turn such a count into a reception state, a tooltip and
 * a status text for the display. Clear starts a new session. Records are immutable and are
 * replaced, never changed, so a record returned by Of stays consistent without the lock.
 */
using System.Collections.Generic;

namespace CYDELIN.Feeder.Core;

public sealed record ChannelCount(int? Channel, long Frames, System.DateTimeOffset LastHeard);

// Counts the traffic of the current capture session per active channel.
public sealed class ChannelActivity
{
  readonly object _gate = new();
  readonly System.Collections.Generic.Dictionary<int, ChannelCount> _channels = new();
  ChannelCount _unnumbered;

  // The window within which a channel counts as currently receiving.
  public static readonly System.TimeSpan ActiveWindow = System.TimeSpan.FromMinutes(5);

  public void Clear()
  {
    lock (_gate) { _channels.Clear(); _unnumbered = null; }
  }

  /// <summary>
  /// Every call adds one frame, even when its time is older than the last time heard.
  /// </summary>
  public void Count(int? channel, System.DateTimeOffset now)
  {
    lock (_gate)
    {
      // Count the current value before storing the replacement.
      var old = channel is { } number ? _channels.GetValueOrDefault(number) : _unnumbered;
      // A delayed sample must never rewind an already heard channel.
      var updated = new ChannelCount(channel, (old?.Frames ?? 0) + 1,
        old is null || now > old.LastHeard ? now : old.LastHeard);
      if (channel is { } index)
        _channels[index] = updated;
      else
        _unnumbered = updated;
    }
  }

  // Channel whose total is counted. Numberless traffic has no channel.
  public ChannelCount Of(int? channel)
  {
    lock (_gate) return channel is { } number ? _channels.GetValueOrDefault(number) : _unnumbered;
  }

  // A channel heard within the last five minutes is reported as currently
  // receiving; one heard since the start but now silent is reported as quiet.
  public static Reception State(ChannelCount count, System.DateTimeOffset now) => count is null || count.Frames <= 0
    ? Reception.Never : now - count.LastHeard <= ActiveWindow ? Reception.Active : Reception.Quiet;

  // Count and last event time to a channel's indicator.
  // Without traffic there is no count: the tip says why.
  public static string Tip(ChannelCount count, System.DateTimeOffset now)
  {
    if (count is null || count.Frames <= 0) return "No traffic since Start.";
    var since = now - count.LastHeard;
    // Exactly five minutes still counts as receiving. For 3 frames last heard 90 s ago, the tip
    // reads "Receiving: 3 frames since Start, the latest 1 min ago."
    var head = since <= ActiveWindow ? "Receiving: " : "Quiet: ";
    return $"{head}{count.Frames:N0} frame{(count.Frames == 1 ? "" : "s")} since Start, the latest {Ago(since)} ago.";
  }

  // The state text for a channel: when the channel was last heard, or why
  // it has not been heard. Times are shown in the given zone.
  public static string Status(Reception state, System.DateTimeOffset? lastHeard, System.DateTimeOffset now,
    System.TimeZoneInfo zone)
  {
    if (state == Reception.Active) return "Currently receiving";
    if (state == Reception.Never) return "Never received";
    // A quiet state without a known time has no time to show.
    if (lastHeard is not { } at) return "Not receiving";
    var local = System.TimeZoneInfo.ConvertTime(at, zone);
    // Another day names itself; the same day needs no date.
    var format = local.Date == System.TimeZoneInfo.ConvertTime(now, zone).Date ? "HH:mm:ss" : "yyyy-MM-dd HH:mm";
    return "Last received " + local.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// A last-heard time later than now gives a negative span, so the seconds are clamped at 0.
  /// Beyond an hour the minutes are kept as a remainder, so 185 minutes reads "3 h 5 min".
  /// </summary>
  static string Ago(System.TimeSpan span) => span < System.TimeSpan.FromMinutes(1) ? $"{System.Math.Max(0, (int)span.TotalSeconds)} s"
    : span < System.TimeSpan.FromHours(1) ? $"{(int)span.TotalMinutes} min" : $"{(int)span.TotalHours} h {span.Minutes} min";
}
