/*
 * Picks the SDR lane folder that holds the fixed-frequency recovery checkpoint, then creates an
 * empty checkpoint there or deletes it according to the recovery setting.
 */
using System.Linq;

namespace CYDELIN.Feeder.Core;

// The fixed recovery file belongs with the one SDR lane tuned to its frequency.
// Replay is never eligible.
public static class Channel3Recovery
{
  public const string FileName = "channel3-recovery.json";
  public const long FrequencyHz = 896_987_500;
  public const string EmptyCheckpoint = /*lang=json,strict*/ """{"schema":"cydelin-history-store-v1","frequency_hz":896987500,"saved_utc_ms":1,"saved_utc":"1970-01-01T00:00:00.001Z","entries":[]}""";

  public static string LaneFolder(CydelinFeederConfig cfg)
  {
    // A custom frequency yields a lane only when it equals FrequencyHz. Otherwise the first
    // configured in-range channel tuned to that frequency is used, and the 0 from FirstOrDefault
    // means no lane.
    if (cfg.SdrFrequencyHz is { } custom)
      return custom == FrequencyHz ? $"sdr-custom-{custom}" : null;
    var count = SdrSettings.ChannelCount(cfg.SdrSide);
    var channel = cfg.SdrChannels.FirstOrDefault(c =>
      c >= 1 && c <= count && SdrSettings.FrequencyHz(cfg.SdrSide, c) == FrequencyHz);
    return channel == 0 ? null : $"sdr-{SdrSettings.DecoderSide(cfg.SdrSide)}-{channel}";
  }

  // Only live SDR with IQ decoding and a lane on the fixed frequency is
  // eligible. With the recovery on, an empty checkpoint is created if none
  // exists; with it off, the file is removed.
  public static void Prepare(CydelinFeederConfig cfg, string dataFolder)
  {
    var folder = cfg is not null && cfg.Source == SourceKind.Sdr && cfg.SdrIqDecoding && !cfg.IsReplay
      ? LaneFolder(cfg) : null;
    // Ineligible configurations return here, so no checkpoint is created or deleted for them.
    if (folder is null) return;
    var path = System.IO.Path.Combine(dataFolder, folder, FileName);
    if (!cfg.SdrChannel3Recovery)
    {
      if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
      return;
    }
    if (System.IO.File.Exists(path)) return;
    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
    // Writing a temporary file and then moving it means the checkpoint never appears half-written.
    // If the move fails because the file appeared meanwhile, the existing file is kept and the
    // temporary file is removed.
    var temporary = path + ".tmp";
    System.IO.File.WriteAllText(temporary, EmptyCheckpoint);
    try { System.IO.File.Move(temporary, path); }
    catch (System.IO.IOException) when (System.IO.File.Exists(path)) { System.IO.File.Delete(temporary); }
  }
}
