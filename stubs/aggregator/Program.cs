/*
 * Stand-in aggregator (the "CYDELIN NetServer" a feeder logs in to on its login (Control) port),
 * for local runs and tests only. It binds 127.0.0.1:<port>, judges each login by the rule it is
 * started with, and to the client it accepted streams the datagrams of a capture file,
 * interleaved with its own keep-alives. It records every datagram it receives as one JSON line,
 * and can go silent on a trigger.
 *
 * Wire contract (the same text heads CydelinSourceSession.cs; UDP, every control datagram ASCII):
 *   1. The client sends, from one UDP socket to Host:ControlPort, the login
 *        *LOGIN|<Username>|<ClientVersion>|<ComputerId>
 *   2. The server answers from that port, within the client's HandshakeTimeout, with
 *        *OK <text>        accepted: the server then streams datagrams to the client's endpoint
 *        *REFUSED <text>   refused, finally: the client does not log in again
 *   3. After *OK every datagram from the server is raised raw: frames (binary or text), its
 *      keep-alives ("*..."), status ("s:..."), stats ("<digit>...$...") and "Rejected"
 *      (frames the ring refused). The feeder's DatagramNormalizer sorts them.
 *   4. The client sends *KEEPALIVE to Host:ControlPort from the same socket every
 *      KeepAliveInterval.
 *   5. A client that hears nothing for a whole SilenceCheckInterval drops its socket and logs in
 *      again (1) from a fresh one; the server starts a new stream for that login.
 *
 * Arguments:
 *   --port <n>            UDP port on 127.0.0.1 (default 4003; 0 picks a free one)
 *   --capture <file>      datagrams to stream after a login, one per line: "<delay ms> <payload>";
 *                         the payload is hex when it is an even count of hex digits, otherwise
 *                         ASCII text; "text:" before it forces text; blank and '#' lines are skipped
 *   --accept <regex>      a login is accepted when "<Username>|<ClientVersion>|<ComputerId>"
 *                         matches (default: any); otherwise it is refused
 *   --keepalive-ms <n>    the server's own "*KEEPALIVE" to the streamed client (default 5000)
 *   --loop                play the capture again and again instead of once
 *   --silent-file <f>     trigger: when this file appears it is deleted and the server stops
 *                         sending to the current client (no data, no keep-alives) until that
 *                         client logs in again
 *   --log <file>          JSON-lines record (default aggregator.jsonl)
 *   --port-file <f>       write the bound port number here once listening
 * It runs until Ctrl+C or SIGTERM.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var options = Args.Parse(args);
var capture = options.Capture is { } path ? Capture.Read(path) : [];
var accept = new Regex(options.Accept, RegexOptions.CultureInvariant);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();

using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, options.Port));
var port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
var record = new Record(options.Log);
var streamGate = new object();
CancellationTokenSource? stream = null;

if (options.PortFile is { } portFile)
    File.WriteAllText(portFile, port.ToString(CultureInfo.InvariantCulture));
Console.WriteLine($"aggregator listening on 127.0.0.1:{port}, {capture.Count} capture lines");

// Ends the current stream, if any, and returns its replacement's token source (or null).
CancellationTokenSource? Replace(bool start)
{
    lock (streamGate)
    {
        stream?.Cancel();
        stream = start ? CancellationTokenSource.CreateLinkedTokenSource(stop.Token) : null;
        return stream;
    }
}

async Task Send(byte[] bytes, IPEndPoint to, string kind)
{
    await udp.SendAsync(bytes, to);
    record.Write(kind, null, to, bytes);
}

async Task StreamAsync(IPEndPoint to, CancellationToken ct)
{
    var keepalives = Task.Run(async () =>
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(options.KeepAliveMs, ct);
            await Send(Encoding.ASCII.GetBytes("*KEEPALIVE"), to, "keepalive-sent");
        }
    }, ct);
    do
    {
        foreach (var (delay, bytes) in capture)
        {
            await Task.Delay(delay, ct);
            await Send(bytes, to, "capture-sent");
        }
    } while (options.Loop && capture.Count > 0);
    await keepalives;
}

var trigger = Task.Run(async () =>
{
    if (options.SilentFile is not { } file) return;
    while (!stop.IsCancellationRequested)
    {
        try { await Task.Delay(100, stop.Token); } catch (OperationCanceledException) { return; }
        if (!File.Exists(file)) continue;
        File.Delete(file);
        Replace(false);
        record.Write("silent", null, null, []);
    }
});

while (!stop.IsCancellationRequested)
{
    UdpReceiveResult received;
    try { received = await udp.ReceiveAsync(stop.Token); }
    catch (OperationCanceledException) { break; }
    catch (SocketException) { continue; }

    var text = Encoding.ASCII.GetString(received.Buffer);
    if (!text.StartsWith("*LOGIN|", StringComparison.Ordinal))
    {
        record.Write(text == "*KEEPALIVE" ? "keepalive" : "other", received.RemoteEndPoint, null, received.Buffer);
        continue;
    }

    // The login's three fields, judged as one string by the rule.
    var login = text["*LOGIN|".Length..];
    var user = login.Split('|')[0];
    var accepted = accept.IsMatch(login);
    record.Write(accepted ? "login-accepted" : "login-refused", received.RemoteEndPoint, null, received.Buffer);
    if (!accepted)
    {
        Replace(false);
        await Send(Encoding.ASCII.GetBytes($"*REFUSED {user}: login does not match {options.Accept}"), received.RemoteEndPoint, "refusal-sent");
        continue;
    }
    var next = Replace(true)!;
    await Send(Encoding.ASCII.GetBytes($"*OK welcome {user}"), received.RemoteEndPoint, "ok-sent");
    var to = received.RemoteEndPoint;
    _ = Task.Run(async () =>
    {
        try { await StreamAsync(to, next.Token); }
        catch (OperationCanceledException) { }
        catch (SocketException ex) { Console.WriteLine($"stream to {to} ended: {ex.SocketErrorCode}"); }
    });
}
Replace(false);
await trigger;

/// <summary>The command line.</summary>
sealed record Args(int Port, string? Capture, string Accept, int KeepAliveMs, bool Loop, string? SilentFile, string Log, string? PortFile)
{
    public static Args Parse(string[] args)
    {
        var a = new Args(4003, null, "", 5000, false, null, "aggregator.jsonl", null);
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
            a = args[i] switch
            {
                "--port" => a with { Port = int.Parse(Next(), CultureInfo.InvariantCulture) },
                "--capture" => a with { Capture = Next() },
                "--accept" => a with { Accept = Next() },
                "--keepalive-ms" => a with { KeepAliveMs = int.Parse(Next(), CultureInfo.InvariantCulture) },
                "--loop" => a with { Loop = true },
                "--silent-file" => a with { SilentFile = Next() },
                "--log" => a with { Log = Next() },
                "--port-file" => a with { PortFile = Next() },
                _ => throw new ArgumentException($"unknown argument {args[i]}"),
            };
        }
        return a;
    }
}

/// <summary>Reads a capture file: "&lt;delay ms&gt; &lt;hex or text&gt;" per line.</summary>
static class Capture
{
    public static List<(int Delay, byte[] Bytes)> Read(string path)
    {
        var lines = new List<(int, byte[])>();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.TrimEnd('\r');
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#')) continue;
            var space = line.IndexOf(' ');
            if (space < 0) throw new FormatException($"capture line has no payload: {line}");
            var delay = int.Parse(line[..space], CultureInfo.InvariantCulture);
            var payload = line[(space + 1)..];
            byte[] bytes = payload.StartsWith("text:", StringComparison.Ordinal)
                ? Encoding.ASCII.GetBytes(payload["text:".Length..])
                : payload.Length % 2 == 0 && payload.Length > 0 && payload.All(Uri.IsHexDigit)
                    ? Convert.FromHexString(payload)
                    : Encoding.ASCII.GetBytes(payload);
            lines.Add((delay, bytes));
        }
        return lines;
    }
}

/// <summary>Appends one JSON line per datagram received or sent, and per trigger.</summary>
sealed class Record(string path)
{
    static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly object _gate = new();

    public void Write(string kind, IPEndPoint? from, IPEndPoint? to, byte[] bytes)
    {
        var line = new Dictionary<string, object?>
        {
            ["utc"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            ["kind"] = kind,
        };
        if (from is not null) line["from"] = from.ToString();
        if (to is not null) line["to"] = to.ToString();
        line["length"] = bytes.Length;
        line["hex"] = Convert.ToHexString(bytes);
        if (bytes.Length > 0 && bytes.All(b => b is >= 0x20 and < 0x7F)) line["ascii"] = Encoding.ASCII.GetString(bytes);
        lock (_gate)
            File.AppendAllText(path, JsonSerializer.Serialize(line, Json) + "\n");
    }
}
