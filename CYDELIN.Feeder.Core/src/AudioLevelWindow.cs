/*
 * Parses one JSON audio-level measurement into an AudioLevelWindow and rejects it unless its
 * header, sample counts and levels fit together. Read checks a fixed header first and then the
 * counts. It then checks the levels in one of three cases: an empty interval, a silent interval
 * without levels, or a measured interval whose peak, RMS and DC must be reachable given the rail
 * and clipped counts.
 */
namespace CYDELIN.Feeder.Core;

public sealed record AudioLevelWindow(long StartSample, long EndSample, long Samples, double? InputPeakDbfs, double? InputRmsDbfs, double? InputDc, long InputRailSamples, long ConversionClippedSamples)
{
  internal static AudioLevelWindow Read(System.Text.Json.JsonElement value)
  {
    System.Text.Json.JsonElement Field(string name)
    {
      if (value.ValueKind != System.Text.Json.JsonValueKind.Object || !value.TryGetProperty(name, out var field))
        throw new System.FormatException("missing audio " + name);
      return field;
    }
    long Count(string name)
    {
      var field = Field(name); return field.ValueKind == System.Text.Json.JsonValueKind.Number && field.TryGetInt64(out var count) && count >= 0
        ? count : throw new System.FormatException("invalid audio " + name);
    }
    double? Number(string name)
    {
      var field = Field(name); if (field.ValueKind == System.Text.Json.JsonValueKind.Null) return null;
      return field.ValueKind == System.Text.Json.JsonValueKind.Number && field.TryGetDouble(out var number) && double.IsFinite(number)
        ? number : throw new System.FormatException("invalid audio " + name);
    }
    // The header must be version 1, 16-bit little-endian mono PCM at 44,100 Hz with a conversion
    // gain of exactly 2.0; any other header fails before the counts are read.
    if (Count("v") != 1 || Field("format").ValueKind != System.Text.Json.JsonValueKind.String
      || Field("format").GetString() is not "pcm_s16le_mono" || Count("sample_rate") != 44_100
      || Number("conversion_gain") is not 2.0)
      throw new System.FormatException("unsupported audio measurement format");
    var start = Count("start_sample"); var end = Count("end_sample"); var samples = Count("samples");
    var peak = Number("input_peak_dbfs"); var rms = Number("input_rms_dbfs"); var dc = Number("input_dc");
    var rails = Count("input_rail_samples"); var clipped = Count("conversion_clipped_samples");
    // Rail samples are a subset of the clipped samples, which are a subset of the interval: for
    // start 100 and end 150, samples must be 50 and 0 ≤ rails ≤ clipped ≤ 50.
    if (end < start || end - start != samples || rails > clipped || clipped > samples)
      throw new System.FormatException("inconsistent audio sample counts");
    if (samples == 0)
    {
      if (peak is not null || rms is not null || dc is not null) throw new System.FormatException("empty audio interval has levels");
    }
    else if (peak is null || rms is null)
    {
      // Only a fully silent interval without clipping may lack levels.
      if (peak is not null || rms is not null || dc != 0 || clipped != 0)
        throw new System.FormatException("inconsistent silent audio interval");
    }
    else
    {
      // In dBFS, the peak lies between one 16-bit step (about −90.3) and 0, and the RMS cannot
      // exceed the peak. The RMS also cannot fall below one peak sample among zeros, so a peak of
      // −6 over 100 samples allows an RMS down to −26. |DC| cannot exceed the RMS amplitude, rail
      // samples need a peak near full scale, and clipped samples need a peak of at least −6.02.
      if (peak.Value > 0 || rms.Value > peak.Value + 1e-9 || dc is null || System.Math.Abs(dc.Value) > 1
        || System.Math.Abs(dc.Value) > System.Math.Pow(10, rms.Value / 20) + 1e-9
        || peak.Value < 20 * System.Math.Log10(1.0 / 32_768.0) - 1e-9
        || rms.Value < peak.Value - 10 * System.Math.Log10(samples) - 1e-9
        || (rails > 0 && peak.Value < 20 * System.Math.Log10(32_767.0 / 32_768.0) - 1e-9)
        || (clipped > 0 && peak.Value < 20 * System.Math.Log10(0.5) - 1e-9))
        throw new System.FormatException("inconsistent audio levels");
      // The peak and the energy must be reachable with the counted rail and clipped samples.
      const double fullScale = 32_767.0 / 32_768.0;
      var amplitude = System.Math.Pow(10, peak.Value / 20); var power = System.Math.Pow(10, rms.Value / 10);
      var railShare = (double)rails / samples; var clippedShare = (double)(clipped - rails) / samples;
      var restShare = (double)(samples - clipped) / samples;
      // Each rail sample adds between fullScale² and 1 to the mean power, each other clipped
      // sample adds between 0.25 and fullScale², and each unclipped sample adds between 0 and
      // 0.25. With 4 samples, 1 rail and 2 clipped, the power must lie between about 0.3125 and
      // 0.625, an RMS of about −5.05 to −2.04 dBFS.
      var lowest = railShare * fullScale * fullScale + clippedShare * 0.25;
      var highest = railShare + clippedShare * fullScale * fullScale + restShare * 0.25;
      // Without rail samples the peak cannot exceed full scale, and without clipped samples it
      // cannot exceed half scale.
      if ((rails == 0 && amplitude > fullScale + 1e-12) || (clipped == 0 && amplitude > 0.5 + 1e-12)
        || power < lowest - 1e-12 || power > highest + 1e-12)
        throw new System.FormatException("audio counts cannot explain peak or energy");
    }
    return new(start, end, samples, peak, rms, dc, rails, clipped);
  }
}
