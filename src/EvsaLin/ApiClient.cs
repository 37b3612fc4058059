/*
 * Talks to the provisioning server over one shared HttpClient. ActivateAsync trades a code for a
 * configuration, and RefreshProvisioningAsync re-fetches that configuration with the device token.
 * RegisterPushAsync and GetCommandsAsync reuse the same token, and SendHeartbeatAsync reports
 * device id, MAC, local IP and an event name. Every response body that reaches the log passes
 * through Redact first. Activation and provisioning let transport exceptions reach the caller,
 * while push registration, heartbeats and command polling catch them, log them and return an empty
 * or zero result.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvsaLin;

internal sealed class ApiClient
{
    /// <summary>
    /// Activation always goes to this fixed endpoint; the other calls take their URLs from the
    /// configuration.
    /// </summary>
    private const string ActivateUrl = "https://provisioning.softphone.example/api/index.php?action=activate";
    /// <summary>
    /// Heartbeat token used when the configuration carries none.
    /// </summary>
    private const string HeartbeatToken = "HEARTBEAT_TOKEN_PLACEHOLDER";

    /// <summary>
    /// One client serves all calls, with a 20-second timeout, gzip and deflate accepted, and the
    /// system proxy. Every request carries the version user agent and a JSON Accept header.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Action<string> _log;

    /// <summary>
    /// The MAC found on the first lookup; an empty string means none was found.
    /// </summary>
    private static string _cachedMac;

    public ApiClient(Action<string> log)
    {
        _log = log;
        _http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            UseProxy = true,
            Proxy = System.Net.WebRequest.DefaultWebProxy
        })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("EvsaLin/" + AppInfo.Version);
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// POST the 6-char code; returns the parsed configuration and the raw body (kept verbatim for the log).
    /// </summary>
    public async Task<(AppConfig cfg, string raw, int status)> ActivateAsync(string code, string deviceId)
    {
        // The request body sends the code as given, with the device id and platform tag; only the
        // log line below masks the code.
        var body = JsonSerializer.Serialize(new { code, device_id = deviceId, app_type = AppInfo.AppType });
        _log($"ACTIVATE POST {ActivateUrl} body={{code:******, device_id:{deviceId}, app_type:windows}}");

        using var req = new HttpRequestMessage(HttpMethod.Post, ActivateUrl);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // Transport failures and timeouts are not caught here and reach the caller as exceptions.
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead);
        var raw = await res.Content.ReadAsStringAsync();
        _log($"ACTIVATE HTTP {(int)res.StatusCode} {res.ReasonPhrase}; {Redact(raw)}");

        // A non-success status gives a null configuration but still returns the body and status,
        // so the caller can show the server's answer.
        if (!res.IsSuccessStatusCode)
            return (null, raw, (int)res.StatusCode);

        try
        {
            // Property names match regardless of case; a body of JSON null also yields a null
            // configuration.
            return (JsonSerializer.Deserialize<AppConfig>(raw, JsonOptions()), raw, (int)res.StatusCode);
        }
        catch (JsonException ex)
        {
            _log("ACTIVATE invalid JSON: " + ex.Message);
            return (null, raw, (int)res.StatusCode);
        }
    }

    /// <summary>
    /// GET provisioning_url with the device token; returns a full configuration, or null when the server
    /// answered but the body was unusable. A transport failure throws, so the caller can tell "could
    /// not learn" from "learnt, and nothing changed".
    /// </summary>
    public async Task<(AppConfig cfg, string raw, int status)> RefreshProvisioningAsync(AppConfig cfg)
    {
        // Both values come from the stored configuration, and a missing section counts as blank.
        var url = cfg.Services?.ProvisioningUrl;
        var token = cfg.Device?.DeviceToken;
        if (string.IsNullOrWhiteSpace(url))
        {
            _log("PROVISION skipped: the stored configuration has no provisioning_url");
            // Status 0 marks a request that was never sent, and the raw slot then carries the
            // reason instead of a body.
            return (null, "missing provisioning_url", 0);
        }
        if (string.IsNullOrWhiteSpace(token))
        {
            _log("PROVISION skipped: the stored configuration has no device_token — activate again");
            return (null, "missing device_token", 0);
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // Not wrapped in try: a network failure throws, as the summary above requires.
        using var res = await _http.SendAsync(req);
        var raw = await res.Content.ReadAsStringAsync();
        var status = (int)res.StatusCode;
        if (string.IsNullOrWhiteSpace(raw))
        {
            // An empty body decides nothing: the current configuration is kept.
            _log($"PROVISION HTTP {status}; empty body — keeping the current configuration");
            return (null, "", status);
        }
        _log($"PROVISION HTTP {status}; {Redact(raw)}");
        // An error status with a body is logged and returned without parsing.
        if (!res.IsSuccessStatusCode) return (null, raw, status);

        try
        {
            return (JsonSerializer.Deserialize<AppConfig>(raw, JsonOptions()), raw, status);
        }
        catch (JsonException ex)
        {
            _log("PROVISION invalid JSON: " + ex.Message);
            return (null, raw, status);
        }
    }

    /// <summary>
    /// Register this device's push token so the relay can wake it while closed.
    /// Reuses the provisioning host with action=register_push, authenticated by the device token.
    /// </summary>
    public async Task<int> RegisterPushAsync(AppConfig cfg, string pushToken, string pushType)
    {
        var token = cfg.Device?.DeviceToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            _log("PUSH register skipped: no device_token");
            return 0;
        }
        // Without a configured provisioning URL, the built-in provision address serves as the
        // base.
        var baseUrl = cfg.Services?.ProvisioningUrl
            ?? "https://provisioning.softphone.example/api/index.php?action=provision";
        // Swaps whatever action the base URL names, e.g. index.php?action=provision&x=1 becomes
        // index.php?action=register_push&x=1; a URL with no action parameter is used unchanged.
        var url = System.Text.RegularExpressions.Regex.Replace(baseUrl, "action=[^&]*", "action=register_push");

        var body = JsonSerializer.Serialize(new { push_token = pushToken, push_type = pushType });
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        try
        {
            using var res = await _http.SendAsync(req);
            var raw = await res.Content.ReadAsStringAsync();
            // Only the first eight characters of the push token reach the log, followed by an
            // ellipsis; tokens of eight or fewer are logged whole.
            var tokenLog = pushToken.Length > 8 ? pushToken.Substring(0, 8) + "…" : pushToken;
            _log($"PUSH register {pushType} {tokenLog} HTTP {(int)res.StatusCode}; {Redact(raw)}");
            // Returns the HTTP status as is; 0 stands for skipped, or failed before any response
            // arrived.
            return (int)res.StatusCode;
        }
        catch (Exception ex)
        {
            _log("PUSH register error " + ex.Message);
            return 0;
        }
    }

    /// <summary>Best-effort heartbeat. Never throws.</summary>
    public async Task SendHeartbeatAsync(AppConfig cfg, string deviceId, string eventName)
    {
        var url = cfg.Services?.HeartbeatUrl;
        if (string.IsNullOrWhiteSpace(url)) return;

        try
        {
            var sb = new StringBuilder(url);
            // A token already present in the configured URL is kept. Otherwise the configuration's
            // heartbeat token is appended, falling back to the constant.
            if (url.IndexOf("token=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                var token = FirstNonEmpty(cfg.HeartbeatToken, HeartbeatToken);
                sb.Append(url.Contains("?") ? "&" : "?");
                sb.Append("token=").Append(Uri.EscapeDataString(token));
            }
            // device_id and event are always added; mac and ip are added only when they were
            // found.
            sb.Append("&device_id=").Append(Uri.EscapeDataString(deviceId));
            var mac = MacAddress();
            // The MAC is bare uppercase hex, so it goes in unescaped.
            if (!string.IsNullOrEmpty(mac)) sb.Append("&mac=").Append(mac);
            var ip = LocalIPAddress();
            if (!string.IsNullOrEmpty(ip)) sb.Append("&ip=").Append(Uri.EscapeDataString(ip));
            sb.Append("&event=").Append(Uri.EscapeDataString(eventName));

            using var req = new HttpRequestMessage(HttpMethod.Get, sb.ToString());
            using var res = await _http.SendAsync(req);
            // Success logs only the status; the body is read and logged, redacted, only on
            // failure.
            if (res.IsSuccessStatusCode)
                _log($"HEARTBEAT {eventName} HTTP {(int)res.StatusCode}");
            else
            {
                var raw = await res.Content.ReadAsStringAsync();
                _log($"HEARTBEAT {eventName} HTTP {(int)res.StatusCode}; {Redact(raw)}");
            }
        }
        catch (Exception ex)
        {
            _log("HEARTBEAT error " + ex.Message);
        }
    }
    public static string MacAddress()
    {
        // A cached empty string means an earlier scan found nothing, so null is returned without
        // scanning again.
        if (_cachedMac != null) return _cachedMac.Length > 0 ? _cachedMac : null;
        // An exception anywhere in the scan is swallowed and cached as not found, the same as an
        // empty scan.
        try
        {
            NetworkInterface best = null;
            // Takes the first interface that is up with a 6-byte hardware address; if none is up,
            // the first 6-byte one seen is kept as the fallback.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                var bytes = nic.GetPhysicalAddress().GetAddressBytes();
                if (bytes.Length != 6) continue;
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    best = nic;
                    break;
                }
                if (best == null) best = nic;
            }
            if (best != null)
            {
                // Each byte becomes two uppercase hex digits, e.g. 00 1A 2B 3C 4D 5E gives
                // "001A2B3C4D5E", so six bytes always give 12 characters.
                var mac = string.Concat(Array.ConvertAll(best.GetPhysicalAddress().GetAddressBytes(), b => b.ToString("X2")));
                if (mac.Length == 12) { _cachedMac = mac; return mac; }
            }
        }
        catch { }
        _cachedMac = ""; // don't keep re-scanning each heartbeat
        return null;
    }

    /// <summary>The first non-blank of the candidates, or <c>null</c>.</summary>
    private static string FirstNonEmpty(params string[] values)
    {
        // Whitespace-only strings count as empty; when no candidate is left, null is returned.
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v)) return v;
        return null;
    }

    public static string LocalIPAddress()
    {
        // Any socket failure, such as having no route, makes the method return null.
        try
        {
            // connect a UDP socket (no packets sent) to learn the outbound interface address
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                socket.Connect("8.8.8.8", 65530);
                return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
            }
        }
        catch { return null; }
    }

    public async Task<List<string>> GetCommandsAsync(AppConfig cfg, string deviceId)
    {
        var commands = new List<string>();
        // Nothing is requested unless both a commands URL and a device token exist; the empty list
        // comes back instead.
        if (string.IsNullOrWhiteSpace(cfg.Services?.CommandsUrl) || string.IsNullOrWhiteSpace(cfg.Device?.DeviceToken))
            return commands;
        try
        {
            var url = cfg.Services.CommandsUrl;
            // device_id is joined with & or ?, depending on whether the URL already has a query.
            url = url + (url.Contains("?") ? "&" : "?") + "device_id=" + Uri.EscapeDataString(deviceId);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cfg.Device.DeviceToken);
            using var res = await _http.SendAsync(req);
            var raw = await res.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(raw))
            {
                _log($"COMMANDS HTTP {(int)res.StatusCode}; no pending commands");
                return commands;
            }
            _log($"COMMANDS HTTP {(int)res.StatusCode}; {Redact(raw)}");
            // Error statuses are logged but not parsed.
            if (!res.IsSuccessStatusCode) return commands;
            // Three shapes are accepted: a top-level array, an object holding a commands array, or
            // an object with a single command string.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array) Collect(root, commands);
            else if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("commands", out var arr)) Collect(arr, commands);
                else if (root.TryGetProperty("command", out var single) && single.ValueKind == JsonValueKind.String)
                    commands.Add(single.GetString() ?? "");
            }
        }
        catch (Exception ex) { _log("COMMANDS error " + ex.Message); }
        // Malformed JSON and network errors are caught above, so the list holds whatever was
        // collected before the failure.
        return commands;
    }

    /// <summary>
    /// Appends non-blank strings from an array, taking plain strings or an object's command string;
    /// other elements and non-arrays are ignored. For example, ["ring", {"command":"sync"}, 5, ""]
    /// adds ring and sync.
    /// </summary>
    private static void Collect(JsonElement array, List<string> into)
    {
        if (array.ValueKind != JsonValueKind.Array) return;
        foreach (var e in array.EnumerateArray())
        {
            if (e.ValueKind == JsonValueKind.String)
            {
                var s = e.GetString();
                if (!string.IsNullOrWhiteSpace(s)) into.Add(s);
            }
            else if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("command", out var c)
                     && c.ValueKind == JsonValueKind.String)
            {
                var s = c.GetString();
                if (!string.IsNullOrWhiteSpace(s)) into.Add(s);
            }
        }
    }

    private static string Redact(string raw)
    {
        // Null and empty give an empty string. Otherwise JSON values of the listed keys are
        // masked, e.g. "device_token":"abc" becomes "device_token":"***". Query values are masked
        // next, so token=xyz&a=1 becomes token=***&a=1, and names ending in key such as api_key=
        // are caught too.
        if (string.IsNullOrEmpty(raw)) return "";
        // Never write full secrets to the log — redact before, never after.
        var red = System.Text.RegularExpressions.Regex.Replace(
            raw, "(\"(?:password|device_token|auth_token|token|heartbeat_token|calltrust_key|api_key)\"\\s*:\\s*\")[^\"]*(\")",
            "$1***$2", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Also in query strings, where tokens travel on GET requests.
        red = System.Text.RegularExpressions.Regex.Replace(
            red, "((?:token|key|password)=)[^&\\s\"]+", "$1***",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Caps the logged text at 4000 characters plus an ellipsis.
        return red.Length <= 4000 ? red : red.Substring(0, 4000) + "…";
    }

    /// <summary>
    /// Builds a fresh options object on each call, matching property names regardless of case.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new() { PropertyNameCaseInsensitive = true };
}
