namespace CYDELIN.Feeder.Core;

/// <summary>
/// One monitored place as a report line: its text, the matching tip, whether it is parked,
/// and its key and reception where there is one (<see cref="Key"/> and <see cref="Reception"/>).
/// </summary>
public sealed record MonitoredItem(string Text, string Tooltip, bool Parked, string Key = "", Reception? Reception = null)
{
    /// <summary>
    /// Its reception is active. False where there is no reception.
    /// </summary>
    public bool Active => Reception == Core.Reception.Active;

    /// <summary>
    /// Its reception is quiet. False where there is no reception.
    /// </summary>
    public bool Quiet => Reception == Core.Reception.Quiet;

    /// <summary>
    /// It has never received. False where there is no reception.
    /// </summary>
    public bool Never => Reception == Core.Reception.Never;
}
