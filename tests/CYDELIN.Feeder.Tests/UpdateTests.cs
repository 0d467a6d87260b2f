/*
 * The update: the signed manifest check, the release's download, unpacking and swap with the old
 * files kept, the start after it that commits or rolls back, and the fence on the kept exe. The
 * update site is stood up on loopback for each test: a TcpListener speaking HTTPS with a
 * certificate the test makes, and a P-256 key the test makes signs the manifest.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CYDELIN.Feeder.Core.Update;
using Xunit;

namespace CYDELIN.Feeder.Tests;

public sealed class UpdateTests : IDisposable
{
    static readonly Version Old = new(0, 9, 0);
    // The release's exe is the core assembly under the exe's name, so FileVersionInfo reads a real version from it.
    static readonly string ExeSource = typeof(UpdateInstaller).Assembly.Location;
    static readonly Version New = UpdateInstaller.FileVersion(ExeSource)!;

    /// <summary>
    /// Each test instance gets its own temporary folder that stands for the install folder. xUnit
    /// makes a new instance for every test, so no two tests share a folder, key or site.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("feeder-update-").FullName;
    /// <summary>
    /// The key that signs every manifest here. Its SubjectPublicKeyInfo is what both UpdateChecker
    /// and UpdateManifest.TryRead are given to verify with.
    /// </summary>
    readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly Site _site = new();

    /// <summary>
    /// Lays out an old install: the exe, lib/extra.dll and atcsfeeder.json. The swap replaces the
    /// first two, and the commit test checks that the json survives it.
    /// </summary>
    public UpdateTests()
    {
        File.WriteAllText(Path.Combine(_folder, UpdateInstaller.ExeName), "old exe");
        Directory.CreateDirectory(Path.Combine(_folder, "lib"));
        File.WriteAllText(Path.Combine(_folder, "lib", "extra.dll"), "old lib");
        File.WriteAllText(Path.Combine(_folder, "atcsfeeder.json"), "{}");
    }

    public void Dispose()
    {
        _site.Dispose();
        _key.Dispose();
        // The kept exe ends up read-only after Reconcile fences it, and a read-only file would
        // stop the recursive delete, so every attribute is cleared first.
        foreach (var file in Directory.EnumerateFiles(_folder, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task NewerSignedVersionIsFoundAndNoOther()
    {
        // The manifest points at the served zip and carries a zip's SHA-256 and size, signed with
        // the test key.
        var json = Manifest(_site.Put("/release.zip", Release()), Release());
        _site.Put("/latest.json", json);
        _site.Put("/latest.json.sig", Encoding.ASCII.GetBytes(Convert.ToBase64String(Sign(json))));
        // The forged body is served next to a base64 signature of the unaltered json, so the body
        // no longer matches its signature.
        var forged = (byte[])json.Clone();
        forged[^2] ^= 1; // a byte of the notes
        _site.Put("/forged.json", forged);
        _site.Put("/forged.json.sig", Encoding.ASCII.GetBytes(Convert.ToBase64String(Sign(json))));

        List<string> log = [];
        // Every checker uses the site's pinned client and the test's public key; only the running
        // version and the manifest path change, and its messages go to log.
        UpdateChecker Checker(Version current, string path) =>
            new(_site.Client(), current, TimeProvider.System, log.Add, _site.Url(path), _key.ExportSubjectPublicKeyInfo());

        var found = await Checker(Old, "/latest.json").CheckOnceAsync(TestContext.Current.CancellationToken);
        Assert.Equal(New, found?.Version);
        // The site records each User-Agent header it receives, and the checker names itself with
        // the running version, here 0.9.0.
        Assert.Contains(_site.Agents, agent => agent == "CYDELIN-Feeder/0.9.0");
        // Running one minor version above New, the same valid manifest yields no update and logs
        // nothing.
        Assert.Null(await Checker(new Version(New.Major, New.Minor + 1, 0), "/latest.json").CheckOnceAsync(TestContext.Current.CancellationToken));
        Assert.Empty(log);
        Assert.Null(await Checker(Old, "/forged.json").CheckOnceAsync(TestContext.Current.CancellationToken));
        // The refusal is one log line that names the file by its last path segment.
        Assert.Equal(["Update check: forged.json was refused: its signature does not verify."], log);
    }

    [Fact]
    public async Task ReleaseIsSwappedInAndItsFirstStartCommitsIt()
    {
        // With exits false, the fake process says it stays running, so the hand-over goes through.
        var (installer, started) = await PreparedAsync(exits: false);
        Assert.Equal("new lib", File.ReadAllText(Path.Combine(_folder, "update", "new", "lib", "extra.dll")));

        // The hand-over starts the exe in the install folder with --after-update and the old
        // version, adding --resume. It keeps the old exe under update/old and writes the old
        // version into update/pending.
        installer.SwapAndHandOver(Old, resume: true);
        Assert.Equal((Path.Combine(_folder, UpdateInstaller.ExeName), "--after-update 0.9.0 --resume"), started.Single());
        Assert.Equal("new lib", File.ReadAllText(Path.Combine(_folder, "lib", "extra.dll")));
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(_folder, "update", "old", UpdateInstaller.ExeName)));
        Assert.Equal("0.9.0", File.ReadAllText(Path.Combine(_folder, "update", "pending")));

        // The new version's first start, then its commit once it stands.
        var first = UpdateInstaller.BeforeStart(_folder, afterUpdate: true, resume: true, New);
        // The first start after the update shows no line and leaves an update/started marker.
        // Commit then removes the whole update folder.
        Assert.Null(first.Line);
        Assert.True(File.Exists(Path.Combine(_folder, "update", "started")));
        UpdateInstaller.Commit(_folder);
        Assert.False(Directory.Exists(Path.Combine(_folder, "update")));
        Assert.Equal(New, UpdateInstaller.FileVersion(Path.Combine(_folder, UpdateInstaller.ExeName)));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(_folder, "atcsfeeder.json")));
    }

    [Fact]
    public async Task KeptExeIsFencedAndALostFenceReportedUntilRestored()
    {
        var (installer, _) = await PreparedAsync(exits: false);
        installer.SwapAndHandOver(Old, resume: false);
        string kept = Path.Combine(_folder, "update", "old", UpdateInstaller.ExeName);
        // Reconcile reports nothing here and fences the kept exe by making it read-only.
        Assert.Null(UpdateInstaller.Reconcile(_folder));
        Assert.True(File.GetAttributes(kept).HasFlag(FileAttributes.ReadOnly));

        // Clears the read-only flag to stand for a lost fence.
        File.SetAttributes(kept, FileAttributes.Normal);
        List<string> reports = [];
        // The callback receives the folder holding the kept exe and restores the flag, so the
        // watch sees the fence back and ends after a single report.
        var watch = UpdateInstaller.ReportFencesUntilRestoredAsync(_folder, (location, _) =>
        {
            reports.Add(location);
            File.SetAttributes(kept, FileAttributes.ReadOnly); // the user restores it
        }, () => false);
        // A watch that never ended would fail after ten seconds instead of hanging the run.
        await watch.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);
        Assert.Equal([Path.GetDirectoryName(kept)], reports);
    }

    [Fact]
    public async Task FailedStartsRollTheSwapBack()
    {
        // The new version exits at once: the hand-over stops it and puts the old files back.
        var (installer, _) = await PreparedAsync(exits: true);
        // Handed(true) answers that the process exited within the wait. The hand-over then throws,
        // puts the old exe and lib back and removes update/pending.
        var failed = Assert.Throws<UpdateException>(() => installer.SwapAndHandOver(Old, resume: false));
        Assert.Contains("did not stay running", failed.Message);
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(_folder, UpdateInstaller.ExeName)));
        Assert.Equal("old lib", File.ReadAllText(Path.Combine(_folder, "lib", "extra.dll")));
        Assert.False(File.Exists(Path.Combine(_folder, "update", "pending")));
        // Clears the update folder before the second round prepares the release again.
        UpdateInstaller.CleanUp(_folder);

        // It started, then did not come to: the next start puts the previous version back.
        (installer, _) = await PreparedAsync(exits: false);
        // A start marked as after-update leaves update/started. A later start without that flag
        // finds the marker uncommitted, restores the old files, removes the update folder and asks
        // for a relaunch.
        installer.SwapAndHandOver(Old, resume: false);
        UpdateInstaller.BeforeStart(_folder, afterUpdate: true, resume: false, New);
        var second = UpdateInstaller.BeforeStart(_folder, afterUpdate: false, resume: false, New);
        Assert.Equal("CYDELIN Feeder did not start after its update: the previous version was put back.", second.Line);
        Assert.True(second.Relaunch);
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(_folder, UpdateInstaller.ExeName)));
        Assert.Equal("old lib", File.ReadAllText(Path.Combine(_folder, "lib", "extra.dll")));
        Assert.False(Directory.Exists(Path.Combine(_folder, "update")));
    }

    [Fact]
    public async Task DownloadThatIsNotTheReleaseIsRefused()
    {
        var zip = Release();
        var url = _site.Put("/release.zip", zip);
        var http = _site.Client();
        var stop = TestContext.Current.CancellationToken;
        var sha = Convert.ToHexStringLower(SHA256.HashData(zip));
        var escaping = Release(("../outside.txt", "x"u8.ToArray()));

        // Runs PrepareAsync without a start callback and returns the message of the
        // UpdateException it must throw.
        async Task<string> Refusal(UpdateManifest manifest) =>
            (await Assert.ThrowsAsync<UpdateException>(() => new UpdateInstaller(_folder, http).PrepareAsync(manifest, null, stop))).Message;

        // The declared size is one byte more than the zip, so the size check refuses it before the
        // hash is compared.
        Assert.Equal("the download does not match the release (its size differs)", await Refusal(new(New, new Uri(url), sha, zip.Length + 1, "")));
        // The size matches but the hash does not, which gives the shorter message.
        Assert.Equal("the download does not match the release", await Refusal(new(New, new Uri(url), new string('0', 64), zip.Length, "")));
        // Hash and size are right, but an entry named ../outside.txt would land outside the unpack
        // folder. The asserts after it show nothing was written there and the update folder is
        // gone.
        Assert.Equal("the release's zip holds a file outside its folder", await Refusal(new(New,
            new Uri(_site.Put("/escaping.zip", escaping)), Convert.ToHexStringLower(SHA256.HashData(escaping)), escaping.Length, "")));
        Assert.False(File.Exists(Path.Combine(_folder, "update", "outside.txt")));
        Assert.False(Directory.Exists(Path.Combine(_folder, "update")));
    }

    /// <summary>Serves the release and prepares it, with a start that records what it starts.</summary>
    async Task<(UpdateInstaller, List<(string, string)>)> PreparedAsync(bool exits)
    {
        var zip = Release();
        var json = Manifest(_site.Put("/release.zip", zip), zip);
        // TryRead verifies the signature and parses the json; its error is ignored because a
        // signed manifest is expected to read.
        var manifest = UpdateManifest.TryRead(json, Convert.ToBase64String(Sign(json)), _key.ExportSubjectPublicKeyInfo(), out _)!;
        List<(string, string)> started = [];
        // The start delegate stands in for launching a process: it records the exe and its
        // space-joined arguments and hands back a fake that answers as told.
        var installer = new UpdateInstaller(_folder, _site.Client(), (exe, arguments) =>
        {
            started.Add((exe, string.Join(' ', arguments)));
            return new Handed(exits);
        });
        await installer.PrepareAsync(manifest, null, TestContext.Current.CancellationToken);
        return (installer, started);
    }

    /// <summary>
    /// A DER-encoded signature (RFC 3279) over the SHA-256 of the json; the site serves it in
    /// base64 in the .sig file.
    /// </summary>
    byte[] Sign(byte[] json) => _key.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

    /// <summary>
    /// With $$ the single braces are literal json and {{ }} interpolate. The version is written as
    /// major.minor.build, the hash as lowercase hex, and the size as a byte count.
    /// </summary>
    static byte[] Manifest(string url, byte[] zip) => Encoding.UTF8.GetBytes(
        $$"""{"version":"{{New.ToString(3)}}","url":"{{url}}","sha256":"{{Convert.ToHexStringLower(SHA256.HashData(zip))}}","size":{{zip.Length}},"notes":"Fixes"}""");

    /// <summary>A release zip: the exe, a library, and any further entries.</summary>
    static byte[] Release(params (string name, byte[] data)[] more)
    {
        using var buffer = new MemoryStream();
        // The archive must be disposed before ToArray so its central directory is written.
        // MemoryStream.ToArray still works after the archive has closed the stream.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            (string, byte[])[] entries = [(UpdateInstaller.ExeName, File.ReadAllBytes(ExeSource)), ("lib/extra.dll", "new lib"u8.ToArray()), .. more];
            foreach (var (name, data) in entries)
                using (var entry = zip.CreateEntry(name).Open())
                    entry.Write(data);
        }
        return buffer.ToArray();
    }

    /// <summary>The started new version as the hand-over sees it.</summary>
    sealed class Handed(bool exits) : IUpdateProcess
    {
        /// <summary>
        /// true means the process ended within the wait, which the hand-over treats as a failed
        /// start; Kill and Dispose do nothing.
        /// </summary>
        public bool WaitForExit(TimeSpan wait) => exits;
        public void Kill() { }
        public void Dispose() { }
    }

    /// <summary>
    /// A loopback HTTPS site serving fixed bodies by path, with a self-signed certificate that its
    /// clients pin.
    /// </summary>
    sealed class Site : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and Url reads it back from the listener.
        /// </summary>
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        readonly X509Certificate2 _certificate;
        readonly Dictionary<string, byte[]> _bodies = [];
        readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Filled from connection tasks under a lock on the list itself; readers should not
        /// enumerate it while requests are still arriving.
        /// </summary>
        public readonly List<string> Agents = [];

        public Site()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
            // Reloads the certificate from its PFX export so it is loaded together with its
            // private key, which SslStream needs to authenticate as the server on Windows.
            _certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
            _listener.Start();
            // The accept loop runs without being awaited until Dispose cancels it.
            _ = ServeAsync();
        }

        public string Url(string path) => $"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{path}";

        public string Put(string path, byte[] body)
        {
            // The lock guards against AnswerAsync reading the dictionary from another connection
            // at the same time.
            lock (_bodies)
                _bodies[path] = body;
            return Url(path);
        }

        HttpClient? _client;

        /// <summary>
        /// One client is made lazily and shared. It accepts only a certificate whose raw bytes
        /// equal the site's own, without chain validation, and times out after ten seconds.
        /// </summary>
        public HttpClient Client() => _client ??= new(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, presented, _, _) => presented?.GetRawCertData().AsSpan().SequenceEqual(_certificate.RawData) == true },
        }) { Timeout = TimeSpan.FromSeconds(10) };

        async Task ServeAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                // Cancellation, or the listener stopping, throws here and ends the loop.
                try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
                catch (Exception) { return; }
                // Each connection is answered on its own task, so a slow client does not block the
                // next accept.
                _ = AnswerAsync(client);
            }
        }

        async Task AnswerAsync(TcpClient client)
        {
            using var _ = client;
            try
            {
                await using var tls = new SslStream(client.GetStream());
                await tls.AuthenticateAsServerAsync(_certificate);
                using var reader = new StreamReader(tls, Encoding.ASCII, leaveOpen: true);
                // The path is the second space-separated token of the request line. A missing line
                // gives an empty path and a 404; a line with no space throws, which the catch
                // absorbs.
                string path = (await reader.ReadLineAsync())?.Split(' ')[1] ?? "";
                // Reads headers up to the blank line that ends them, or to the end of the stream.
                for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
                    if (line.StartsWith("User-Agent:", StringComparison.OrdinalIgnoreCase))
                        lock (Agents)
                            Agents.Add(line[11..].Trim());
                byte[]? body;
                lock (_bodies)
                    _bodies.TryGetValue(path, out body);
                // Content-Length plus Connection: close tell the client where the body ends; each
                // connection serves a single request.
                var head = body is null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0" : $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}";
                await tls.WriteAsync(Encoding.ASCII.GetBytes(head + "\r\nConnection: close\r\n\r\n"));
                await tls.WriteAsync(body ?? []);
                await tls.FlushAsync();
            }
            catch (Exception)
            {
                // a client that went away
            }
        }

        public void Dispose()
        {
            // Cancels first so the accept loop exits, then releases the client, listener and
            // certificate.
            _stop.Cancel();
            _client?.Dispose();
            _listener.Stop();
            _certificate.Dispose();
        }
    }
}
