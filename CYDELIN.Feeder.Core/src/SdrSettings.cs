/*
 * Checks the text a user enters for frequency, PPM, gain and related boxes, and writes the values
 * to an CydelinFeederConfig only when every check passes. It turns the stored gain settings into
 * receiver arguments for each radio model. It decides, in a fixed order, whether a gain trial may
 * run and which gain steps it may move to. It also maps each side and channel to a frequency in
 * hertz. TryGain is the shared rule for RTL-SDR gain: input, argument building and trial checks
 * all snap a value to the nearest entry of GainSteps through it.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CYDELIN.Feeder.Core;

/// <summary>
/// The SDR settings, how they are checked, and the receiver arguments they become.
/// </summary>
public static class SdrSettings
{
    /// <summary>The channel count of the A-block sides.</summary>
    public const int MaxChannel = 10;
    /// <summary>
    /// Sorted ascending with 0.0 first. TryGain's nearest-step search and Neighbours' lower and
    /// higher lookup both rely on this order, and Neighbours skips the 0.0 entry.
    /// </summary>
    public static readonly IReadOnlyList<decimal> GainSteps =
    [
        0.0m, 0.9m, 1.4m, 2.7m, 3.7m, 7.7m, 8.7m, 12.5m, 14.4m, 15.7m, 16.6m, 19.7m,
        20.7m, 22.9m, 25.4m, 28.0m, 29.7m, 32.8m, 33.8m, 36.4m, 37.2m, 38.6m, 40.2m,
        42.1m, 43.4m, 43.9m, 44.5m, 48.0m, 49.6m
    ];

    /// <summary>
    /// The Gain box's choices: Auto, then every gain step.
    /// </summary>
    public static readonly IReadOnlyList<GainChoice> GainChoices = [.. new[] { new GainChoice("auto", "Auto") }
        .Concat(GainSteps.Select(step => new GainChoice(
            step.ToString("0.#", CultureInfo.InvariantCulture),
            step.ToString("0.0", CultureInfo.InvariantCulture) + " dB")))];

    /// <summary>The radio list's labels.</summary>
    public static readonly IReadOnlyList<string> RadioLabels = ["RTL-SDR", "AirSpy (Experimental)", "HydraSDR (Experimental)", "SDRplay (Experimental)"];

    /// <summary>The whole gain steps of AirSpy and HydraSDR, 0 to 21, after Auto.</summary>
    public static readonly IReadOnlyList<GainChoice> StepChoices =
        [new GainChoice("auto", "Auto"), .. Enumerable.Range(0, 22).Select(step => new GainChoice(step.ToString(CultureInfo.InvariantCulture), step.ToString(CultureInfo.InvariantCulture)))];

    /// <summary>SDRplay's LNA states, 0 to 27.</summary>
    public static readonly IReadOnlyList<GainChoice> LnaStateChoices =
        Enumerable.Range(0, 28).Select(s => new GainChoice(s.ToString(CultureInfo.InvariantCulture), s.ToString(CultureInfo.InvariantCulture))).ToList();

    /// <summary>SDRplay's IF gain reduction, 20 to 59 dB, after Auto.</summary>
    public static readonly IReadOnlyList<GainChoice> IfGainReductionChoices =
        [new GainChoice("auto", "Auto"), .. Enumerable.Range(20, 40).Select(db => new GainChoice(db.ToString(CultureInfo.InvariantCulture), db.ToString(CultureInfo.InvariantCulture) + " dB"))];

    /// <summary>
    /// Read the frequency, the IQ center and the IQ replay file together, and the
    /// PPM and gain boxes when no replay file is given. Nothing is applied unless
    /// the values are good.
    /// </summary>
    public static bool TryApplyInput(CydelinFeederConfig cfg, string ppm, string gain,
        string frequency, string center, string? file, out IReadOnlyList<string> errors)
    {
        // Every problem is gathered before anything is written, so a bad frequency leaves the
        // whole config untouched, including PPM and gain.
        List<string> problems = [];
        string filePath = file?.Trim() ?? "";
        // Starts from the stored IQ center, so with no replay file the old center is written back
        // unchanged.
        long? centerHz = cfg.SdrIqCenterHz;

        if (!TryFrequency(frequency, out var tunedHz))
            problems.Add("Frequency must be blank or a complete MHz value from 24 to 1700, with at most six decimal places.");
        // The IQ center is read only for a replay. Here a failed read also sets the value to null.
        if (filePath.Length > 0 && !TryFrequency(center, out centerHz))
            problems.Add("IQ center must be a complete MHz value from 24 to 1700, with at most six decimal places.");
        // A blank box passes TryFrequency as null, so a replay with either box blank is refused
        // here.
        if (filePath.Length > 0 && (tunedHz == null || centerHz == null))
            problems.Add("IQ replay needs both Frequency and IQ center.");

        if (problems.Count > 0)
        {
            errors = problems;
            return false;
        }
        // PPM and gain are read only for a live source. If they fail, their own errors are
        // returned and no frequency is stored.
        if (filePath.Length == 0 && !TryApply(cfg, ppm, gain, out errors))
            return false;

        cfg.SdrFrequencyHz = tunedHz;
        cfg.SdrIqCenterHz = centerHz;
        cfg.SdrIqWavFile = filePath;
        errors = [];
        return true;
    }

    /// <summary>
    /// A blank entry is valid and means "not set" (null). Otherwise the text must be plain MHz with
    /// no sign or exponent.
    /// </summary>
    public static bool TryFrequency(string? text, out long? hz)
    {
        hz = null;
        string number = text?.Trim() ?? "";
        if (number.Length == 0) return true;
        decimal mhz;
        // The regex limits the value to six decimal places, so multiplying by one million always
        // gives a whole number of hertz. For example, 935.0125 becomes 935012500.
        if (!Regex.IsMatch(number, @"\A[0-9]+(?:\.[0-9]{1,6})?\z") ||
            !decimal.TryParse(number, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out mhz) ||
            mhz is < 24 or > 1700) return false;
        hz = (long)(mhz * 1_000_000m);
        return true;
    }

    /// <summary>
    /// Read the PPM box and the gain box into the settings they stand for. Nothing
    /// is applied unless the PPM value is good, and for RTL-SDR the gain as well.
    /// </summary>
    public static bool TryApply(CydelinFeederConfig cfg, string? ppmText, string? gainText, out IReadOnlyList<string> errors)
    {
        List<string> problems = [];

        // A leading sign is allowed, so "+5" and "-100" pass. A null box fails the parse.
        bool ppmOk = int.TryParse(ppmText?.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int ppm) && ppm is >= -100 and <= 100;
        if (!ppmOk) problems.Add("PPM Correction must be a whole number from -100 to 100.");

        string trimmedGain = gainText?.Trim() ?? "";
        // The regex refuses signs and exponents before TryGain sees the text, so "-0" is refused
        // here even though TryGain would accept it.
        bool gainTextOk = string.Equals(trimmedGain, "auto", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(trimmedGain, @"\A[0-9]+(?:\.[0-9]+)?\z");
        string gain = "";
        bool gainOk = gainTextOk && TryGain(trimmedGain, out gain);
        // Only RTL-SDR needs a readable gain. For other radios a bad gain is ignored and the old
        // SdrGain is kept.
        if (!gainOk && cfg.SdrRadio == SdrRadio.RtlSdr) problems.Add("Choose the Gain from the list.");

        errors = problems;
        if (problems.Count > 0) return false;
        cfg.SdrPpm = ppm;
        if (gainOk) cfg.SdrGain = gain;
        return true;
    }

    /// <summary>
    /// Any value outside the four defined radios throws.
    /// </summary>
    public static string RadioKey(SdrRadio radio) => radio switch
    {
        SdrRadio.RtlSdr => "rtlsdr",
        SdrRadio.AirSpy => "airspy",
        SdrRadio.HydraSdr => "hydrasdr",
        SdrRadio.SdrPlay => "sdrplay",
        _ => throw new ArgumentOutOfRangeException(nameof(radio)),
    };

    /// <summary>
    /// What a listing that found no SDR says, naming the radio of <paramref name="radioKey"/>;
    /// null means RTL-SDR, as <see cref="ListingRadio(SdrRadio)"/> gives it.
    /// </summary>
    public static string NoneListedMessage(string? radioKey) => radioKey switch
    {
        "airspy" => "No AirSpy found. Connect it, then refresh.",
        "hydrasdr" => "No HydraSDR found. Connect it, then refresh.",
        "sdrplay" => "No SDRplay found. Connect it, then refresh.",
        _ => "No RTL-SDR found. Connect it, then refresh.",
    };

    /// <summary>
    /// The radio key for a listing, or null for RTL-SDR and for an unknown radio.
    /// </summary>
    public static string? ListingRadio(SdrRadio radio) =>
        radio != SdrRadio.RtlSdr && Enum.IsDefined(radio) ? RadioKey(radio) : null;

    /// <summary>
    /// Only an SDR source gets a radio key.
    /// </summary>
    public static string? ListingRadio(SourceKind source, SdrRadio radio) =>
        source == SourceKind.Sdr ? ListingRadio(radio) : null;

    /// <summary>One receiver's serial matching rule: numeric for AirSpy and HydraSDR when
    /// both serials read as hex, otherwise case-insensitive text as for SDRplay, and exact
    /// text for other radios.</summary>
    public static bool SameSerial(string radioKey, string a, string b) => radioKey switch
    {
        "airspy" or "hydrasdr" when Hex(a) is { } x && Hex(b) is { } y => x == y,
        "airspy" or "hydrasdr" or "sdrplay" => SameIgnoringAsciiCase(a.Trim(), b.Trim()),
        _ => a == b,
    };

    /// <summary>
    /// Strips one 0x or 0X prefix. Empty text, or more than 16 hex digits, fails the parse and
    /// gives null, and SameSerial then falls back to text comparison. For example, "0x00ab" and
    /// "AB" both read as 171 and match.
    /// </summary>
    private static ulong? Hex(string serial)
    {
        string s = serial.Trim();
        if (s.StartsWith("0x", StringComparison.Ordinal) || s.StartsWith("0X", StringComparison.Ordinal)) s = s[2..];
        return s.All(char.IsAsciiHexDigit) && ulong.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>
    /// Only ASCII letters fold case. Any other character must match exactly, and lengths must be
    /// equal.
    /// </summary>
    private static bool SameIgnoringAsciiCase(string a, string b) =>
        a.Length == b.Length && a.Zip(b).All(p => p.First == p.Second ||
            (char.IsAsciiLetter(p.First) && char.IsAsciiLetter(p.Second) && char.ToLowerInvariant(p.First) == char.ToLowerInvariant(p.Second)));

    public static bool TryGainStep(string? value, out string normalized) => TryWholeOrAuto(value, 0, 21, out normalized);
    public static bool TryIfGainReduction(string? value, out string normalized) => TryWholeOrAuto(value, 20, 59, out normalized);

    /// <summary>
    /// Accepts Auto in any case, or one or two digits within the inclusive range. "07" becomes "7",
    /// and "007" is refused.
    /// </summary>
    private static bool TryWholeOrAuto(string? value, int low, int high, out string normalized)
    {
        string text = value?.Trim() ?? "";
        normalized = "";
        if (string.Equals(text, "auto", StringComparison.OrdinalIgnoreCase)) { normalized = "auto"; return true; }
        if (!Regex.IsMatch(text, @"\A[0-9]{1,2}\z") || !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n < low || n > high) return false;
        normalized = n.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>The receiver's gain arguments for the chosen radio.</summary>
    public static IReadOnlyList<string> GainArguments(CydelinFeederConfig cfg) => cfg.SdrRadio switch
    {
        SdrRadio.RtlSdr when TryGain(cfg.SdrGain, out var gain) => ["--gain", gain],
        SdrRadio.RtlSdr => throw new ArgumentException("Invalid SDR gain.", nameof(cfg)),
        SdrRadio.AirSpy or SdrRadio.HydraSdr when TryGainStep(cfg.SdrGainStep, out var step) => ["--gain", step],
        SdrRadio.AirSpy or SdrRadio.HydraSdr => throw new ArgumentException("Invalid SdrGainStep.", nameof(cfg)),
        SdrRadio.SdrPlay when cfg.SdrLnaState is >= 0 and <= 27 && TryIfGainReduction(cfg.SdrIfGainReduction, out var reduction) => 
            ["--lna-state", cfg.SdrLnaState.ToString(CultureInfo.InvariantCulture), "--if-gain-reduction", reduction],
        SdrRadio.SdrPlay => throw new ArgumentException("Invalid SDRplay gain.", nameof(cfg)),
        _ => throw new ArgumentException("Unknown SDR radio.", nameof(cfg)),
    };

    /// <summary>
    /// A blank box means off, and the keywords match in any case. A number from 4 to 20 is kept
    /// with at most three decimals, so "12.3456" becomes "12.346" and "4.50" becomes "4.5". A sign
    /// makes the parse fail.
    /// </summary>
    public static bool TryNoiseBlanker(string? value, out string normalized)
    {
        string text = value?.Trim() ?? "";
        normalized = text.Length == 0 ? "off" : text.ToLowerInvariant();
        if (normalized is "off" or "auto" or "count") return true;
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal threshold) || threshold is < 4 or > 20) return false;
        normalized = threshold.ToString("0.###", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Why the gain trial's tuning settings are not usable, or <c>null</c> when they are.
    /// </summary>
    public static string? GainTrialSettingsProblem(CydelinFeederConfig cfg)
    {
        // The checks run in order and only the first problem is reported.
        if (cfg.SdrTuneHours is < 48 or > 168)
            return "SdrTuneHours must be from 48 to 168";
        if (!TryTuneDirection(cfg.SdrTuneDirection, out var direction))
            return "SdrTuneDirection must be both, down or up";
        // NaN is allowed.
        if (!double.IsNaN(cfg.SdrTuneExposureLimit) &&
            cfg.SdrTuneExposureLimit is < 1.0 or > 4.0)
            return "SdrTuneExposureLimit must be from 1.0 to 4.0";
        if (!cfg.SiteRules)
            return "SiteRules must be on (a trial scores the senders the site memory knows)";
        // Only a valid manual gain is checked here, because an invalid gain is left for
        // GainTrialEligibility. For example, gain 49.6 with direction up has no higher step and
        // gives "49.6 dB has no neighbouring gain step up".
        if (TryGain(cfg.SdrGain, out var gain) && gain is not ("auto" or "0") &&
            Neighbours(decimal.Parse(gain, NumberStyles.Float, CultureInfo.InvariantCulture),
                       direction).Count == 0)
            return $"{decimal.Parse(gain, NumberStyles.Float, CultureInfo.InvariantCulture):0.0} dB has no neighbouring gain step {direction}";
        return null;
    }

    /// <summary>
    /// The trial's tuning direction, trimmed and lower-cased: both, down or up.
    /// </summary>
    public static bool TryTuneDirection(string? value, out string normalized)
    {
        // Null becomes empty text, which fails.
        normalized = value?.Trim().ToLowerInvariant() ?? "";
        return normalized is "both" or "down" or "up";
    }

    /// <summary>
    /// Reads a gain as Auto or as a value from 0 to 50 dB, and gives back the nearest
    /// gain step; a tie goes to the lower step.
    /// </summary>
    public static bool TryGain(string? value, out string normalized)
    {
        normalized = "";
        string? text = value?.Trim();
        if (string.Equals(text, "auto", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "auto";
            return true;
        }
        // Accepts a sign and a decimal point but no exponent. The value must lie from 0 to 50
        // inclusive.
        if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal gain) ||
            gain is < 0 or > 50) return false;
        // A minus sign is accepted only when every digit is zero, so "-0" reads as 0 dB.
        if (text!.StartsWith('-') && text.Any(c => c is >= '1' and <= '9')) return false;
        string[] parts = text.TrimStart('+', '-').Split('.');
        // Refuses any value written as 50 with a nonzero fraction, even when decimal parsing
        // rounds it to exactly 50.
        if (parts[0].TrimStart('0') == "50" && parts.Length == 2 && parts[1].Any(c => c != '0')) return false;
        // The (distance, step) key breaks ties toward the lower step. For example, 1.15 is 0.25
        // from both 0.9 and 1.4 and gives "0.9", and 10 gives "8.7". The "0.#" format makes 28.0
        // read "28" and 0.0 read "0", which is why callers test for "0".
        normalized = GainSteps.MinBy(step => (Math.Abs(step - gain), step))
            .ToString("0.#", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// The gain steps above 0 dB that sit on each side of <paramref name="baseDb"/>,
    /// the lower one first, as far as <paramref name="direction"/> allows.
    /// </summary>
    public static IReadOnlyList<decimal> Neighbours(decimal baseDb, string direction)
    {
        // Without 0 dB, the lowest step 0.9 has no lower neighbour. Asking for both sides of 0.9
        // gives only [1.4].
        var steps = GainSteps.Where(step => step > 0).ToList();
        // Needs an exact step value; 28 and 28.0 compare equal as decimals.
        var at = steps.IndexOf(baseDb);
        if (at < 0) throw new ArgumentOutOfRangeException(nameof(baseDb), baseDb,
            "The base must be a gain step above 0 dB.");
        // Reuses the parameter for the normalized direction, so "UP" behaves like "up".
        if (!TryTuneDirection(direction, out direction)) throw new ArgumentException(
            "The direction must be both, down or up.", nameof(direction));
        List<decimal> list = [];
        if (direction != "up" && at > 0) list.Add(steps[at - 1]);
        if (direction != "down" && at + 1 < steps.Count) list.Add(steps[at + 1]);
        return list;
    }

    /// <summary>
    /// Why a gain trial can't run with the configured source, or <c>null</c> when it
    /// can: it needs a live RTL-SDR dongle chosen by its serial, IQ + FM Fallback
    /// decoding, a manual gain above 0 dB, and neither Record Baseband nor an
    /// Archive Folder.
    /// </summary>
    public static string? GainTrialEligibility(CydelinFeederConfig cfg)
    {
        // The first unmet condition in this order is the reason returned.
        if (cfg.Source != SourceKind.Sdr || cfg.IsReplay)
            return "A gain trial needs a live SDR dongle.";
        if (cfg.SdrRadio != SdrRadio.RtlSdr)
            return "A gain trial needs an RTL-SDR dongle: it steps through the R82xx tuner's gains.";
        if (!cfg.SdrIqDecoding)
            return "A gain trial needs IQ + FM Fallback decoding.";
        if (string.IsNullOrWhiteSpace(cfg.SdrSerial))
            return "A gain trial needs the dongle chosen by its serial: an index can name another dongle after a restart.";
        if (!TryGain(cfg.SdrGain, out var gain) || gain is "auto" or "0")
            return "A gain trial needs a manual gain above 0 dB.";
        if (cfg.RecordBaseband)
            return "A gain trial does not run with Record Baseband on.";
        if (!string.IsNullOrWhiteSpace(cfg.ArchiveFolder))
            return "A gain trial does not run with an Archive Folder.";
        return null;
    }

    /// <summary>
    /// BCP and MCP have 6 channels and the A-block sides have MaxChannel. Any other side throws.
    /// </summary>
    public static int ChannelCount(SdrSide side) =>
        side is SdrSide.Bcp or SdrSide.Mcp ? 6 :
        side is SdrSide.ABlockBcp or SdrSide.ABlockMcp ? MaxChannel :
        throw new ArgumentOutOfRangeException(nameof(side));

    /// <summary>Decoder surface label for <paramref name="side"/>.</summary>
    public static string DecoderSide(SdrSide side) => side switch
    {
        SdrSide.Bcp => "bcp",
        SdrSide.Mcp => "mcp",
        SdrSide.ABlockBcp => "a-block-bcp",
        SdrSide.ABlockMcp => "a-block-mcp",
        _ => throw new ArgumentOutOfRangeException(nameof(side)),
    };

    /// <summary>
    /// The frequency of <paramref name="channel"/> on <paramref name="side"/>; the MCP
    /// sides sit 39 MHz below the BCP sides.
    /// </summary>
    public static long FrequencyHz(SdrSide side, int channel)
    {
        // Channels are numbered from 1.
        if (channel < 1 || channel > ChannelCount(side)) throw new ArgumentOutOfRangeException(nameof(channel));
        // A-block channels are 12.5 kHz apart, so A-block BCP channel 10 is 935125000. Other
        // channels 1–3 are 50 kHz apart, and channels 4–6 repeat that spacing 1 MHz higher. For
        // example, MCP channel 5 is 935887500 + 50000 + 1000000 − 39000000 = 897937500.
        long hz = side is SdrSide.ABlockBcp or SdrSide.ABlockMcp
            ? 935_012_500L + ((long)channel - 1) * 12_500
            : 935_887_500L + ((long)(channel - 1) % 3) * 50_000 + (channel <= 3 ? 0 : 1_000_000L);
        return side is SdrSide.Bcp or SdrSide.ABlockBcp ? hz : hz - 39_000_000L;
    }

    /// <summary>
    /// Multiplies as long so large inputs don't overflow int. For example, 2 lanes for 24 hours
    /// give 7632.
    /// </summary>
    public static long ArchiveMegabytes(int lanes, int hours) => (long)lanes * hours * 159L;
}
