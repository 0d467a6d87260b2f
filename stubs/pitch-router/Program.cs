/*
 * Stand-in Pitch router: a small UDP program that plays the router a PitchUplink talks to, for
 * local runs and tests only. It binds 127.0.0.1:<port>, answers every ENTER ("*^<id>") with a
 * reply computed from its own name and the sender's id ("<name> for <id>"), records every
 * datagram it receives as one JSON line (utc, from, kind enter|version|data, length, hex, ascii
 * when printable), and, when the trigger file appears, deletes it and sends the ASCII datagram
 * DISCONNECT to the last sender. Replies and DISCONNECTs it sends are recorded too (kind
 * reply|disconnect, with "to").
 *
 * Arguments:
 *   --port <n>              UDP port on 127.0.0.1 (default 6000; 0 picks a free one)
 *   --name <text>           the router's name, used in its replies (default "router")
 *   --log <file>            JSON-lines record (default pitch-router.jsonl)
 *   --disconnect-file <f>   trigger: when this file appears, DISCONNECT goes to the last sender
 *   --port-file <f>         write the bound port number here once listening
 *   --silent                never reply (the ENTER is still recorded)
 * It runs until Ctrl+C or SIGTERM.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

var options = Args.Parse(args);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();

using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, options.Port));
var port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
var record = new Record(options.Log);
IPEndPoint? last = null;
var lastGate = new object();

if (options.PortFile is { } portFile)
    File.WriteAllText(portFile, port.ToString(System.Globalization.CultureInfo.InvariantCulture));
Console.WriteLine($"pitch-router '{options.Name}' listening on 127.0.0.1:{port}");

// The trigger is polled; each appearance sends one DISCONNECT and is consumed.
var trigger = Task.Run(async () =>
{
    if (options.DisconnectFile is not { } file) return;
    while (!stop.IsCancellationRequested)
    {
        try { await Task.Delay(100, stop.Token); } catch (OperationCanceledException) { return; }
        if (!File.Exists(file)) continue;
        File.Delete(file);
        IPEndPoint? to;
        lock (lastGate) to = last;
        if (to is null) { Console.WriteLine("DISCONNECT trigger: no sender yet"); continue; }
        var bytes = Encoding.ASCII.GetBytes("DISCONNECT");
        await udp.SendAsync(bytes, to);
        record.Write("disconnect", null, to, bytes);
    }
});

while (!stop.IsCancellationRequested)
{
    UdpReceiveResult received;
    try { received = await udp.ReceiveAsync(stop.Token); }
    catch (OperationCanceledException) { break; }
    catch (SocketException) { continue; }

    lock (lastGate) last = received.RemoteEndPoint;
    var text = Encoding.ASCII.GetString(received.Buffer);
    var kind = text.StartsWith("*^", StringComparison.Ordinal) ? "enter"
        : text.StartsWith("*&P ", StringComparison.Ordinal) ? "version" : "data";
    record.Write(kind, received.RemoteEndPoint, null, received.Buffer);

    if (kind == "enter" && !options.Silent)
    {
        // The reply names this router and the pitch that entered, as the router's assignment.
        var reply = Encoding.ASCII.GetBytes($"{options.Name} for {text[2..]}");
        await udp.SendAsync(reply, received.RemoteEndPoint);
        record.Write("reply", null, received.RemoteEndPoint, reply);
    }
}
await trigger;

/// <summary>The command line.</summary>
sealed record Args(int Port, string Name, string Log, string? DisconnectFile, string? PortFile, bool Silent)
{
    public static Args Parse(string[] args)
    {
        var a = new Args(6000, "router", "pitch-router.jsonl", null, null, false);
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
            a = args[i] switch
            {
                "--port" => a with { Port = int.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture) },
                "--name" => a with { Name = Next() },
                "--log" => a with { Log = Next() },
                "--disconnect-file" => a with { DisconnectFile = Next() },
                "--port-file" => a with { PortFile = Next() },
                "--silent" => a with { Silent = true },
                _ => throw new ArgumentException($"unknown argument {args[i]}"),
            };
        }
        return a;
    }
}

/// <summary>Appends one JSON line per datagram received or sent.</summary>
sealed class Record(string path)
{
    static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly object _gate = new();

    public void Write(string kind, IPEndPoint? from, IPEndPoint? to, byte[] bytes)
    {
        var line = new Dictionary<string, object?>
        {
            ["utc"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
            ["kind"] = kind,
        };
        if (from is not null) line["from"] = from.ToString();
        if (to is not null) line["to"] = to.ToString();
        line["length"] = bytes.Length;
        line["hex"] = Convert.ToHexString(bytes);
        if (bytes.All(b => b is >= 0x20 and < 0x7F)) line["ascii"] = Encoding.ASCII.GetString(bytes);
        lock (_gate)
            File.AppendAllText(path, JsonSerializer.Serialize(line, Json) + "\n");
    }
}
