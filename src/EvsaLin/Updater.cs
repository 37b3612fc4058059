/*
 * Polls a signed update manifest, downloads the installer it names for this platform, and hands
 * the verified file to an IUpdateInstaller. TickAsync drives everything: it runs
 * CheckAndDownloadAsync at most every six hours until a file is ready, then calls TryInstall on
 * each tick until installation starts. SetManifestUrl must supply an address first, or ticks only
 * report that updates are not configured. Status is held as a key and argument that SetStatus
 * changes and announces through Changed. The constructor reconciles update-state.json with the
 * running version and clears old downloads before any tick.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvsaLin;

/// <summary>
/// Ships new versions of the app automatically, with verification at every step that matters:
///
///  1. the manifest address names one JSON document, update.json, that names every platform's
///     installer with its SHA-256 and size;
///  2. update.json.sig is the signature over the exact bytes the server sent, checked with
///     <see cref="UpdateKeys"/> before anything else is believed;
///  3. the installer is downloaded, then its SHA-256 and length are checked against the signed
///     document; a download that does not match is deleted;
///  4. the installer is launched and the softphone quits.
///
/// Whatever makes installation risky is held back rather than forced: a call in progress, or an
/// installation the platform cannot replace. An install attempt is remembered in update-state.json in the
/// download folder and not attempted again for a day, so a broken build cannot be installed in a loop.
/// </summary>
internal sealed class Updater
{
    /// <summary>The manifest's product name; do not change.</summary>
    public const string Product = "garretix-softphone";

    static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);
    static readonly TimeSpan RetryFailedInstallAfter = TimeSpan.FromHours(24);

    /// <summary>
    /// Caps both update.json and update.json.sig, since both are read through GetSmallAsync.
    /// </summary>
    const int MaxManifestBytes = 64 * 1024;
    /// <summary>
    /// Upper bound on the manifest's declared size, 400 MiB; larger values are rejected before any
    /// download.
    /// </summary>
    const long MaxFileBytes = 400L * 1024 * 1024;
    const string StateFileName = "update-state.json";

    /// <summary>
    /// Raised by SetStatus, and only when the key or argument actually changed.
    /// </summary>
    public event Action? Changed;

    readonly IUpdateInstaller _installer;
    readonly string _dir;
    readonly Action<string> _log;
    readonly Func<bool> _isBusy;
    readonly Action _exit;
    readonly HttpClient _http;

    /// <summary>
    /// Null means no update address is configured; TickAsync then only reports that.
    /// </summary>
    string? _manifestUrl;
    /// <summary>
    /// MinValue makes the first tick always run a check.
    /// </summary>
    DateTime _lastCheck = DateTime.MinValue;
    /// <summary>
    /// Set for the duration of one tick so a tick arriving while an earlier one is still awaiting
    /// returns at once.
    /// </summary>
    bool _running;

    // A verified installer waiting to be run.
    string? _readyFile;
    /// <summary>
    /// Set together with _readyFile, so TryInstall can rely on it being non-null.
    /// </summary>
    string? _readyVersion;

    // Plain status, as (key, argument). The key, not the text, is what is stored: the caller translates
    // the key but not what a server sent.
    string _statusKey = "Not checked yet";
    /// <summary>
    /// Shown untranslated after the key, for example a version number or a server's error message.
    /// </summary>
    string? _statusArg;

    public Updater(IUpdateInstaller installer, string downloadDir, Action<string> log,
                   Func<bool> isBusy, Action exit)
    {
        _installer = installer;
        _dir = downloadDir;
        _log = log;
        _isBusy = isBusy;
        _exit = exit;

        // Uses the system's default proxy and accepts gzip or deflate responses.
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            UseProxy = true,
            Proxy = System.Net.WebRequest.DefaultWebProxy,
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) };
        // The running version goes into the User-Agent header on every request.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("EvsaLin/" + AppInfo.Version);

        // A folder that cannot be created is not fatal here; later file operations fail and are
        // reported or ignored.
        try { Directory.CreateDirectory(_dir); } catch { }
        // Runs before CleanDownloads; the state file's .json extension keeps it out of that
        // cleanup.
        NoteFinishedInstall();
        // Verified installers are not kept across restarts, so after a restart a pending update is
        // downloaded again.
        CleanDownloads();
    }

    public void SetManifestUrl(string? url)
    {
        // Blank or whitespace-only input counts as not configured.
        _manifestUrl = string.IsNullOrWhiteSpace(url) ? null : url.Trim();
        // A file already ready to install keeps its status rather than being overwritten.
        if (_manifestUrl == null && _readyFile == null) SetStatus("Updates not configured");
    }

    /// <summary>
    /// For key "Downloading" and argument "2.1.0" this gives the translated key, then "  •  2.1.0".
    /// </summary>
    public string Describe(Func<string, string> translate)
        => _statusArg != null ? translate(_statusKey) + "  •  " + _statusArg : translate(_statusKey);

    /// <summary>Checks at most every six hours, installs as soon as it is safe.</summary>
    public async Task TickAsync(bool force = false)
    {
        if (_running) return;

        // Checked before _running is set, so an unconfigured updater never enters the try block.
        if (_manifestUrl == null)
        {
            if (force) _log.Invoke("UPDATE requested, but the provisioning response has no update_url");
            SetStatus("Updates not configured");
            return;
        }

        _running = true;
        try
        {
            // Once a file is ready no further checks run; only installation is retried.
            if (_readyFile == null && (force || DateTime.UtcNow - _lastCheck >= CheckEvery))
            {
                _lastCheck = DateTime.UtcNow;
                await CheckAndDownloadAsync();
            }

            // Force here only skips the 24-hour retry rule; a call in progress or an unreplaceable
            // installation still blocks.
            if (_readyFile != null) TryInstall(force);
        }
        catch (Exception ex)
        {
            // Every exception from checking, downloading or installing ends here as an "Update
            // failed" status carrying the exception message.
            _log.Invoke($"UPDATE failed: {ex.Message}");
            SetStatus("Update failed", ex.Message);
        }
        finally { _running = false; }
    }

    async Task CheckAndDownloadAsync()
    {
        SetStatus("Checking for updates…");
        // A relative or malformed address throws here and is reported by TickAsync.
        var manifestUri = new Uri(_manifestUrl!, UriKind.Absolute);
        RequireHttp(manifestUri);

        // Signature first, contents second: a manifest that does not verify is never read.
        var body = await GetSmallAsync(manifestUri);
        var signatureUri = new UriBuilder(manifestUri) { Path = manifestUri.AbsolutePath + ".sig" }.Uri;
        var signature = await GetSmallAsync(signatureUri);

        byte[] signatureBytes;
        // The signature file is base64 text; surrounding whitespace such as a trailing newline is
        // trimmed before decoding.
        try { signatureBytes = Convert.FromBase64String(Encoding.ASCII.GetString(signature).Trim()); }
        catch (FormatException) { throw new InvalidDataException("update.json.sig is not base64"); }

        // Verification runs over the raw bytes received, before any JSON parsing.
        if (!UpdateKeys.Verify(body, signatureBytes))
        {
            _log.Invoke($"UPDATE manifest signature does NOT verify — ignoring {manifestUri}");
            // Returns rather than throws; _lastCheck is already set, so the next check waits the
            // normal six hours.
            SetStatus("Update failed", "signature");
            return;
        }

        // A body that is the JSON literal null deserializes to null and is rejected.
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(body)
            ?? throw new InvalidDataException("the manifest is empty");

        // The manifest must name this product.
        if (manifest.Product != Product)
            throw new InvalidDataException($"the manifest is for \"{manifest.Product}\"");

        if (!TryParseVersion(manifest.Version, out var remote))
            throw new InvalidDataException($"the manifest version \"{manifest.Version}\" is not a version");

        TryParseVersion(AppInfo.Version, out var current);
        if (remote <= current)
        {
            // Logged only on entering this status, so repeated checks do not repeat the line.
            if (_statusKey != "Up to date") _log.Invoke($"UPDATE up to date ({AppInfo.Version}, server offers {manifest.Version})");
            SetStatus("Up to date");
            return;
        }

        var platform = _installer.PlatformKey;
        // A release without a build for this platform is treated as up to date, not as an error.
        if (!manifest.Files.TryGetValue(platform, out var file) || string.IsNullOrWhiteSpace(file.Url))
        {
            _log.Invoke($"UPDATE {manifest.Version} has no build for {platform}");
            SetStatus("Up to date");
            return;
        }
        // A SHA-256 digest written in hex is exactly 64 characters.
        if (file.Sha256 == null || file.Sha256.Length != 64 || !IsHex(file.Sha256))
            throw new InvalidDataException($"the manifest has no valid sha256 for {platform}");
        if (file.Size <= 0 || file.Size > MaxFileBytes)
            throw new InvalidDataException($"the manifest size for {platform} is out of range");

        var fileUri = new Uri(manifestUri, file.Url);
        RequireHttp(fileUri);

        // Taken from the path alone, so a query string does not affect it.
        var extension = Path.GetExtension(fileUri.AbsolutePath).ToLowerInvariant();
        if (extension != ".exe" && extension != ".zip")
            throw new InvalidDataException($"unexpected update file type {extension}");

        // Version and platform in the name keep builds for different releases apart.
        var target = Path.Combine(_dir, $"EvsaLin-{manifest.Version}-{platform}{extension}");
        // A file already at the target with the expected length and hash is reused rather than
        // downloaded again.
        if (!await MatchesAsync(target, file.Sha256, file.Size))
        {
            SetStatus("Downloading", manifest.Version);
            _log.Invoke($"UPDATE downloading {manifest.Version} from {fileUri}");
            await DownloadAsync(fileUri, target, file.Sha256, file.Size);
        }

        _readyFile = target;
        _readyVersion = manifest.Version;
        _log.Invoke($"UPDATE {manifest.Version} downloaded and verified (sha256 {file.Sha256[..12]}…)");
        SetStatus("Ready to install", manifest.Version);
    }

    async Task<byte[]> GetSmallAsync(Uri uri)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        // Asks caches on the way to revalidate, so a stale manifest or signature is not served.
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // Streaming the body lets the size cap stop a large response before it is fully buffered.
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        if (!res.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)res.StatusCode} for {uri}");
        await using var stream = await res.Content.ReadAsStreamAsync();
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int n;
        while ((n = await stream.ReadAsync(chunk)) > 0)
        {
            buffer.Write(chunk, 0, n);
            // Eight full 8192-byte reads reach exactly 65536 bytes and pass; one more byte throws.
            if (buffer.Length > MaxManifestBytes)
                throw new InvalidDataException($"{uri} is larger than a manifest can be");
        }
        return buffer.ToArray();
    }

    async Task DownloadAsync(Uri uri, string target, string sha256, long size)
    {
        // Writing to a .part file and moving it at the end means the target name only ever holds a
        // verified file.
        var part = target + ".part";
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        if (!res.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)res.StatusCode} for {uri}");

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        await using (var input = await res.Content.ReadAsStreamAsync())
        await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
        {
            var chunk = new byte[64 * 1024];
            int n;
            while ((n = await input.ReadAsync(chunk)) > 0)
            {
                total += n;
                // The overflowing chunk is counted but neither hashed nor written, so total
                // exceeds size and the check fails.
                if (total > size) break; // the check below deletes it
                hash.AppendData(chunk, 0, n);
                await output.WriteAsync(chunk.AsMemory(0, n));
            }
        }

        // Both sides are lowercased, so the manifest may give the digest in either case.
        var got = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        if (total != size || got != sha256.ToLowerInvariant())
        {
            TryDelete(part);
            throw new InvalidDataException($"the download does not match the manifest ({total} bytes, sha256 {got[..12]}…)");
        }
        // Overwrite replaces a mismatching file left at the target from an earlier attempt.
        File.Move(part, target, overwrite: true);
    }

    /// <summary>
    /// Any I/O error counts as no match, which leads to a fresh download.
    /// </summary>
    static async Task<bool> MatchesAsync(string path, string sha256, long size)
    {
        try
        {
            var info = new FileInfo(path);
            // The length is checked first so a wrong-sized file is never hashed.
            if (!info.Exists || info.Length != size) return false;
            await using var stream = File.OpenRead(path);
            var got = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
            return got == sha256.ToLowerInvariant();
        }
        catch { return false; }
    }

    void TryInstall(bool force)
    {
        var version = _readyVersion!;

        // Returns without recording an attempt; the next tick tries again.
        if (_isBusy())
        {
            if (_statusKey != "Ready to install") _log.Invoke($"UPDATE {version} is ready — waiting until no call is in progress");
            SetStatus("Ready to install", version);
            return;
        }

        var reason = _installer.CannotInstallReason();
        if (reason != null)
        {
            if (_statusKey != "Cannot update automatically") _log.Invoke($"UPDATE {version} cannot be installed automatically: {reason}");
            SetStatus("Cannot update automatically", reason);
            return;
        }

        var state = LoadState();
        // A missing state, a different version, or a recorded time at least 24 hours old lets the
        // install go ahead; force skips this rule.
        if (!force && state?.Version == version && DateTime.UtcNow - state.At < RetryFailedInstallAfter)
        {
            if (_statusKey != "Update failed")
                _log.Invoke($"UPDATE {version} was already attempted at {state.At:u} and did not take — not retrying until 24 hours have passed");
            SetStatus("Update failed", version);
            return;
        }

        // Recorded before launching, so the next start can tell from NoteFinishedInstall whether
        // the installer took effect.
        SaveState(new InstallAttempt { Version = version, From = AppInfo.Version, At = DateTime.UtcNow });
        SetStatus("Installing", version);
        _log.Invoke($"UPDATE installing {version} — the app closes now and reopens when the update is done");

        bool ok;
        // An installer that throws is treated like one that returned false.
        try { ok = _installer.Launch(_readyFile!); }
        catch (Exception ex) { _log.Invoke($"UPDATE could not start the installer: {ex.Message}"); ok = false; }

        // On failure _readyFile stays set, so later ticks reach this method again and the saved
        // attempt holds them off for 24 hours.
        if (ok) { _exit(); return; }
        SetStatus("Update failed", version);
    }

    // --- Bookkeeping ------------------------------------------------------------------------------

    string StatePath => Path.Combine(_dir, StateFileName);

    InstallAttempt? LoadState()
    {
        // A missing or unreadable file gives null, which TryInstall treats as no earlier attempt.
        try { return File.Exists(StatePath) ? JsonSerializer.Deserialize<InstallAttempt>(File.ReadAllText(StatePath)) : null; }
        catch { return null; }
    }

    void SaveState(InstallAttempt state)
    {
        // Write failures are ignored, in which case the 24-hour rule has nothing to go on.
        try { File.WriteAllText(StatePath, JsonSerializer.Serialize(state)); } catch { }
    }

    void NoteFinishedInstall()
    {
        var state = LoadState();
        if (state == null) return;

        // Running the remembered version means the installer did its job; anything older means it did not,
        // and TryInstall's 24-hour rule already keeps that from turning into a retry loop.
        TryParseVersion(AppInfo.Version, out var current);
        if (TryParseVersion(state.Version, out var offered) && current >= offered)
        {
            _log.Invoke($"UPDATE now running {AppInfo.Version} (updated from {state.From})");
            TryDelete(StatePath);
        }
        else
        {
            _log.Invoke($"UPDATE the install of {state.Version} started at {state.At:u} did not complete — still on {AppInfo.Version}");
        }
    }

    void CleanDownloads()
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(_dir))
            {
                var extension = Path.GetExtension(file).ToLowerInvariant();
                // update-state.json does not match these extensions and survives.
                if (extension is ".exe" or ".zip" or ".part") TryDelete(file);
            }
        }
        catch { }
    }

    void SetStatus(string key, string? arg = null)
    {
        // Repeated identical calls raise no event.
        if (key == _statusKey && arg == _statusArg) return;
        _statusKey = key;
        _statusArg = arg;
        Changed?.Invoke();
    }

    static void RequireHttp(Uri uri)
    {
        // Schemes such as file or ftp are refused for both manifest and installer addresses.
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            throw new InvalidDataException($"update addresses must be http or https: {uri}");
    }

    // Normalised to exactly four components so one Version comparison compares everything.
    static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (!Version.TryParse(text, out var parsed)) return false;
        // Missing components parse as -1, under which "1.2" sorts below "1.2.0"; raising them to 0
        // makes both 1.2.0.0.
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }

    static bool IsHex(string s)
    {
        // Uri.IsHexDigit accepts upper- and lower-case letters.
        foreach (var c in s) if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    /// <summary>
    /// A file that cannot be deleted is left in place without error.
    /// </summary>
    static void TryDelete(string path) { try { File.Delete(path); } catch { } }

    /// <summary>One attempt to run an installer, so a build that fails its install is not retried forever.</summary>
    private sealed class InstallAttempt
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("from")] public string? From { get; set; }
        /// <summary>
        /// Saved from DateTime.UtcNow and compared against DateTime.UtcNow in TryInstall.
        /// </summary>
        [JsonPropertyName("at")] public DateTime At { get; set; }
    }
}
