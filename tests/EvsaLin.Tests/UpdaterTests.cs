using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace EvsaLin.Tests;

/// <summary>Updater with the program's MacUpdateInstaller: signed manifest, checked download, held install.</summary>
public class UpdaterTests
{
    /// <summary>
    /// The installer's platform key, used both in the manifest's files map and in the downloaded
    /// file name.
    /// </summary>
    static readonly string Platform = new MacUpdateInstaller(_ => { }).PlatformKey;
    /// <summary>
    /// The download's contents; only their hash and length take part in the checks.
    /// </summary>
    static readonly byte[] Zip = Encoding.ASCII.GetBytes("PK stand-in installer 0.8.2");

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and log.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("evsalin-updates-").FullName;
    readonly List<string> _log = new();

    Updater NewUpdater(string url, bool busy = false)
    {
        // The busy callback decides whether a ready update is held; the last callback throws,
        // failing the test if anything tries to install.
        var updater = new Updater(new MacUpdateInstaller(_log.Add), _dir, _log.Add, () => busy,
            () => throw new InvalidOperationException("nothing may be installed here"));
        updater.SetManifestUrl(url);
        return updater;
    }

    /// <summary>
    /// Describe is given the identity function, so the status text comes back exactly as built.
    /// </summary>
    static string Status(Updater updater) => updater.Describe(s => s);

    [Fact]
    public async Task Stand_in_update_is_downloaded_and_verified_but_not_installed_outside_a_bundle()
    {
        ProvisioningStandIn.Ensure();
        var updater = NewUpdater("https://provisioning.softphone.example/updates/update.json");
        await updater.TickAsync(true);

        Assert.Equal("Cannot update automatically  •  not running from an .app bundle", Status(updater));
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(ProvisioningStandIn.Dir, "updates", "update.json")))!;
        var zip = File.ReadAllBytes(Path.Combine(_dir, $"EvsaLin-0.8.2-{Platform}.zip"));
        Assert.Equal((string?)manifest["files"]![Platform]!["sha256"], Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant());
        Assert.Contains(_log, l => l.StartsWith("UPDATE 0.8.2 downloaded and verified"));
    }

    [Fact]
    public async Task Manifest_that_does_not_verify_is_ignored_and_nothing_is_downloaded()
    {
        // The signature covers the original body; the copy has one bit flipped in its middle byte,
        // so that signature no longer matches it.
        var body = Manifest("0.8.2", Sha(Zip), Zip.Length);
        var signature = Sign(body);
        var tampered = (byte[])body.Clone();
        tampered[body.Length / 2] ^= 1;

        // Two failing cases: a tampered body with a good signature, and the good body with a
        // signature that does not verify.
        foreach (var (served, sig) in new[] { (tampered, signature), (body, "AAAA") })
        {
            using var server = new Files(("/update.json", served), ("/update.json.sig", Encoding.ASCII.GetBytes(sig)), ("/u.zip", Zip));
            var updater = NewUpdater(server.Url + "update.json");
            await updater.TickAsync(true);
            Assert.Equal("Update failed  •  signature", Status(updater));
            // A manifest that fails verification must not lead to a request for the file.
            Assert.DoesNotContain("/u.zip", server.Asked);
        }
        // Neither case left a file in the folder.
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task Download_that_does_not_match_the_manifest_is_deleted()
    {
        // Sixty-four 'a' characters form a well-shaped hash that does not match the file, so the
        // download happens and is then deleted.
        var body = Manifest("0.8.2", new string('a', 64), Zip.Length);
        using var server = new Files(("/update.json", body), ("/update.json.sig", Encoding.ASCII.GetBytes(Sign(body))), ("/u.zip", Zip));
        var updater = NewUpdater(server.Url + "update.json");
        await updater.TickAsync(true);

        Assert.StartsWith("Update failed  •  the download does not match the manifest", Status(updater));
        Assert.Contains("/u.zip", server.Asked);
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task Call_in_progress_holds_a_ready_update()
    {
        var body = Manifest("0.8.2", Sha(Zip), Zip.Length);
        using var server = new Files(("/update.json", body), ("/update.json.sig", Encoding.ASCII.GetBytes(Sign(body))), ("/u.zip", Zip));
        // A call in progress keeps the verified update waiting instead of installing it.
        var updater = NewUpdater(server.Url + "update.json", busy: true);
        await updater.TickAsync(true);

        Assert.Equal("Ready to install  •  0.8.2", Status(updater));
        // The held file stays in the folder, byte for byte as served.
        Assert.Equal(Zip, File.ReadAllBytes(Path.Combine(_dir, $"EvsaLin-0.8.2-{Platform}.zip")));
    }

    [Fact]
    public async Task Manifest_for_the_running_version_is_up_to_date()
    {
        // A manifest naming 0.8.1 is expected to read as up to date, with nothing downloaded.
        var body = Manifest("0.8.1", Sha(Zip), Zip.Length);
        using var server = new Files(("/update.json", body), ("/update.json.sig", Encoding.ASCII.GetBytes(Sign(body))), ("/u.zip", Zip));
        var updater = NewUpdater(server.Url + "update.json");
        await updater.TickAsync(true);

        Assert.Equal("Up to date", Status(updater));
        Assert.DoesNotContain("/u.zip", server.Asked);
    }

    /// <summary>
    /// The url is relative, so the Updater resolves it against the manifest's address, which is why
    /// the servers answer /u.zip.
    /// </summary>
    static byte[] Manifest(string version, string sha256, long size) => Encoding.UTF8.GetBytes(new JsonObject
    {
        ["product"] = "garretix-softphone",
        ["version"] = version,
        ["files"] = new JsonObject { [Platform] = new JsonObject { ["url"] = "u.zip", ["sha256"] = sha256, ["size"] = size } },
    }.ToJsonString());

    static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Signed as the stand-in signs its update files, with its key.</summary>
    static string Sign(byte[] body)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(ProvisioningStandIn.Dir, "update-key.pem")));
        return Convert.ToBase64String(key.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    /// <summary>Serves fixed files over HTTP on 127.0.0.1 and notes what was asked for.</summary>
    sealed class Files : IDisposable
    {
        readonly HttpListener _listener = new();
        /// <summary>
        /// Picked once with FreePort, and used both as the listener prefix and as the base for
        /// request URLs.
        /// </summary>
        public readonly string Url = $"http://127.0.0.1:{ProvisioningTests.FreePort()}/";
        public readonly List<string> Asked = new();

        public Files(params (string path, byte[] body)[] files)
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serves requests in a background loop. Each request's path is recorded under a lock,
            // because tests read Asked from their own thread; the request then gets its matching
            // body or a 404.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var ctx = await _listener.GetContextAsync();
                    var path = ctx.Request.Url!.AbsolutePath;
                    lock (Asked) Asked.Add(path);
                    // For an unknown path, FirstOrDefault returns a default tuple whose body is
                    // null, which becomes a 404.
                    var body = files.FirstOrDefault(f => f.path == path).body;
                    ctx.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null) await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing stops the listener, which ends the serving loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
