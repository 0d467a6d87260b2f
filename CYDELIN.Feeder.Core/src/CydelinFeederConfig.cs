/*
 * Holds the feeder's settings as a JSON-bound object, checks them, and moves them between memory
 * and disk. Load and Save take FileLock. Loading tries the program's own file, then the shared
 * pitch file beside it, then the legacy forwarder file, and finally the new-install defaults. A
 * file that cannot be read yields defaults that remember its path until a save copies it aside.
 * Saves write a flushed temporary file and move it over the target, retrying briefly while another
 * process holds it. SaveInOrder and SaveCopyInOrder push work onto one channel drained by a single
 * background loop, so queued saves run one at a time in the order they were asked for.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace CYDELIN.Feeder.Core;

/// <summary>CYDELIN Feeder's settings, kept in atcsfeeder.json beside the program.</summary>
public sealed class CydelinFeederConfig
{
    public const string FileName = "atcsfeeder.json";
    /// <summary>
    /// LoadFile looks for this file in the folder of the settings path. When the caller is the
    /// owner and its own file is missing, it copies this file over, and the original stays in
    /// place.
    /// </summary>
    public const string PitchFileName = "atcspitch.json";
    /// <summary>
    /// Read only when neither the program's own file nor the pitch file exists; Migrate then turns
    /// it into an aggregator config.
    /// </summary>
    public const string LegacyFileName = "forwarder.json";

    /// <summary>The most destinations that are sent to.</summary>
    public const int MaxDestinations = 3;

    /// <summary>The longest input-device name accepted.</summary>
    public const int MaxDeviceNameLength = 31;

    /// <summary>
    /// Set only by Read when a file fails to parse or cannot be opened. Clone passes the same
    /// object to the copy, so a save through either one marks it Kept for both.
    /// </summary>
    private Unreadable? _unreadable;

    /// <summary>
    /// Invoked with the target path just before the temporary file replaces it; when left null, the
    /// move happens with no call.
    /// </summary>
    internal static Action<string>? BeforeMove;

    /// <summary>
    /// ReadHeld retries on both of these HResults; IsHeld treats only SharingViolation as a held
    /// file.
    /// </summary>
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);

    /// <summary>Where the file sits: beside CYDELIN Feeder.</summary>
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>Where the legacy forwarder's settings sit, beside the program.</summary>
    public static string LegacyPath => Path.Combine(AppContext.BaseDirectory, LegacyFileName);

    /// <summary>The input: this computer's decoders (Decoder), an aggregator (Aggregator), an
    /// SDR (Sdr) or a Genisys SD9 incident feed (Sd9Genisys).</summary>
    public SourceKind Source { get; set; } = SourceKind.Decoder;

    /// <summary>Genisys SD9 sites, for Source Sd9Genisys.</summary>
    public List<Sd9SiteSettings> Sd9Sites { get; set; } = [];

    /// <summary>An SD9 recording to replay: leave blank to run on the live feed.</summary>
    public string Sd9ReplayFile { get; set; } = "";

    /// <summary>The input device's name.</summary>
    public string DeviceName { get; set; } = "";

    /// <summary>
    /// Validate rejects this together with a Genisys profile when Source is Decoder.
    /// </summary>
    public bool AudioTwoPass { get; set; }

    public bool AudioVhf { get; set; }

    /// <summary>A folder to archive every call in: blank writes nothing.</summary>
    public string ArchiveFolder { get; set; } = "";

    /// <summary>How long the archive keeps, in hours.</summary>
    public int ArchiveHours { get; set; } = 168;

    /// <summary>
    /// Must be true when IQ decoding is on with a frequency in AresBand, or Validate reports it.
    /// </summary>
    public bool Ares { get; set; }

    /// <summary>The SDR's serial number: blank finds the device by index.</summary>
    public string SdrSerial { get; set; } = "";

    /// <summary>The SDR device's index.</summary>
    public int? SdrIndex { get; set; }

    /// <summary>
    /// A value outside the enum is reported only when no SdrFrequencyHz is set; otherwise the
    /// channel check falls back to a count of 6.
    /// </summary>
    public SdrSide SdrSide { get; set; } = SdrSide.Bcp;

    /// <summary>The channels to tune (1-10 on the A Block, 1-6 otherwise).</summary>
    public List<int> SdrChannels { get; set; } = [1, 2, 3, 4];

    /// <summary>The tuner's frequency error in ppm.</summary>
    public int SdrPpm { get; set; }

    /// <summary>The tuner gain in dB, or "auto".</summary>
    [JsonConverter(typeof(NumberOrString))]
    public string SdrGain { get; set; } = "auto";

    /// <summary>The radio the signal comes from: RtlSdr, AirSpy, HydraSdr or SdrPlay.</summary>
    public SdrRadio SdrRadio { get; set; } = SdrRadio.RtlSdr;

    /// <summary>The gain step (0-21), or "auto".</summary>
    [JsonConverter(typeof(NumberOrString))]
    public string SdrGainStep { get; set; } = "auto";

    /// <summary>SDRplay only: the LNA state, 0 to 27.</summary>
    public int SdrLnaState { get; set; }

    /// <summary>SDRplay only: the IF gain reduction in dB, "auto" or from 20 to 59.</summary>
    [JsonConverter(typeof(NumberOrString))]
    public string SdrIfGainReduction { get; set; } = "auto";

    /// <summary>
    /// When set, it replaces the side and channel choice, so Validate skips the side, channel and
    /// Genisys-channel checks. A null value passes the 24 to 1700 MHz range check.
    /// </summary>
    public long? SdrFrequencyHz { get; set; }

    /// <summary>An IQ .wav to replay instead of the live SDR.</summary>
    public string SdrIqWavFile { get; set; } = "";

    /// <summary>The frequency the IQ capture was tuned at.</summary>
    public long? SdrIqCenterHz { get; set; }

    public bool SdrIqFast { get; set; }

    public bool SdrIqDecoding { get; set; }

    /// <summary>0 (off) or a loop gain from 0.2 to 1.5.</summary>
    public double SdrFastLoop { get; set; }

    /// <summary>0 (off) or a lock quality from 0.3 to 0.95.</summary>
    public double SdrFastLoopLock { get; set; }

    /// <summary>0 (off) or a payload deviation in Hz from 600 to 2000.</summary>
    public double SdrFastLoopDev { get; set; }

    /// <summary>0 (off) or a second payload deviation in Hz from 600 to 2000; needs SdrFastLoopDev.</summary>
    public double SdrFastLoopDev2 { get; set; }

    public bool SdrCollision { get; set; }

    /// <summary>Off, auto, count or a threshold in dB from 4 to 20.</summary>
    public string SdrNoiseBlanker { get; set; } = "auto";

    /// <summary>
    /// Root of the history options: Validate reports every other SdrHistory flag and
    /// SdrChannel3Recovery as an error unless this is on.
    /// </summary>
    public bool SdrHistory { get; set; }

    public bool SdrHistoryCoherent { get; set; }

    public bool SdrHistoryDataLog { get; set; }

    public bool SdrHistoryDataSend { get; set; }

    public bool SdrHistoryWide { get; set; }

    public bool SdrHistorySecondLook { get; set; }

    public bool SdrHistoryKeep { get; set; }

    public bool SdrHistoryStepsAny { get; set; }

    public bool SdrHistoryDeep { get; set; }

    public bool SdrChannel3Recovery { get; set; }

    public bool SdrPayloadDeviation { get; set; }

    public bool SdrWideGate { get; set; }

    public bool SdrCopyCombine { get; set; }

    public bool SdrDiagLog { get; set; }

    public bool SdrS0Log { get; set; }

    public bool SdrS0Send { get; set; }

    /// <summary>
    /// TrialBool reads only a JSON true as true, so a string such as "true" or a number loads as
    /// false instead of failing the whole file.
    /// </summary>
    [JsonConverter(typeof(TrialBool))]
    public bool SdrTuneTrial { get; set; }

    /// <summary>
    /// A value that is not a whole JSON number loads as 0, not as the default 8.
    /// </summary>
    [JsonConverter(typeof(TrialInt))]
    public int SdrTuneHours { get; set; } = 8;

    /// <summary>
    /// A JSON null loads as null and Normalize puts back "both". A number or object loads as blank.
    /// </summary>
    [JsonConverter(typeof(TrialString))]
    public string SdrTuneDirection { get; set; } = "both";

    /// <summary>
    /// A non-number or non-finite value loads as 0, not as the default 0.10.
    /// </summary>
    [JsonConverter(typeof(TrialDouble))]
    public double SdrTuneExposureLimit { get; set; } = 0.10;

    /// <summary>
    /// When on, Validate needs a non-blank, valid RecordBasebandFolder and a cap from 1 to 2000 GB.
    /// </summary>
    public bool RecordBaseband { get; set; }

    public string RecordBasebandFolder { get; set; } = "";

    /// <summary>The baseband cap in GB, from 1 to 2,000.</summary>
    public int RecordBasebandCapGb { get; set; } = 10;

    public bool SiteRules { get; set; }

    public bool SendTwoRow { get; set; } = true;

    public bool CounterHold { get; set; } = true;

    public bool DataHold { get; set; } = true;

    /// <summary>
    /// Any value other than Off makes Validate ask for a nine-digit GenisysRelayAddress, and for
    /// GenisysChannels on an SDR side.
    /// </summary>
    public GenisysProfile Genisys { get; set; } = GenisysProfile.Off;

    /// <summary>The nine digits of the Genisys relay address.</summary>
    public string GenisysRelayAddress { get; set; } = "";

    /// <summary>The SDR channels Genisys sends.</summary>
    public List<int> GenisysChannels { get; set; } = [];

    /// <summary>
    /// Checked against the enum only for the Decoder and Sdr sources.
    /// </summary>
    public GenisysHoldRule GenisysHold { get; set; } = GenisysHoldRule.Off;

    /// <summary>The aggregator host.</summary>
    public string SourceHost { get; set; } = "";

    /// <summary>The aggregator port.</summary>
    public int SourceControlPort { get; set; } = 4003;

    /// <summary>
    /// Normalize restores this default when the file holds null.
    /// </summary>
    public string Username { get; set; } = "CYDELIN Feeder.Sdr";

    public string ClientVersion { get; set; } = "3.6.1";

    /// <summary>Where the data is sent.</summary>
    public List<PitchDestination> Destinations { get; set; } = [];

    public string PitchVersion { get; set; } = "2.0.3";

    /// <summary>Whether data is sent to the destinations.</summary>
    public bool Sending { get; set; }

    public bool AutoScroll { get; set; } = true;

    public bool AutoStart { get; set; } = true;

    public bool CheckForUpdates { get; set; } = true;

    public bool? DarkMode { get; set; }

    /// <summary>Keeps the main window above other windows.</summary>
    public bool StayOnTop { get; set; }

    public bool ShowAllAddresses { get; set; }

    /// <summary>Settings in the file that are not known, kept as they are.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownSettings { get; set; }

    /// <summary>What loading found worth telling.</summary>
    [JsonIgnore]
    public string? LoadNote { get; private set; }

    /// <summary>Why the file could not be read, while <see cref="LoadFailed"/> tells of it.</summary>
    [JsonIgnore]
    public Exception? LoadProblem { get; private set; }

    /// <summary>Whether the settings were taken over from an older file.</summary>
    [JsonIgnore]
    public bool Migrated { get; private set; }

    /// <summary>Whether the file could not be read and has not yet been kept aside by a save.</summary>
    [JsonIgnore]
    public bool LoadFailed => _unreadable is { Kept: false };

    /// <summary>Whether the source replays a recording.</summary>
    [JsonIgnore]
    public bool IsReplay => Source switch
    {
        SourceKind.Sdr => !string.IsNullOrWhiteSpace(SdrIqWavFile),
        SourceKind.Sd9Genisys => !string.IsNullOrWhiteSpace(Sd9ReplayFile),
        _ => false
    };

    /// <summary>The destinations with a host, at most MaxDestinations.</summary>
    public IReadOnlyList<PitchDestination> EffectiveDestinations() =>
        Destinations.Where(d => !string.IsNullOrWhiteSpace(d.Host)).Take(MaxDestinations).ToList();

    /// <summary>What is wrong with the settings, one line each.</summary>
    public IReadOnlyList<string> Validate()
    {
        // An empty list means the settings pass. Checks run per source first. The archive and
        // Genisys checks follow for Decoder and Sdr, and the destination checks run for every
        // source.
        List<string> issues = [];
        if (Source == SourceKind.Decoder)
        {
            // A blank name and an over-long name are exclusive messages, so at most one device
            // issue is added.
            if (string.IsNullOrWhiteSpace(DeviceName))
                issues.Add("Choose the input device for the decoder.");
            else if (DeviceName.Length > MaxDeviceNameLength)
                issues.Add($"An input device's name has at most {MaxDeviceNameLength} characters: choose the device from the list.");
        }
        else if (Source == SourceKind.Sdr)
        {
            // An IQ replay plays from its own file, so the radio settings do not apply.
            bool replay = !string.IsNullOrWhiteSpace(SdrIqWavFile);
            // The relational pattern is false for null, so a missing frequency passes here;
            // 23,999,999 Hz fails and 24,000,000 passes.
            if (SdrFrequencyHz is < 24_000_000 or > 1_700_000_000)
                issues.Add("SDR frequency must be from 24 to 1700 MHz.");
            // A replay needs both values, and the center must itself lie in range, because a null
            // SdrIqCenterHz fails the pattern.
            if (replay && (SdrFrequencyHz is null || SdrIqCenterHz is not (>= 24_000_000 and <= 1_700_000_000)))
                issues.Add("IQ replay needs an SDR frequency and an IQ center from 24 to 1700 MHz.");
            if (replay && SdrIqWavFile.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                issues.Add("The IQ replay file path is invalid.");
            if (replay && Sending)
                issues.Add("Keep Sending off during IQ replay.");
            // A live SDR is found by serial or by index, so it is enough that either one is given.
            if (!replay && string.IsNullOrWhiteSpace(SdrSerial) && SdrIndex is null)
                issues.Add("Choose the SDR device.");
            if (!replay && SdrIndex is < 0)
                issues.Add("The SDR index must be zero or greater.");
            var sideKnown = Enum.IsDefined(SdrSide);
            if (!replay && SdrFrequencyHz is null && !sideKnown)
                issues.Add("The SDR side must be Bcp, Mcp, ABlockBcp or ABlockMcp.");
            // An undefined side is never passed to ChannelCount; the range check then allows
            // channels 1 to 6.
            var channels = sideKnown ? SdrSettings.ChannelCount(SdrSide) : 6;
            // Catches an empty or null list, an out-of-range channel, and repeats: [1, 1, 2] has 2
            // distinct values against a count of 3 and fails.
            if (!replay && SdrFrequencyHz is null && (SdrChannels is null || SdrChannels.Count == 0 ||
                SdrChannels.Any(c => c < 1 || c > channels) || SdrChannels.Distinct().Count() != SdrChannels.Count))
                issues.Add("Choose at least one SDR channel from 1 to 6 (1 to 10 on the A Block), each listed once.");
            if (!replay && SdrPpm is < -100 or > 100)
                issues.Add("SDR PPM must be from -100 to 100.");
            // Gain is checked only for RtlSdr; the other radios use the step, LNA and IF settings
            // below.
            if (!replay && SdrRadio == SdrRadio.RtlSdr && !SdrSettings.TryGain(SdrGain, out _))
                issues.Add("SDR gain must be auto or an invariant decimal from 0 to 50 dB.");
            // Checked even during replay, unlike the per-radio gain checks.
            if (!Enum.IsDefined(SdrRadio))
                issues.Add("The SDR radio must be RtlSdr, AirSpy, HydraSdr or SdrPlay.");
            if (!replay && SdrRadio is SdrRadio.AirSpy or SdrRadio.HydraSdr &&
                !SdrSettings.TryGainStep(SdrGainStep, out _))
                issues.Add("SdrGainStep must be auto or a whole number from 0 to 21.");
            if (!replay && SdrRadio == SdrRadio.SdrPlay &&
                SdrLnaState is < 0 or > 27)
                issues.Add("SdrLnaState must be a whole number from 0 to 27.");
            if (!replay && SdrRadio == SdrRadio.SdrPlay && !SdrSettings.TryIfGainReduction(SdrIfGainReduction, out _))
                issues.Add("SdrIfGainReduction must be auto or a whole number from 20 to 59.");
            // Checked for replay too; Normalize leaves this value as written, so a bad one reaches
            // this test.
            if (!SdrSettings.TryNoiseBlanker(SdrNoiseBlanker, out _))
                issues.Add("SdrNoiseBlanker must be off, auto, count or a threshold in dB from 4 to 20.");
            // Only a set frequency is checked. For example, 450 MHz lies outside all three bands
            // and is reported, while 160 MHz passes as ARES.
            if (SdrIqDecoding && SdrFrequencyHz is { } bandHz && !IqBand(bandHz))
                issues.Add("Decoding IQ + FM Fallback decodes CYDELIN at 896 to 902 and 935 to 941 MHz, and ARES at 136 to 174 MHz: choose such a frequency, or FM Only.");
            // AresBand(null) is false, so without a frequency this check cannot fire.
            if (SdrIqDecoding && AresBand(SdrFrequencyHz) && !Ares)
                issues.Add("Decoding IQ + FM Fallback at 136 to 174 MHz decodes ARES: set \"Ares\": true in atcsfeeder.json, or choose FM Only.");
            // NaN fails every relational pattern and is not equal to 0, so without the explicit
            // NaN test a NaN value would pass.
            if (SdrFastLoop != 0 && (double.IsNaN(SdrFastLoop) || SdrFastLoop is < 0.2 or > 1.5))
                issues.Add("SdrFastLoop must be 0 (off) or a loop gain from 0.2 to 1.5.");
            if (SdrFastLoopLock != 0 && (double.IsNaN(SdrFastLoopLock) || SdrFastLoopLock is < 0.3 or > 0.95))
                issues.Add("SdrFastLoopLock must be 0 (off) or a lock quality from 0.3 to 0.95.");
            if (SdrFastLoopDev != 0 && (double.IsNaN(SdrFastLoopDev) || SdrFastLoopDev is < 600 or > 2000))
                issues.Add("SdrFastLoopDev must be 0 (off) or a payload deviation in Hz from 600 to 2000.");
            if (SdrFastLoopDev2 != 0 && (double.IsNaN(SdrFastLoopDev2) || SdrFastLoopDev2 is < 600 or > 2000))
                issues.Add("SdrFastLoopDev2 must be 0 (off) or a payload deviation in Hz from 600 to 2000.");
            if (SdrFastLoopDev2 != 0 && SdrFastLoopDev == 0)
                issues.Add("SdrFastLoopDev2 needs SdrFastLoopDev: the third retry follows the second.");
            if (SdrHistoryCoherent && !SdrHistory)
                issues.Add("SdrHistoryCoherent needs SdrHistory: the coherent pass uses the history pass's senders.");
            if (SdrHistoryKeep && !SdrHistory)
                issues.Add("SdrHistoryKeep needs SdrHistory: the kept store is the history pass's.");
            // Each dependent flag is checked against the whole chain above it, not just its
            // parent. For example, SdrHistoryDataSend needs SdrHistory, SdrHistoryCoherent and
            // SdrHistoryDataLog, though the message names only the nearest one.
            if (SdrHistoryDataLog && !SdrHistory || SdrHistoryDataLog && !SdrHistoryCoherent)
                issues.Add("SdrHistoryDataLog needs SdrHistoryCoherent: the data forms run in the coherent history pass.");
            if (SdrHistoryWide && !SdrHistory || SdrHistoryWide && !SdrHistoryCoherent)
                issues.Add("SdrHistoryWide needs SdrHistoryCoherent: the wide forms run in the coherent history pass.");
            if (SdrHistoryDataSend && !SdrHistory || SdrHistoryDataSend && !SdrHistoryCoherent || SdrHistoryDataSend && !SdrHistoryDataLog)
                issues.Add("SdrHistoryDataSend needs SdrHistoryDataLog: it sends the record the data forms log.");
            if (SdrHistorySecondLook && !SdrHistory || SdrHistorySecondLook && !SdrHistoryCoherent || SdrHistorySecondLook && !SdrHistoryWide)
                issues.Add("SdrHistorySecondLook needs SdrHistoryWide: a look runs where the wide forms passed nothing.");
            if (SdrHistoryStepsAny && !SdrHistory)
                issues.Add("SdrHistoryStepsAny needs SdrHistory: it widens the history pass's own checks.");
            if (SdrHistoryDeep && !SdrHistory || SdrHistoryDeep && !SdrHistoryCoherent || SdrHistoryDeep && !SdrWideGate)
                issues.Add("SdrHistoryDeep needs SdrHistoryCoherent and SdrWideGate: the decoder refuses the deep pass without them.");
            // Recovery needs four flags at once; turning off any of SdrHistory,
            // SdrHistoryCoherent, SdrHistoryKeep or SdrWideGate adds this message.
            if (SdrChannel3Recovery && !SdrHistory || SdrChannel3Recovery && !SdrHistoryCoherent
                || SdrChannel3Recovery && !SdrHistoryKeep || SdrChannel3Recovery && !SdrWideGate)
                issues.Add("SdrChannel3Recovery needs SdrHistoryKeep, SdrHistoryCoherent and SdrWideGate: the decoder's Channel 3 recovery starts from the lane's kept store and runs beside the coherent history pass.");
            if (SdrS0Log && !SdrDiagLog || SdrS0Log && !SdrHistory || SdrS0Log && !SdrHistoryCoherent)
                issues.Add("SdrS0Log needs SdrDiagLog and SdrHistoryCoherent: it tests the coherent history pass's peaks and writes to the diagnostics log.");
            if (SdrS0Send && !SdrS0Log)
                issues.Add("SdrS0Send needs SdrS0Log: it sends S0's predictions once their sender's next frame confirms them.");
            // Only invalid path characters are caught here; whether the folder exists is not
            // checked.
            if (RecordBaseband && (string.IsNullOrWhiteSpace(RecordBasebandFolder) ||
                RecordBasebandFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0))
                issues.Add("The baseband folder is blank or not a valid path: in atcsfeeder.json, write each \\ as \\\\.");
            if (RecordBaseband && RecordBasebandCapGb is < 1 or > 2000)
                issues.Add("The baseband cap must be from 1 to 2,000 GB.");
        }
        else if (Source == SourceKind.Sd9Genisys)
        {
            // SD9 sites are checked by Sd9Settings, and its messages are appended unchanged.
            issues.AddRange(Sd9Settings.Validate(Sd9Sites));
            if (!string.IsNullOrWhiteSpace(Sd9ReplayFile))
            {
                if (Sending)
                    issues.Add("Keep Sending off during SD9 replay.");
                if (Sd9ReplayFile.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                    issues.Add("The SD9 replay path is invalid.");
            }
        }
        else if (Source == SourceKind.Aggregator)
        {
            if (string.IsNullOrWhiteSpace(SourceHost))
                issues.Add("Enter the aggregator host.");
            if (SourceControlPort is < 1 or > 65_535)
                issues.Add("The aggregator port must be from 1 to 65535.");
        }
        else issues.Add("The source must be Decoder, Aggregator, Sdr or Sd9Genisys.");

        // Archive and Genisys settings are checked only for these two sources; for the aggregator
        // and SD9 sources they are left as written.
        if (Source is SourceKind.Decoder or SourceKind.Sdr)
        {
            if (!string.IsNullOrWhiteSpace(ArchiveFolder) && ArchiveFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                issues.Add("The archive folder is not a valid path: in atcsfeeder.json, write each \\ as \\\\.");
            if (!string.IsNullOrWhiteSpace(ArchiveFolder) && ArchiveHours is < 1 or > 8760)
                issues.Add("Archive hours must be from 1 to 8,760.");
            if (!Enum.IsDefined(GenisysHold))
                issues.Add("GenisysHold must be Off or Station.");
            if (!Enum.IsDefined(Genisys))
                issues.Add("Genisys must be Off, Bcp, Mcp, 202T or 202T300.");
            else if (Genisys != GenisysProfile.Off)
            {
                // The property pattern also rejects null, so a null address adds this message
                // instead of throwing.
                if (GenisysRelayAddress is not { Length: 9 } || !GenisysRelayAddress.All(char.IsAsciiDigit))
                    issues.Add("Genisys needs \"GenisysRelayAddress\", the nine digits of its relay address: set it in atcsfeeder.json.");
                if (Source == SourceKind.Decoder && AudioTwoPass)
                    issues.Add("Genisys does not run with Extra CYDELIN recovery (two levels): turn one of them off.");
                // GenisysChannels must be a non-empty, repeat-free subset of SdrChannels. With
                // SdrChannels [1, 2] and GenisysChannels [2, 3], channel 3 fails. A null
                // SdrChannels makes Contains give null, which is not true, so every channel fails.
                if (Source == SourceKind.Sdr && SdrFrequencyHz is null &&
                    (GenisysChannels is null || GenisysChannels.Count == 0 || GenisysChannels.Distinct().Count() != GenisysChannels.Count ||
                    GenisysChannels.Any(c => SdrChannels?.Contains(c) != true)))
                    issues.Add("Genisys on an SDR side sends the channels in \"GenisysChannels\": list one or more of the SDR channels, each once, in atcsfeeder.json.");
            }
        }

        // Unlike EffectiveDestinations, which silently keeps the first three, a fourth destination
        // with a host is reported as an error here.
        var set = Destinations.Where(d => !string.IsNullOrWhiteSpace(d.Host)).ToList();
        if (set.Count > MaxDestinations) issues.Add($"At most {MaxDestinations} destinations.");
        foreach (var d in set)
        {
            var host = d.Host.Trim();
            // A colon is allowed only when the whole host parses as an IP address, so an IPv6
            // literal passes while a name with ":port" added fails. Any slash or whitespace inside
            // the trimmed host fails.
            if ((host.Any(c => c == '/' || char.IsWhiteSpace(c)) || host.Contains(':') &&
                !System.Net.IPAddress.TryParse(host, out _)))
                issues.Add($"Destination {host}: enter the host alone; its port and ID have fields of their own.");
            if (string.IsNullOrWhiteSpace(d.Id)) issues.Add($"Destination {host} needs an ID.");
            if (d.Port is < 1 or > 65_535) issues.Add($"Destination {host} needs a port from 1 to 65535.");
        }
        // Host case and surrounding spaces are ignored when looking for repeats, so "Host" and "
        // host" with the same port count as one destination listed twice.
        foreach (var dup in set.GroupBy(d => (d.Host.Trim().ToUpperInvariant(), d.Port)).Where(g => g.Count() > 1))
            issues.Add($"Destination {dup.First().Host.Trim()}:{dup.Key.Port} is listed twice.");
        if (Sending && set.Count == 0)
            issues.Add("No destination is set: add one in Settings, on the Destinations tab.");
        return issues;
    }

    /// <summary>
    /// Takes in what the start and a device listing settled, and says whether the file needs a
    /// save: settings taken over from an older file are saved once, and an SDR chosen by index is
    /// pinned by its serial when the listing shows exactly one device of its radio at that index,
    /// with a serial no other device of the radio shares.
    /// </summary>
    public bool Adopt(DecoderInventory? inventory)
    {
        var changed = Migrated;
        Migrated = false;
        if (inventory is not null && Source == SourceKind.Sdr && string.IsNullOrWhiteSpace(SdrSerial) &&
            SdrIndex is { } index && Enum.IsDefined(SdrRadio))
        {
            var radio = SdrSettings.RadioKey(SdrRadio);
            var devices = inventory.Sdr.Where(d => d.Radio == radio).ToList();
            if (devices.Where(d => d.Index == index).ToList() is [{ Serial: { Length: > 0 } serial }] &&
                devices.Count(d => SdrSettings.SameSerial(radio, d.Serial, serial)) == 1)
            {
                SdrSerial = serial;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>A deep copy, through JSON.</summary>
    public CydelinFeederConfig Clone()
    {
        // CloneOptions lets NaN and infinite doubles round-trip, and copies unknown settings as
        // their raw JSON. LoadNote and Migrated are JsonIgnore, so the copy starts without them.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this, CloneOptions);
        var copy = JsonSerializer.Deserialize<CydelinFeederConfig>(bytes, CloneOptions)!;
        // Shares the same Unreadable object rather than copying it, so the copy's first save keeps
        // the unreadable file aside just as the original's would.
        copy._unreadable = _unreadable;
        return copy;
    }

    /// <summary>Whether a frequency lies in the ARES band, 136 to 174 MHz.</summary>
    internal static bool AresBand(long? hz) => hz is >= 136_000_000 and <= 174_000_000;

    /// <summary>
    /// True for ARES (136 to 174 MHz) or for CYDELIN at 896 to 902 or 935 to 941 MHz, with both ends
    /// included.
    /// </summary>
    private static bool IqBand(long hz) =>
        AresBand(hz) || hz is >= 896_000_000 and <= 902_000_000 or >= 935_000_000 and <= 941_000_000;

    /// <summary>Loads the settings, taking them over from an older file where there is none.</summary>
    public static CydelinFeederConfig Load(string? path = null, string? legacyPath = null, bool owner = false)
    {
        // Serialized with Save and the queued saves through FileLock, so a load never reads a
        // half-moved file from this process.
        lock (FileLock) return LoadFile(path, legacyPath, owner);
    }

    private static CydelinFeederConfig LoadFile(string? path, string? legacyPath, bool owner)
    {
        path ??= DefaultPath;
        legacyPath ??= LegacyPath;
        // The full path is resolved first so that a bare file name still gives a folder. For
        // example, "atcsfeeder.json" gives the pitch file in the current directory.
        var sharedPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", PitchFileName);
        string? copied = null;
        // The copy happens only for the owner and only on a first run with no file of its own, so
        // other callers never write the settings folder while loading.
        if (owner && !File.Exists(path) && File.Exists(sharedPath))
            try
            {
                File.Copy(sharedPath, path);
                copied = $"Copied {PitchFileName} to {Path.GetFileName(path)}: CYDELIN Pitch is now CYDELIN Feeder ({PitchFileName} stays, for going back).";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // When the copy fails, loading falls through and reads the pitch file in place.
                // The note says a later save will write the program's own file.
                copied = $"{PitchFileName} could not be copied to {Path.GetFileName(path)} ({e.Message}): read where it is, and saved as {Path.GetFileName(path)}.";
            }
        // When the program's own file exists it always wins, and its own load note follows the
        // copy note.
        if (File.Exists(path)) return Noted(Read(path), copied);
        if (File.Exists(sharedPath))
        {
            var shared = Read(sharedPath);
            // Marked migrated only for the owner and only when the pitch file parsed. A failed
            // read already carries its own note and the unreadable marker.
            shared.Migrated = owner && !shared.LoadFailed;
            return Noted(shared, copied);
        }
        if (File.Exists(legacyPath))
        {
            ForwarderConfig old;
            // A file holding only null is turned into a JsonException, so it takes the same path
            // as a malformed file.
            try { old = JsonSerializer.Deserialize<ForwarderConfig>(File.ReadAllText(legacyPath), JsonOptions) ?? throw new JsonException("it holds no settings"); }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
            { return new CydelinFeederConfig { LoadNote = Path.GetFileName(legacyPath) + " could not be read (" + e.Message + "), so it was not migrated; using the defaults." }; }
            var migrated = Migrate(old);
            migrated.Migrated = true;
            migrated.LoadNote = "Migrated " + Path.GetFileName(legacyPath) +
                ": aggregator source, Sending on, each destination with the old Pitch ID.";
            return migrated;
        }
        // Reached only when none of the three files exists.
        return NewInstall();
    }

    /// <summary>The settings a new install starts with.</summary>
    public static CydelinFeederConfig NewInstall() => new()
    {
        SdrIqDecoding = true, // decode both ways: CYDELIN from IQ, ARES from FM
        SdrPayloadDeviation = true,
        SdrHistory = true,
        SdrHistoryCoherent = true,
        SdrHistoryDataLog = true,
        SdrHistoryDataSend = true,
        SdrHistoryWide = true,
        SdrHistorySecondLook = true,
        SdrHistoryKeep = true,
        SdrHistoryStepsAny = true,
        SdrHistoryDeep = true,
        SdrChannel3Recovery = true,
        SdrWideGate = true,
        SdrCopyCombine = true,
        SdrDiagLog = true,
        SdrS0Log = true,
        SdrS0Send = true,
        SdrNoiseBlanker = "count"
    };

    /// <summary>Reads a settings file; one that cannot be read gives the defaults and is kept aside on the next save.</summary>
    private static CydelinFeederConfig Read(string path)
    {
        // Any parse, I/O or access failure is caught here, so Load returns a config instead of
        // throwing for a bad file.
        try
        {
            // A file holding only null deserializes to null; that gives defaults with a note, and
            // Normalize still runs on them.
            var cfg = JsonSerializer.Deserialize<CydelinFeederConfig>(ReadHeld(path), JsonOptions) ??
                new CydelinFeederConfig { LoadNote = Path.GetFileName(path) + " holds no settings; using the defaults." };
            // JSON null values for strings and lists would otherwise pass into Validate and the
            // save path; Normalize replaces them.
            cfg.Normalize();
            // Unknown keys are kept in UnknownSettings and written back on save; the note only
            // lists their names.
            if (cfg.UnknownSettings is { Count: > 0 } unknown)
            {
                var note = Path.GetFileName(path) + " holds settings CYDELIN Feeder does not know, which it ignores: " +
                           string.Join(", ", unknown.Keys) + ".";
                cfg.LoadNote = cfg.LoadNote is null ? note : cfg.LoadNote + " " + note;
            }
            return cfg;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            var fileName = Path.GetFileName(path);
            // The returned config carries the failed path, so LoadFailed stays true until a save
            // copies that file to .unreadable.
            return new CydelinFeederConfig
            {
                _unreadable = new Unreadable(path),
                LoadProblem = e,
                LoadNote = $"{fileName} could not be read ({e.Message}); using the defaults. A save keeps it as {fileName}.unreadable."
            };
        }
    }

    /// <summary>Reads a file, waiting a while for another process that holds it.</summary>
    private static string ReadHeld(string path)
    {
        // The clock bounds only the held-file retries; any other IOException, such as a missing
        // file, leaves on the first try.
        var watch = Stopwatch.StartNew();
        while (true)
            try { return File.ReadAllText(path); }
            catch (IOException e) when (e.HResult is SharingViolation or LockViolation &&
                                        watch.Elapsed < HeldReadTimeout)
            {
                // Retries about every 50 ms. After HeldReadTimeout, which is 3 seconds, the filter
                // turns false and the IOException reaches Read, which falls back to the defaults.
                Thread.Sleep(50);
            }
    }

    private static CydelinFeederConfig Noted(CydelinFeederConfig cfg, string? note)
    {
        // The copy note goes before any note from reading, so the message about copying the file
        // leads.
        if (note is not null) cfg.LoadNote = cfg.LoadNote is null ? note : note + " " + cfg.LoadNote;
        return cfg;
    }

    /// <summary>The config a legacy forwarder's settings make: aggregator source, sending on,
    /// each destination with the old Pitch ID.</summary>
    public static CydelinFeederConfig Migrate(ForwarderConfig old)
    {
        // Only the aggregator connection, destinations and display options carry over; every SDR
        // and decoder setting stays at the plain constructor defaults.
        var cfg = new CydelinFeederConfig
        {
            Source = SourceKind.Aggregator,
            SourceHost = old.SourceHost,
            SourceControlPort = old.SourceControlPort,
            Username = old.Username,
            ClientVersion = old.ClientVersion,
            Destinations = [.. old.EffectiveDestinations().Select(d => new PitchDestination { Host = d.Host, Port = d.Port, Id = old.PitchId })],
            PitchVersion = old.PitchVersion,
            Sending = true,
            AutoScroll = old.AutoScroll,
            AutoStart = old.AutoStart
        };
        cfg.Normalize();
        return cfg;
    }

    /// <summary>
    /// Called after each deserialize and after Migrate, so later code can rely on non-null strings
    /// and lists.
    /// </summary>
    private void Normalize()
    {
        // A plain-default instance supplies the fallback value for settings whose default is not
        // blank.
        var d = new CydelinFeederConfig();
        DeviceName ??= "";
        Sd9Sites = (Sd9Sites ?? []).Where(s => s is not null).ToList();
        Sd9ReplayFile ??= "";
        SdrSerial ??= "";
        SdrGainStep ??= d.SdrGainStep;
        SdrIfGainReduction ??= d.SdrIfGainReduction;
        // A value that fails to parse is left as written, so Validate can still report it.
        if (SdrSettings.TryGainStep(SdrGainStep, out var gainStep)) SdrGainStep = gainStep;
        if (SdrSettings.TryIfGainReduction(SdrIfGainReduction, out var reduction)) SdrIfGainReduction = reduction;
        SdrIqWavFile ??= "";
        // A null gain becomes blank here, not "auto", and NormalizeGain leaves a value it cannot
        // parse unchanged.
        SdrGain ??= "";
        // This note replaces any earlier LoadNote rather than joining it.
        if (NormalizeGain() is { } gainNote) LoadNote = gainNote;
        ArchiveFolder ??= "";
        SourceHost ??= "";
        Username ??= d.Username;
        ClientVersion ??= d.ClientVersion;
        PitchVersion ??= d.PitchVersion;
        RecordBasebandFolder ??= d.RecordBasebandFolder;
        SdrTuneDirection ??= d.SdrTuneDirection;
        if (SdrSettings.TryTuneDirection(SdrTuneDirection, out var tuneDirection)) SdrTuneDirection = tuneDirection;
        // Catches NaN or infinity from any source, not only from the file, where TrialDouble
        // already gives 0.
        if (!double.IsFinite(SdrTuneExposureLimit)) SdrTuneExposureLimit = 0;
        GenisysRelayAddress ??= "";
        GenisysChannels ??= [];
        // Null entries are dropped, and each remaining destination gets blank Host and Id instead
        // of null, so Validate and EffectiveDestinations can trim and test them.
        Destinations = (Destinations ?? []).Where(x => x is not null).ToList();
        foreach (var x in Destinations)
        {
            x.Host ??= "";
            x.Id ??= "";
        }
    }

    /// <summary>Brings SdrGain to its canonical step; returns a note when the written gain was not in the list.</summary>
    private string? NormalizeGain()
    {
        // A gain that TryGain rejects is left exactly as written, and Validate reports it later.
        if (!SdrSettings.TryGain(SdrGain, out var canonical)) return null;
        var written = SdrGain.Trim();
        SdrGain = canonical;
        // A number that is not itself in GainSteps has been snapped to the nearest step, and the
        // note says so. Written text such as "auto" does not parse as a decimal, so it gets no
        // note.
        return decimal.TryParse(written, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                   System.Globalization.CultureInfo.InvariantCulture, out var amount) &&
               !SdrSettings.GainSteps.Contains(amount)
            ? $"SdrGain {written} dB is not in the Gain list: it loads as the nearest step, {canonical} dB."
            : null;
    }

    /// <summary>Saves the settings.</summary>
    public void Save(string? path = null)
    {
        // Takes FileLock, so this save never interleaves with a load or with another locked save
        // in this process.
        lock (FileLock) SaveFile(path ?? DefaultPath);
    }

    /// <summary>Saves only while <paramref name="still"/> holds at the moment of the commit.</summary>
    internal bool SaveIf(string path, Func<bool> still, object? commitGate = null, Action? committed = null) =>
        SaveFile(path, still, commitGate, committed);

    /// <summary>Saves a snapshot in the order the saves were asked for.</summary>
    public static void SaveInOrder(Func<CydelinFeederConfig> snapshot, string? path, Action<string?> done) =>
        QueueChange(() => { lock (FileLock) snapshot().SaveFile(path ?? DefaultPath); return null; }, done);

    /// <summary>Saves a copy in order; the task gives the error, or null.</summary>
    public static Task<string?> SaveCopyInOrder(CydelinFeederConfig cfg, string? path = null)
    {
        // Continuations run asynchronously, so code awaiting the task does not run on the loop
        // that performs the saves.
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Passes Clone itself as the snapshot, so the copy is made when this save's turn comes and
        // includes changes made to cfg before then.
        SaveInOrder(cfg.Clone, path, error => done.TrySetResult(error));
        return done.Task;
    }

    internal static void QueueChange(Func<string?> change, Action<string?> done)
    {
        // Reading the field makes sure the static reader loop has been created before anything is
        // written to the channel.
        _ = ChangesWriter;
        // An unbounded channel refuses a write only after it has been completed. The change is
        // then never run, and done gets an error message instead.
        if (!Changes.Writer.TryWrite((change, done)))
            done("the settings' writer has stopped");
    }

    /// <summary>Writes to a temporary file and moves it over the settings, keeping an unreadable file aside first.</summary>
    private bool SaveFile(string path, Func<bool>? still = null, object? commitGate = null, Action? committed = null)
    {
        // Canonicalizes the gain before writing, so the file holds a listed step even when the
        // value was set after loading.
        NormalizeGain();
        // The first save after a failed read copies the unreadable file aside. Later saves see
        // Kept and skip the copy, and LoadFailed turns false.
        if (_unreadable is { Kept: false } keeping)
        {
            // Copies from the path that failed to read, which may differ from the save path, and
            // replaces any earlier .unreadable copy.
            if (File.Exists(keeping.Path)) File.Copy(keeping.Path, keeping.Path + ".unreadable", overwrite: true);
            keeping.Kept = true;
        }
        var temp = path + ".tmp";
        bool Commit()
        {
            // The condition is tested at the moment of the move. If it no longer holds, the
            // temporary file is deleted and nothing replaces the settings.
            if (still is not null && !still())
            {
                File.Delete(temp);
                return false;
            }
            BeforeMove?.Invoke(path);
            File.Move(temp, path, overwrite: true);
            committed?.Invoke();
            return true;
        }
        // The whole file is written and flushed to disk before the move, so the settings path
        // switches from the old content straight to the complete new content.
        using (var f = new FileStream(temp, FileMode.Create, FileAccess.Write))
        {
            f.Write(JsonSerializer.SerializeToUtf8Bytes(this, JsonOptions));
            f.Flush(flushToDisk: true);
        }
        var watch = Stopwatch.StartNew();
        while (true)
            try
            {
                // With a gate, the condition check, the move and the committed callback all run
                // under the caller's lock.
                if (commitGate is null) return Commit();
                lock (commitGate) return Commit();
            }
            catch (Exception e) when (watch.Elapsed < HeldFileTimeout && IsHeld(e, path))
            {
                Thread.Sleep(50);
            }
            catch
            {
                // Any other failure, or a held file past the timeout, removes the temporary file
                // before the exception goes on to the caller.
                File.Delete(temp);
                throw;
            }
    }

    /// <summary>Whether an error comes from another process holding the file.</summary>
    internal static bool IsHeld(Exception ex, string path) => ex switch
    {
        IOException => ex.HResult == SharingViolation,
        UnauthorizedAccessException => new FileInfo(path) is not { Exists: true, IsReadOnly: true },
        _ => false
    };

    /// <summary>
    /// Bounds the save's retry loop; at 50 ms per try this is about 20 attempts.
    /// </summary>
    public static readonly TimeSpan HeldFileTimeout = TimeSpan.FromSeconds(1);

    public static readonly TimeSpan HeldReadTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Comments and trailing commas are tolerated and property names match in any case, so a
    /// hand-edited file still loads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Starts from JsonOptions; the named float literals let NaN and infinity serialize for Clone.
    /// </summary>
    private static readonly JsonSerializerOptions CloneOptions = new(JsonOptions)
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new RawElement() }
    };

    /// <summary>
    /// Public, so other code can serialize its own file work with Load, Save and the queued saves.
    /// </summary>
    public static readonly object FileLock = new();

    /// <summary>
    /// SingleReader matches the one loop in ChangesWriter. Each item pairs the work with the
    /// callback that receives its error, or null.
    /// </summary>
    private static readonly Channel<(Func<string?> Change, Action<string?> Done)> Changes =
        Channel.CreateUnbounded<(Func<string?> Change, Action<string?> Done)>(
            new UnboundedChannelOptions { SingleReader = true });

    private static readonly Task ChangesWriter = Task.Run(async () =>
    {
        // Items run strictly one after another, in the order they were written.
        await foreach (var (change, done) in Changes.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            string? error;
            // An exception from the work becomes its message, so done is always called and the
            // loop keeps running.
            try { error = change(); }
            catch (Exception e) { error = e.Message; }
            done(error);
        }
    });

    /// <summary>Reads a string that may be written as a number.</summary>
    private sealed class NumberOrString : JsonConverter<string>
    {
        /// <summary>
        /// A number token keeps its exact text, so a gain written as 40.2 loads as "40.2" for
        /// TryGain to check. A value split across buffers is gathered first.
        /// </summary>
        public override string Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.Number
                ? System.Text.Encoding.UTF8.GetString(reader.HasValueSequence ? reader.ValueSequence.ToArray() : reader.ValueSpan)
                : reader.GetString()!;
        /// <summary>
        /// Always writes a string, so a gain read as a number is saved quoted.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value);
    }

    /// <summary>Reads true as true and anything else as false.</summary>
    private sealed class TrialBool : JsonConverter<bool>
    {
        public override bool Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            var value = reader.TokenType == JsonTokenType.True;
            // Skip moves past a whole object or array, so a value of the wrong type loads as false
            // without stopping the read of later settings.
            reader.Skip();
            return value;
        }
        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
            writer.WriteBooleanValue(value);
    }

    /// <summary>Reads a whole number, or 0 for anything else.</summary>
    private sealed class TrialInt : JsonConverter<int>
    {
        public override int Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // A fraction such as 8.5, or a number outside the int range, loads as 0.
            var value = reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var n) ? n : 0;
            reader.Skip();
            return value;
        }
        public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) =>
            writer.WriteNumberValue(value);
    }

    /// <summary>Reads a finite number, or 0 for anything else.</summary>
    private sealed class TrialDouble : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // TryGetDouble fails for a number too large for a double, and such a value loads as 0
            // like a non-finite one.
            var value = reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var n) && double.IsFinite(n)
                ? n : 0;
            reader.Skip();
            return value;
        }
        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options) =>
            writer.WriteNumberValue(value);
    }

    /// <summary>Reads a string, null as null, and anything else as blank.</summary>
    private sealed class TrialString : JsonConverter<string?>
    {
        /// <summary>
        /// Without this, null would bypass Read, so this converter would never see it.
        /// </summary>
        public override bool HandleNull => true;

        public override string? Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            var value = reader.TokenType == JsonTokenType.String ? StringOf(ref reader)
                : reader.TokenType == JsonTokenType.Null ? null
                : "";
            reader.Skip();
            return value;
        }

        private static string? StringOf(ref Utf8JsonReader reader)
        {
            // If GetString throws InvalidOperationException, the value loads as blank instead of
            // failing the whole file.
            try { return reader.GetString(); }
            catch (InvalidOperationException) { return ""; }
        }

        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value);
    }

    /// <summary>A settings file that could not be read, and whether a save has kept it aside.</summary>
    private sealed class Unreadable(string path)
    {
        /// <summary>
        /// The path that failed to read; SaveFile copies it to the same path with ".unreadable"
        /// added.
        /// </summary>
        public string Path { get; } = path;
        /// <summary>
        /// Set once by the first save that copies the file aside; nothing shown sets it back to
        /// false.
        /// </summary>
        public bool Kept { get; set; }
    }

    /// <summary>Copies unknown settings through as they were written.</summary>
    private sealed class RawElement : JsonConverter<JsonElement>
    {
        /// <summary>
        /// Reads exactly one value, however deeply nested, and leaves the reader after it.
        /// </summary>
        public override JsonElement Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            JsonElement.ParseValue(ref reader);
        public override void Write(Utf8JsonWriter writer, JsonElement value, JsonSerializerOptions options) =>
            writer.WriteRawValue(value.GetRawText(), skipInputValidation: true);
    }

}
