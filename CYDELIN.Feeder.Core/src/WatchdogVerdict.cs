namespace CYDELIN.Feeder.Core;

/// <summary>One verdict for one observation: <see cref="Ok"/>, or <i>which</i> kind of dead.</summary>
public enum WatchdogVerdict
{
    /// <summary>Fed and advancing.</summary>
    Ok,

    /// <summary>
    /// <c>aoe_web</c> has printed no status line for <see cref="DecoderWatchdog.Limit"/>.
    /// </summary>
    NoStatus,

    /// <summary>
    /// Lines are still arriving but the sample counter has not advanced for
    /// <see cref="DecoderWatchdog.Limit"/>.
    /// </summary>
    Stalled,

    /// <summary>
    /// An IQ lane's input ran ahead while its processed count has not moved for
    /// <see cref="DecoderWatchdog.IqLimit"/>.
    /// </summary>
    IqStalled,
}
