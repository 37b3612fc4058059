/*
 * Two groups of JSON-mapped types: LocalSettings, which reads and writes its own file, and
 * AppConfig with its nested sections, which only map snake_case JSON names to properties.
 * LocalSettings.Load remembers the path it was given, so later Save calls write back to that same
 * file, including the one at the end of each AddRecent. Load and Save swallow every exception, so
 * a missing, unreadable or malformed file gives default settings rather than an error. AppConfig's
 * computed properties take each service value from a preferred section and fall back to
 * ServicesInfo when that value is blank. Property initialisers act as defaults only when the JSON
 * omits the key.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvsaLin;

/// <summary>
/// The local file: only what each machine decides for itself. The sound
/// devices, the volume, the language, the recent calls. The account, the
/// codecs, the ports – all of that arrives in the registration.
/// </summary>
public sealed class LocalSettings
{
    [JsonPropertyName("speaker_id")] public string? SpeakerId { get; set; }
    [JsonPropertyName("mic_id")] public string? MicId { get; set; }
    [JsonPropertyName("speaker_name")] public string? SpeakerName { get; set; }
    [JsonPropertyName("mic_name")] public string? MicName { get; set; }
    /// <summary>
    /// Nothing here clamps the volume; 100 is used only when the file lacks the key.
    /// </summary>
    [JsonPropertyName("app_volume")] public int AppVolume { get; set; } = 100;
    [JsonPropertyName("dnd")] public bool Dnd { get; set; }
    [JsonPropertyName("app_muted")] public bool AppMuted { get; set; }
    [JsonPropertyName("language")] public string Language { get; set; } = "en";
    [JsonPropertyName("shortcut_created")] public bool ShortcutCreated { get; set; }
    /// <summary>
    /// AddRecent keeps this list newest first and trims it to 50 entries; a longer list read from
    /// the file stays as it is until the next AddRecent.
    /// </summary>
    [JsonPropertyName("recents")] public List<CallEntry> Recents { get; set; } = new();

    /// <summary>
    /// Kept out of the JSON so the file never stores its own location; it stays empty on an
    /// instance made with new, and Save then does nothing.
    /// </summary>
    [JsonIgnore] private string _path = "";

    public static LocalSettings Load(string path)
    {
        LocalSettings s;
        try
        {
            // A file that holds the JSON literal null deserialises to null and falls back to
            // defaults, the same as a missing file.
            s = File.Exists(path)
                ? JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(path)) ?? new LocalSettings()
                : new LocalSettings();
        }
        catch { s = new LocalSettings(); }
        // The path is set even after a failed read, so the next Save overwrites an unreadable file
        // with the current settings.
        s._path = path;
        return s;
    }

    public void Save()
    {
        try
        {
            // Instances that did not come from Load have no path and are never written.
            if (string.IsNullOrEmpty(_path)) return;
            var dir = Path.GetDirectoryName(_path);
            // A bare file name gives an empty directory, so the file goes to the current directory
            // and no folder is created.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The whole object is rewritten each time; any failure is ignored, so a caller cannot
            // tell that a save was lost.
            File.WriteAllText(_path, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public void AddRecent(string number, string direction, int seconds)
    {
        // A blank number is neither recorded nor saved.
        if (string.IsNullOrWhiteSpace(number)) return;
        // Inserting at index 0 keeps the newest call first; When is local time, not UTC.
        Recents.Insert(0, new CallEntry
        {
            Number = number,
            When = DateTime.Now,
            Direction = direction,
            Seconds = seconds
        });
        while (Recents.Count > 50) Recents.RemoveAt(Recents.Count - 1);
        // Every recorded call causes a full rewrite of the settings file.
        Save();
    }
}

/// <summary>
/// Root of the provisioned configuration. Any section whose key is absent from the JSON is null, so
/// readers need null checks at each level.
/// </summary>
public sealed class AppConfig
{
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
    [JsonPropertyName("config_version")] public long ConfigVersion { get; set; }
    [JsonPropertyName("device")] public DeviceInfo? Device { get; set; }
    [JsonPropertyName("account")] public AccountInfo? Account { get; set; }
    [JsonPropertyName("registration")] public RegistrationInfo? Registration { get; set; }
    [JsonPropertyName("nat")] public NatInfo? Nat { get; set; }
    [JsonPropertyName("audio")] public AudioInfo? Audio { get; set; }
    [JsonPropertyName("features")] public FeatureInfo? Features { get; set; }
    [JsonPropertyName("ui")] public UiInfo? Ui { get; set; }
    [JsonPropertyName("management")] public ManagementInfo? Management { get; set; }
    [JsonPropertyName("services")] public ServicesInfo? Services { get; set; }
    [JsonPropertyName("security")] public SecurityInfo? Security { get; set; }
    [JsonPropertyName("telephony")] public TelephonyInfo? Telephony { get; set; }

    /// <summary>
    /// Example: Security.CallTrustKey is "  " and Services.CallTrustKey is "k", so the result is
    /// "k". When the Security value is blank, the Services value is returned as it is, even if it
    /// is null or blank too.
    /// </summary>
    public string? CallTrustKey =>
        string.IsNullOrWhiteSpace(Security?.CallTrustKey) ? Services?.CallTrustKey : Security.CallTrustKey;
    public string? CallTrustUrl =>
        string.IsNullOrWhiteSpace(Security?.CallTrustUrl) ? Services?.CallTrustUrl : Security.CallTrustUrl;
    public string? HeartbeatToken =>
        string.IsNullOrWhiteSpace(Security?.HeartbeatToken) ? Services?.HeartbeatToken : Security.HeartbeatToken;
    /// <summary>
    /// Same fallback, but the preferred source is the Management section instead of Security.
    /// </summary>
    public string? UpdateUrl =>
        string.IsNullOrWhiteSpace(Management?.UpdateUrl) ? Services?.UpdateUrl : Management.UpdateUrl;
}

public sealed class SecurityInfo
{
    [JsonPropertyName("calltrust_key")] public string? CallTrustKey { get; set; }
    [JsonPropertyName("calltrust_url")] public string? CallTrustUrl { get; set; }
    [JsonPropertyName("heartbeat_token")] public string? HeartbeatToken { get; set; }
    [JsonPropertyName("api_key")] public string? ApiKey { get; set; }
}

/// <summary>
/// These defaults apply only when the JSON has a registration object that lacks a key; with no such
/// object, Registration is null and none of these values exist.
/// </summary>
public sealed class RegistrationInfo
{
    [JsonPropertyName("expires")] public int Expires { get; set; } = 600;
    [JsonPropertyName("retry")] public int Retry { get; set; } = 30;
    [JsonPropertyName("keep_alive")] public bool KeepAlive { get; set; } = true;
    [JsonPropertyName("keep_alive_interval")] public int KeepAliveInterval { get; set; } = 30;
    [JsonPropertyName("rport")] public bool Rport { get; set; } = true;
    [JsonPropertyName("session_timer")] public bool SessionTimer { get; set; } = true;
    [JsonPropertyName("session_timer_expire")] public int SessionTimerExpire { get; set; } = 1800;
    [JsonPropertyName("session_timer_min_se")] public int SessionTimerMinSe { get; set; } = 90;
}

public sealed class NatInfo
{
    [JsonPropertyName("stun_enable")] public bool StunEnable { get; set; }
    [JsonPropertyName("stun_server")] public string? StunServer { get; set; }
    [JsonPropertyName("stun_port")] public int StunPort { get; set; }
    [JsonPropertyName("turn_enable")] public bool TurnEnable { get; set; }
    [JsonPropertyName("turn_server")] public string? TurnServer { get; set; }
    /// <summary>
    /// Only TurnPort has a default; StunPort and TurnTlsPort are 0 when absent.
    /// </summary>
    [JsonPropertyName("turn_port")] public int TurnPort { get; set; } = 3478;
    [JsonPropertyName("turn_tls_port")] public int TurnTlsPort { get; set; }
    [JsonPropertyName("turn_transport")] public string? TurnTransport { get; set; }
    [JsonPropertyName("turn_username")] public string? TurnUsername { get; set; }
    [JsonPropertyName("turn_password")] public string? TurnPassword { get; set; }
}

public sealed class AudioInfo
{
    /// <summary>
    /// An absent codec list becomes an empty array, not null.
    /// </summary>
    [JsonPropertyName("codecs")] public string[] Codecs { get; set; } = Array.Empty<string>();
    [JsonPropertyName("dtmf_type")] public string? DtmfType { get; set; }
    [JsonPropertyName("dtmf_payload")] public int DtmfPayload { get; set; }
}

public sealed class FeatureInfo
{
    [JsonPropertyName("hold")] public bool Hold { get; set; }
    [JsonPropertyName("mute")] public bool Mute { get; set; }
    [JsonPropertyName("transfer")] public bool Transfer { get; set; }
    [JsonPropertyName("attended_transfer")] public bool AttendedTransfer { get; set; }
    [JsonPropertyName("conference")] public bool Conference { get; set; }
    [JsonPropertyName("call_waiting")] public bool CallWaiting { get; set; }
    /// <summary>
    /// CallerLookup, Blf and SpeedDial default to on; every other feature is off unless the JSON
    /// turns it on.
    /// </summary>
    [JsonPropertyName("caller_lookup")] public bool CallerLookup { get; set; } = true;
    [JsonPropertyName("video")] public bool Video { get; set; }
    [JsonPropertyName("blf")] public bool Blf { get; set; } = true;
    [JsonPropertyName("speed_dial")] public bool SpeedDial { get; set; } = true;
}

public sealed class UiInfo
{
    [JsonPropertyName("allow_sip_edit")] public bool AllowSipEdit { get; set; }
    [JsonPropertyName("allow_audio_settings")] public bool AllowAudioSettings { get; set; }
    [JsonPropertyName("show_advanced_settings")] public bool ShowAdvancedSettings { get; set; }
}

public sealed class ManagementInfo
{
    [JsonPropertyName("update_url")] public string? UpdateUrl { get; set; }
    /// <summary>
    /// These defaults, like the other section defaults, apply only when a management object is
    /// present.
    /// </summary>
    [JsonPropertyName("heartbeat_interval")] public int HeartbeatInterval { get; set; } = 60;
    [JsonPropertyName("provisioning_interval")] public int ProvisioningInterval { get; set; } = 900;
    [JsonPropertyName("full_refresh_interval")] public int FullRefreshInterval { get; set; } = 86400;
}

public sealed class ServicesInfo
{
    [JsonPropertyName("heartbeat_url")] public string? HeartbeatUrl { get; set; }
    [JsonPropertyName("provisioning_url")] public string? ProvisioningUrl { get; set; }
    [JsonPropertyName("commands_url")] public string? CommandsUrl { get; set; }
    [JsonPropertyName("calltrust_key")] public string? CallTrustKey { get; set; }
    [JsonPropertyName("calltrust_url")] public string? CallTrustUrl { get; set; }
    [JsonPropertyName("heartbeat_token")] public string? HeartbeatToken { get; set; }
    [JsonPropertyName("update_url")] public string? UpdateUrl { get; set; }
}

public sealed class TelephonyInfo
{
    /// <summary>
    /// Absent lists become empty arrays, so entries can be enumerated without a null check once
    /// Telephony itself exists.
    /// </summary>
    [JsonPropertyName("blf")] public BlfEntry[] Blf { get; set; } = Array.Empty<BlfEntry>();
    [JsonPropertyName("speed_dial")] public SpeedDialEntry[] SpeedDial { get; set; } = Array.Empty<SpeedDialEntry>();
    [JsonPropertyName("conference_room")] public string? ConferenceRoom { get; set; }
}

public sealed class AccountInfo
{
    [JsonPropertyName("server")] public string? Server { get; set; }
    /// <summary>
    /// Port defaults to 5060 and Enabled to true when the account object omits them.
    /// </summary>
    [JsonPropertyName("port")] public int Port { get; set; } = 5060;
    [JsonPropertyName("transport")] public string? Transport { get; set; }
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("auth_username")] public string? AuthUsername { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
    [JsonPropertyName("extension")] public string? Extension { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("domain")] public string? Domain { get; set; }
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
}

public sealed class DeviceInfo
{
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
    [JsonPropertyName("device_token")] public string? DeviceToken { get; set; }
}

public sealed class BlfEntry
{
    [JsonPropertyName("extension")] public string? Extension { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
}

public sealed class SpeedDialEntry
{
    [JsonPropertyName("number")] public string? Number { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
}

public sealed class CallEntry
{
    [JsonPropertyName("number")] public string Number { get; set; } = "";
    [JsonPropertyName("when")] public DateTime When { get; set; }
    /// <summary>
    /// "out" applies only to entries read without a direction; AddRecent always sets one.
    /// </summary>
    [JsonPropertyName("direction")] public string Direction { get; set; } = "out";
    [JsonPropertyName("seconds")] public int Seconds { get; set; }
}
