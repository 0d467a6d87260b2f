/*
 * Stand-in decoder: --list-devices [--radio r]. A "device" line for each audio/<name>.txt of the
 * input folder and an "sdr_device" line for each receiver file of the radio asked for
 * (sdr/<serial>.txt for rtlsdr, sdr/<radio>/<serial>.txt for the others), in name order.
 */
using System.Text.Json.Nodes;

namespace CydelinDecoderStandIn;

public static class Listing
{
    public static readonly string[] Radios = ["rtlsdr", "airspy", "hydrasdr", "sdrplay"];

    public static int Run(Args args)
    {
        var radio = args.Value("--radio") ?? "rtlsdr";
        if (!Radios.Contains(radio)) throw new UsageException("unknown radio " + radio);
        if (Program.InputFolder() is not { } folder || !Directory.Exists(folder))
            return Program.Fail(1, $"no input folder: set {Program.InputVariable} to the stand-in's input folder");
        var index = 0;
        foreach (var name in Names(Path.Combine(folder, "audio")))
            Out.Line(new JsonObject { ["type"] = "device", ["v"] = 1, ["index"] = index++, ["name"] = name, ["channels"] = 1 });
        var serials = Serials(folder, radio);
        if (serials.Count == 0 && radio is "airspy" or "hydrasdr")
            Console.Error.WriteLine($"no {RadioName(radio)}s listed: none is connected");
        for (var i = 0; i < serials.Count; i++)
            Out.Line(new JsonObject
            {
                ["type"] = "sdr_device", ["v"] = 1, ["index"] = i, ["serial"] = serials[i],
                ["name"] = $"Stand-in {RadioName(radio)} {serials[i]}", ["manufacturer"] = "stand-in",
                ["product"] = RadioName(radio), ["radio"] = radio,
            });
        return 0;
    }

    /// <summary>File stems of the *.txt files in a folder, in ordinal order; none where it is missing.</summary>
    public static List<string> Names(string folder) =>
        Directory.Exists(folder)
            ? [.. Directory.GetFiles(folder, "*.txt").Select(Path.GetFileNameWithoutExtension).OfType<string>().Order(StringComparer.Ordinal)]
            : [];

    public static string SdrFolder(string input, string radio) =>
        radio == "rtlsdr" ? Path.Combine(input, "sdr") : Path.Combine(input, "sdr", radio);

    public static List<string> Serials(string input, string radio) => Names(SdrFolder(input, radio));

    public static string RadioName(string radio) => radio switch
    {
        "airspy" => "AirSpy",
        "hydrasdr" => "HydraSDR",
        "sdrplay" => "SDRplay radio",
        _ => "RTL-SDR",
    };
}
