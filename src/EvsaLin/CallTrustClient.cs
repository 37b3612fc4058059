using System.Text;
using System.Text.Json;

namespace EvsaLin;

/// <summary>
/// Looks up who is calling, through the CallTrust server.
/// </summary>
internal sealed class CallTrustClient
{
    // Used when the configuration names no address of its own.
    private const string DefaultBaseUrl = "https://calltrust.co.il/verify-link/";

    private readonly HttpClient _http;
    private readonly Action<string> _log;

    public CallTrustClient(Action<string> log)
    {
        _log = log;
        // Each lookup is bounded at three seconds; past that HttpClient cancels it and the lookup
        // ends as a timeout with nothing returned.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CallTrust/1.0");
        _http.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// A number as the call arrived – with or without the leading 00 or 972 –
    /// in the single form it is looked up as: digits only, starting with 0.
    /// Nothing when fewer than nine digits remain.
    /// </summary>
    public static string? Normalise(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var digits = new StringBuilder();
        foreach (var c in raw)
            if (char.IsDigit(c)) digits.Append(c);
        var s = digits.ToString();
        if (s.Length == 0) return null;
        // The 00 prefix goes first so that "00972…" also reaches the 972 rule, e.g. "+972
        // 50-123-4567" gives "972501234567", then "0501234567".
        if (s.StartsWith("00")) s = s[2..];
        if (s.StartsWith("972")) s = "0" + s[3..];
        // Nine digits without the leading 0, e.g. "501234567", become "0501234567".
        if (s.Length == 9 && !s.StartsWith("0")) s = "0" + s;
        return s.Length >= 9 ? s : null;
    }

    /// <summary>
    /// Nothing at all when the number cannot be looked up, or when the
    /// service does not answer.
    /// </summary>
    public async Task<CallerLookup?> LookupAsync(string? rawNumber, string? apiKey, string? baseUrl)
    {
        var number = Normalise(rawNumber);
        // Without a key nothing is sent, and the caller sees the same null as for a failed lookup.
        if (number == null || string.IsNullOrWhiteSpace(apiKey)) return null;

        var url = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl;
        // The number is added as the last path segment, so a base given without a trailing slash
        // gets one.
        if (!url.EndsWith("/")) url += "/";
        url += Uri.EscapeDataString(number);

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("X-API-Key", apiKey);
            using var res = await _http.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                _log($"CALLTRUST HTTP {(int)res.StatusCode} for {number}");
                return null;
            }
            // A malformed body throws and is caught below; a body of JSON null returns null
            // without logging.
            var parsed = JsonSerializer.Deserialize<CallerLookup>(body);
            if (parsed != null) _log($"CALLTRUST {number} found={parsed.Found}");
            return parsed;
        }
        catch (TaskCanceledException)
        {
            _log("CALLTRUST timeout for " + number);
            return null;
        }
        catch (Exception ex)
        {
            _log("CALLTRUST error: " + ex.Message);
            return null;
        }
    }
}
