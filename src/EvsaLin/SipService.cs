/*
 * A softphone service built on SIPSorcery that turns one SIP account into registration, calls with
 * audio, transfers, conferences and busy-lamp states, and reports progress through events and a
 * log callback. Start calls Stop first, then builds the transport for the configured protocol,
 * wires the main user agent's events and starts registration. Registration reports all pass
 * through SetRegistration, which starts the dialog subscriptions on the first success and stops
 * them when registration is lost. Each main or consult call gets its own media session and SDL
 * audio device, which CleanupMedia or CleanupConsult close again. A ringing inbound call waits in
 * _incoming until it is answered, rejected, cancelled or dropped by Hangup, and extension states
 * are shared with the UI under _blfLock.
 */
using System.Net;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace EvsaLin;

/// <summary>
/// SIPSorcery-based SIP/RTP stack.
/// Implements registration, outbound calling with audio, answering inbound calls,
/// hangup, hold/mute, DTMF, and blind transfer.
/// </summary>
internal sealed class SipService : IDisposable
{
    /// <summary>
    /// Receives all diagnostic text; the constructor also hands it to the library log bridge, and
    /// each audio device, TURN client and relay session gets it too.
    /// </summary>
    private readonly Action<string> _log;
    /// <summary>
    /// Created in Start and shared by the registrar, the main and consult user agents and every
    /// subscription client; Stop shuts it down only after those are stopped.
    /// </summary>
    private SIPTransport? _transport;
    private SIPRegistrationUserAgent? _registrar;
    /// <summary>
    /// The single user agent for the main call, whether placed or answered; its events drive
    /// CallStateChanged, and most public calls return early while it is null.
    /// </summary>
    private SIPUserAgent? _ua;
    /// <summary>
    /// Media session of the current main call, replaced on each call and closed by CleanupMedia.
    /// </summary>
    private VoIPMediaSession? _media;
    /// <summary>
    /// Set only when a TURN allocation succeeded for the current call, so CleanupMedia knows there
    /// is a relay to dispose.
    /// </summary>
    private TurnClient? _turnClient;
    private PcmAudioEndPoint? _audio;
    /// <summary>
    /// A ringing inbound call that has been accepted for signalling but not answered; while it is
    /// set, OnIncomingCall turns further callers away as busy.
    /// </summary>
    private SIPServerUserAgent? _incoming;
    /// <summary>SIP event subscriptions (one per extension).</summary>
    private readonly List<SIPNotifierClient> _blfClients = new();
    /// <summary>
    /// Guarded by _blfLock because notifications update these lines while the UI reads BlfLines;
    /// the client list beside it is only touched in StartBlf and StopBlf.
    /// </summary>
    private readonly List<BlfLine> _blfLines = new();
    private readonly object _blfLock = new();
    /// <summary>Fires when any extension changes state.</summary>
    public event Action? BlfChanged;

    /// <summary>Snapshot of the extension states for the UI.</summary>
    public IReadOnlyList<BlfLine> BlfLines
    {
        get
        {
            lock (_blfLock)
            {
                // Each line is copied into a new BlfLine, so the UI never holds the objects that
                // OnBlfNotification keeps changing; three configured extensions yield a
                // three-element array.
                var copy = new BlfLine[_blfLines.Count];
                for (int i = 0; i < _blfLines.Count; i++)
                    copy[i] = new BlfLine { Extension = _blfLines[i].Extension, Label = _blfLines[i].Label, State = _blfLines[i].State };
                return copy;
            }
        }
    }

    // Second call leg used while performing an attended transfer
    // (the first call is parked on hold while this is being placed).
    private SIPUserAgent? _consultUa;
    private VoIPMediaSession? _consultMedia;
    private PcmAudioEndPoint? _consultAudio;

    /// <summary>
    /// Kept from Start so calls, codecs, TURN and subscriptions all read the same settings; while
    /// it is null, CallAsync and the transfer methods return false.
    /// </summary>
    private AppConfig? _cfg;
    /// <summary>
    /// Configured audio device names as seen by the user
    /// (resolved to SDL device names at the moment a channel is opened).
    /// </summary>
    private string _playbackDevice = "";
    private string _recordDevice = "";

    /// <summary>Public IP learned via STUN.</summary>
    private IPAddress? _publicIp;

    /// <summary>
    /// Read only by OnIncomingCall, which rejects with 480 Temporarily Unavailable while it is on.
    /// </summary>
    public bool DndEnabled { get; set; }
    public bool IsRegistered { get; private set; }
    /// <summary>
    /// False whenever _ua is null, which is the case before Start and after Stop.
    /// </summary>
    public bool IsCallActive => _ua?.IsCallActive == true;
    public bool HasConsultCall => _consultUa?.IsCallActive == true;
    public string RegistrationStatus { get; private set; } = "Connecting…";
    public string RemoteParty { get; private set; } = "";

    /// <summary>
    /// Raised on every SetRegistration call, even when neither the flag nor the text changed.
    /// </summary>
    public event Action<bool, string>? RegistrationChanged;
    /// <summary>Connection changes AND the failed-call reason.</summary>
    public event Action<SipCallState, string>? CallStateChanged;

    public SipService(Action<string> log)
    {
        _log = log;
        SipSorceryLogBridge.Install(log);
        // SDL2 must be up before the device picker runs.
        SdlAudioDevice.Init(_log);
    }

    /// <summary>Speaker names offered in Settings.</summary>
    public static List<string> PlaybackDevices() => SdlAudioDevice.Devices(false);

    /// <summary>Microphone names offered in Settings.</summary>
    public static List<string> RecordingDevices() => SdlAudioDevice.Devices(true);

    /// <summary>
    /// Brings up the SIP transport and starts registering.
    /// </summary>
    public void Start(AppConfig cfg, string playbackDevice, string recordDevice)
    {
        // Stopping first means a restart with new settings unregisters, hangs up and frees the old
        // transport before anything new is built.
        Stop();
        _cfg = cfg;
        _playbackDevice = playbackDevice;
        _recordDevice = recordDevice;
        var account = cfg.Account;
        // With no account or a blank server nothing is created, so _transport and _ua stay null
        // and call methods return false.
        if (account is null || string.IsNullOrWhiteSpace(account.Server))
        {
            SetRegistration(false, "No SIP account");
            return;
        }

        try
        {
            _transport = new SIPTransport();
            // Null or unknown values fall back to UDP; for example " TLS " becomes "tls" and
            // "sctp" becomes UDP.
            var transport = (account.Transport ?? "udp").Trim().ToLowerInvariant();
            if (transport == "tls")
                _transport.AddSIPChannel(new SIPTLSChannel(new IPEndPoint(IPAddress.Any, 0))); // port 0 = ephemeral
            else if (transport == "tcp")
                _transport.AddSIPChannel(new SIPTCPChannel(new IPEndPoint(IPAddress.Any, 0)));
            else
                _transport.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(IPAddress.Any, 0)));
            // Only REGISTER and INVITE traffic is traced in both directions; other methods such as
            // SUBSCRIBE are not logged here.
            _transport.SIPRequestOutTraceEvent += (local, remote, req) =>
            {
                if (req.Method == SIPMethodsEnum.REGISTER || req.Method == SIPMethodsEnum.INVITE)
                {
                    var contact = req.Header.Contact is { Count: > 0 } c ? c[0].ToString() : "(none)";
                    _log($"SIP OUT {req.Method} -> {remote}  cseq={req.Header.CSeq}  from={req.Header.From?.FromURI}  to={req.Header.To?.ToURI}  contact={contact}  auth={(req.Header.AuthenticationHeaders.Count > 0 ? "yes" : "no")}");
                }
            };
            _transport.SIPResponseInTraceEvent += (local, remote, resp) =>
            {
                if (resp.Header.CSeqMethod == SIPMethodsEnum.REGISTER || resp.Header.CSeqMethod == SIPMethodsEnum.INVITE)
                {
                    // The realm comes from the first authentication header of a challenge and is
                    // appended only when it is non-empty.
                    var realm = resp.Header.AuthenticationHeaders.Count > 0 ? resp.Header.AuthenticationHeaders[0].SIPDigest.Realm ?? "" : "";
                    _log($"SIP IN  {resp.StatusCode} {resp.ReasonPhrase} ({resp.Header.CSeqMethod} cseq={resp.Header.CSeq}){(realm.Length > 0 ? $"  realm={realm}" : "")}");
                }
            };

            _ua = new SIPUserAgent(_transport, null); // outbound caller
            _ua.ClientCallTrying += (uac, resp) => CallStateChanged?.Invoke(SipCallState.Calling, RemoteParty);
            _ua.ClientCallRinging += (uac, resp) => CallStateChanged?.Invoke(SipCallState.Ringing, RemoteParty);
            _ua.ClientCallAnswered += (uac, resp) => CallStateChanged?.Invoke(SipCallState.Connected, RemoteParty);
            // The raw error goes to the log, while listeners get the shorter text from Describe.
            _ua.ClientCallFailed += (uac, error, resp) =>
            {
                _log($"SIP call failed: {error}");
                CallStateChanged?.Invoke(SipCallState.Failed, Describe(error, resp));
            };

            // Media is released before Idle is reported, so a listener reacting to Idle finds no
            // open audio device or session.
            _ua.OnCallHungup += (dialogue) =>
            {
                CleanupMedia();
                CallStateChanged?.Invoke(SipCallState.Idle, "Call ended");
            };
            _ua.OnIncomingCall += OnIncomingCall;
            _ua.OnTransferNotify += (sipFrag) => _log($"SIP transfer notify: {sipFrag}");

            // Log the peer-initiated hold transitions.
            _ua.RemotePutOnHold += () => _log("SIP remote put us on hold");
            _ua.RemoteTookOffHold += () => _log("SIP remote took us off hold");

            // The first non-blank of AuthUsername, Username and Extension wins; AuthUsername ""
            // with Username "2001" gives "2001".
            var user = FirstNonEmpty(account.AuthUsername, account.Username, account.Extension) ?? "";
            // For port 5060 over TCP this gives "sip:<server>:5060;transport=tcp"; UDP adds no
            // parameter, and the port is used as configured, even when it is zero.
            var reg = $"sip:{account.Server}:{account.Port}{(transport == "tls" ? ";transport=tls" : transport == "tcp" ? ";transport=tcp" : "")}";
            // Expiry falls back to 600 seconds and retry to 30 when the section is missing or the
            // value is not positive.
            var expiry = cfg.Registration is { Expires: > 0 } r ? r.Expires : 600;
            var retry = cfg.Registration is { Retry: > 0 } rr ? rr.Retry : 30;

            // STUN and the user agent are set up before the Enabled check, so a disabled account
            // still leaves _ua usable for CallAsync; only registration is skipped.
            ResolveStun(cfg);

            if (!account.Enabled)
            {
                _log("SIP account disabled by provisioning — not registering");
                SetRegistration(false, "Account disabled");
                return;
            }

            PrewarmDns(account.Server);
            _log($"SIP registering {user} at {reg} (expiry {expiry}s, retry {retry}s)");
            SetRegistration(false, "Registering…");
            // Every registration outcome goes through SetRegistration, which also starts or stops
            // the extension subscriptions on each transition.
            _registrar = new SIPRegistrationUserAgent(_transport, user, account.Password ?? "", reg, expiry, 60, retry, 3, false, true);
            _registrar.RegistrationSuccessful += (uri, resp) => SetRegistration(true, "Registered");
            _registrar.RegistrationFailed += (uri, resp, err) =>
            {
                _log($"SIP registration failed: {err}");
                SetRegistration(false, "Registration failed");
            };
            // Temporary failures change the status text without a log line, unlike hard failures.
            _registrar.RegistrationTemporaryFailure += (uri, resp, err) => SetRegistration(false, "Retrying…");
            _registrar.RegistrationRemoved += (uri, resp) => SetRegistration(false, "Unregistered");

            _registrar.Start();
        }
        catch (Exception ex)
        {
            // Objects built before the exception stay in their fields; the next Stop or Start
            // tears them down.
            _log($"SIP start failed: {ex}");
            SetRegistration(false, "SIP error");
        }
    }

    public void Stop()
    {
        // Teardown runs subscriptions, registration, main call, consult leg and media in that
        // order, and the transport goes last because all of them send through it. Each step
        // swallows its own errors so the later ones still run.
        StopBlf();
        try { _registrar?.Stop(true); } catch { }
        _registrar = null;
        try { if (_ua?.IsCallActive == true) _ua.Hangup(); } catch { }
        CleanupConsult();
        CleanupMedia();
        _ua = null;
        try { _transport?.Shutdown(); } catch { }
        _transport = null;
        // Cleared directly, so no RegistrationChanged event is raised for a Stop.
        IsRegistered = false;
    }

    private void SetRegistration(bool registered, string status)
    {
        // The previous value lets the method act only on edges: false to true starts
        // subscriptions, true to false stops them, and a repeated "Registered" from a refresh
        // leaves them alone.
        var wasRegistered = IsRegistered;
        IsRegistered = registered;
        RegistrationStatus = status;
        RegistrationChanged?.Invoke(registered, status);

        // Once we are registered, hook extension presence.
        if (registered && !wasRegistered && _cfg is not null)
            StartBlf(_cfg);
        else if (!registered && wasRegistered)
            StopBlf();
    }

    /// <summary>
    /// Subscribes to the dialog event package for each
    /// configured telephony.Blf extension and folds the
    /// application/dialog-info+xml state into the grid.
    /// </summary>
    private void StartBlf(AppConfig cfg)
    {
        // Stopping first keeps a second start from duplicating lines or subscriptions. Missing
        // entries, transport or account return early, and a Features section only disables
        // subscriptions when Blf is explicitly false.
        StopBlf();
        var entries = cfg.Telephony?.Blf;
        var account = cfg.Account;
        if (entries is null || entries.Length == 0 || _transport is null || account is null)
            return;
        // Backend-disabled extension states -> no grid subscriptions.
        if (cfg.Features is { Blf: false })
            return;
        var domain = FirstNonEmpty(account.Domain, account.Server) ?? "";
        var authUser = FirstNonEmpty(account.AuthUsername, account.Username, account.Extension) ?? "";

        foreach (var e in entries)
        {
            if (string.IsNullOrWhiteSpace(e.Extension))
                continue;
            // A blank label falls back to the extension, so entry "2001" with no label shows
            // "2001".
            var line = new BlfLine { Extension = e.Extension, Label = string.IsNullOrWhiteSpace(e.Label) ? e.Extension : e.Label };
            // The line is added before the subscribe attempt, so an extension whose client throws
            // still appears in the grid with its initial state.
            lock (_blfLock) _blfLines.Add(line);
            try
            {
                // Extension "2001" and domain "host" give the target 2001@host; Domain falls back
                // to Server when it is blank.
                var target = SIPURI.ParseSIPURIRelaxed(e.Extension + "@" + domain);
                var client = new SIPNotifierClient(_transport, null,
                    SIPEventPackagesEnum.Dialog,
                    target, authUser, domain,
                    account.Password ?? "", 300, null);
                // The handler captures this iteration's line, so each notification updates only
                // its own extension.
                client.NotificationReceived += (package, body) => OnBlfNotification(line, body);
                client.SubscriptionFailed += (u, status, error) =>
                    _log($"BLF subscribe failed for {line.Extension}: {error}");
                client.SubscriptionSuccessful += u => _log($"BLF subscribed to {line.Extension}");
                _blfClients.Add(client);
                client.Start();
            }
            catch (Exception ex)
            {
                _log($"BLF start failed for {e.Extension}: {ex.Message}");
            }
        }
        // Raised once after all lines are added, so the UI can draw the grid before any NOTIFY
        // arrives.
        bool any;
        lock (_blfLock) any = _blfLines.Count > 0;
        if (any) BlfChanged?.Invoke();
    }

    /// <summary>Folds an application/dialog-info+xml body
    /// into the line state (raises BlfChanged only on a real change).</summary>
    private void OnBlfNotification(BlfLine line, string body)
    {
        try
        {
            // "confirmed" in any dialog wins and stops the scan, a ringing-type state gives
            // Ringing otherwise, and everything else, including no dialogs, gives Idle; dialogs
            // [early, confirmed] give Busy and [terminated] gives Idle.
            var document = SIPEventDialogInfo.Parse(body);
            var state = BlfState.Idle;
            foreach (var dialog in document.DialogItems)
            {
                // SIP event dialogs use "trying"/"early" for ringing and
                // "confirmed" for an answered call.
                var s = (dialog.State ?? "").Trim().ToLowerInvariant();
                if (s == "confirmed") { state = BlfState.Busy; break; }
                if (s == "early" || s == "proceeding" || s == "trying") state = BlfState.Ringing;
            }
            bool changed;
            // The compare and set happen under the lock, but the event fires after it is released,
            // so handlers run without holding _blfLock.
            lock (_blfLock)
            {
                changed = line.State != state;
                if (changed) line.State = state;
            }
            if (changed)
            {
                _log($"BLF {line.Extension} -> {state}");
                BlfChanged?.Invoke();
            }
        }
        catch (Exception ex) { _log($"BLF parse failed: {ex.Message}"); }
    }

    /// <summary>
    /// Lines are dropped without raising BlfChanged; the UI learns of the empty grid on its next
    /// read of BlfLines.
    /// </summary>
    private void StopBlf()
    {
        foreach (var c in _blfClients)
            try { c.Stop(); } catch { }
        _blfClients.Clear();
        lock (_blfLock) _blfLines.Clear();
    }

    /// <summary>Kicks off STUN resolution of the
    /// public IP when the NAT settings enable it.</summary>
    private void ResolveStun(AppConfig cfg)
    {
        // Cleared first so a restart never keeps an address learned under old settings; it stays
        // null until the background lookup finishes.
        _publicIp = null;
        var nat = cfg.Nat;
        if (nat is null || !nat.StunEnable || string.IsNullOrWhiteSpace(nat.StunServer))
            return;
        // Zero or negative ports fall back to 3478.
        var port = nat.StunPort > 0 ? nat.StunPort : 3478;
        // The STUN request runs on a background thread so a down StunServer
        // never blocks SIP startup.
        Task.Run(() =>
        {
            try
            {
                // A null result means no reply, which is logged but not treated as an error.
                _publicIp = SIPSorcery.Net.STUNClient.GetPublicIPAddress(nat.StunServer, port);
                _log($"STUN public IP: {_publicIp?.ToString() ?? "(none - no reply, this network may be blocking it)"}");
            }
            catch (Exception ex) { _log($"STUN lookup failed: {ex.Message}"); }
        });
    }

    /// <summary>Applies the configured codec allow-list
    /// to the SIP audio endpoint.</summary>
    private void ApplyCodecs()
    {
        try
        {
            // Null means no usable codec list was configured, and the endpoint keeps every format
            // it supports.
            var allowed = AllowedCodecs();
            if (allowed is null) return;
            // The codec enum's upper-case name is compared with the upper-cased config entries, so
            // a configured "pcmu" keeps the PCMU format.
            _audio?.RestrictFormats(format => allowed.Contains(format.Codec.ToString().ToUpperInvariant()));
            _log($"SIP codecs restricted to {string.Join(", ", allowed)}");
        }
        catch (Exception ex) { _log($"SIP codec restriction failed: {ex.Message}"); }
    }

    /// <summary>
    /// Resolves the device the user picked in Settings
    /// with SDL2. A name that has since vanished falls back to the system
    /// default — and says so in the log.
    /// </summary>
    private string ResolveDevice(string preferred, bool recording)
    {
        // Matching goes from an exact case-insensitive name, to a prefix match, to the first
        // listed device, to "" when the list is empty or the lookup throws; preferred "USB" picks
        // "USB Headset" when no device is named exactly "USB".
        try
        {
            var devices = recording ? RecordingDevices() : PlaybackDevices();
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                foreach (var d in devices)
                    if (string.Equals(d, preferred, StringComparison.OrdinalIgnoreCase))
                        return d;
                // Accept a prefix match before giving up on the configured device.
                foreach (var d in devices)
                    if (d.StartsWith(preferred, StringComparison.OrdinalIgnoreCase))
                        return d;
                _log($"AUDIO {(recording ? "microphone" : "speaker")} '{preferred}' is gone — using the system default");
            }
            // The first listed device serves as the system default, and an empty preference goes
            // straight to it without a log line.
            if (devices.Count > 0) return devices[0];
        }
        catch (Exception ex) { _log($"AUDIO device lookup failed: {ex.Message}"); }
        return "";
    }

    /// <summary>Same codec allow-list for the consult leg.</summary>
    private void ApplyConsultCodecs()
    {
        try
        {
            var allowed = AllowedCodecs();
            if (allowed is null)
                return;
            _consultAudio?.RestrictFormats(format => allowed.Contains(format.Codec.ToString().ToUpperInvariant()));
        }
        catch (Exception ex)
        {
            _log($"SIP consult codec restriction failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Entries are trimmed and upper-cased and blanks dropped, so [" pcma", "", "g722"] gives
    /// ["PCMA", "G722"], and a list of only blanks gives null.
    /// </summary>
    private List<string>? AllowedCodecs()
    {
        var configured = _cfg?.Audio?.Codecs;
        if (configured is null || configured.Length == 0)
            return null; // keep the library's defaults
        var list = new List<string>();
        foreach (var codec in configured)
            if (!string.IsNullOrWhiteSpace(codec))
                list.Add(codec.Trim().ToUpperInvariant());
        return list.Count == 0 ? null : list;
    }

    /// <summary>
    /// As a side effect this assigns _audio for the new call, so callers run CleanupMedia first, or
    /// the previous device would lose its only reference without being closed.
    /// </summary>
    private async Task<VoIPMediaSession?> CreateMediaSessionAsync()
    {
        // SDL2 names resolved against what the machine actually has (see
        // ResolveDevice) — a vanished device falls back to the default.
        var playbackName = ResolveDevice(_playbackDevice, recording: false);
        var recordDevice = ResolveDevice(_recordDevice, recording: true);
        _log($"AUDIO using speaker '{playbackName}' and microphone '{recordDevice}'");
        _audio = new PcmAudioEndPoint(new AudioEncoder(false, false), new SdlAudioDevice(_log, playbackName, recordDevice), _log);
        ApplyCodecs();
        var endPoints = new MediaEndPoints { AudioSink = _audio, AudioSource = _audio };

        // TURN relay first.
        var nat = _cfg?.Nat;
        // TURN is tried only when it is enabled and server, username and password are all
        // non-blank; the port falls back to 3478.
        if (nat is not null && nat.TurnEnable && !string.IsNullOrWhiteSpace(nat.TurnServer)
            && !string.IsNullOrWhiteSpace(nat.TurnUsername) && !string.IsNullOrWhiteSpace(nat.TurnPassword))
        {
            var turn = new TurnClient(nat.TurnServer, nat.TurnPort > 0 ? nat.TurnPort : 3478,
                nat.TurnUsername, nat.TurnPassword, _log);
            // On success the client is kept for CleanupMedia to dispose. On failure it is disposed
            // at once and the call goes on with a plain session.
            if (await turn.AllocateAsync())
            {
                _turnClient = turn;
                return new TurnRelayMediaSession(endPoints, turn, _log) { AcceptRtpFromAny = true };
            }
            _log("TURN: allocation failed, falling back to direct/STUN media for this call");
            turn.Dispose();
        }

        // AcceptRtpFromAny lets the session take RTP from whatever address it arrives from, not
        // only the one given in the remote SDP.
        return new VoIPMediaSession(endPoints) { AcceptRtpFromAny = true };
    }

    /// <summary>
    /// The relay bridge stops before the session closes, the TURN client goes after it, and the
    /// audio device goes last. Every field is null-checked and reset, so repeated calls are
    /// harmless.
    /// </summary>
    private void CleanupMedia()
    {
        try { (_media as TurnRelayMediaSession)?.StopRelayBridge(); } catch { }
        try { _media?.Close("normal"); } catch { }
        _media = null;
        try { _turnClient?.Dispose(); } catch { }
        _turnClient = null;
        CloseAudio(_audio);
        _audio = null;
        RemoteParty = "";
    }

    /// <summary>Full teardown of an audio endpoint — the
    /// audio source, the sink and the underlying SDL2 device.</summary>
    private static void CloseAudio(PcmAudioEndPoint? audio)
    {
        // Each step has its own try, so a failing source close still lets the sink and the SDL
        // device be released.
        if (audio is null) return;
        try { audio.CloseAudio(); } catch { }
        try { audio.CloseAudioSink(); } catch { }
        try { audio.Device.Dispose(); } catch { }
    }

    /// <summary>
    /// Only hangs up a consult leg that is still active, then releases its media and audio device
    /// the same way CleanupMedia does for the main call.
    /// </summary>
    private void CleanupConsult()
    {
        try { if (_consultUa?.IsCallActive == true) _consultUa.Hangup(); } catch { }
        _consultUa = null;
        try { _consultMedia?.Close("normal"); } catch { }
        _consultMedia = null;
        CloseAudio(_consultAudio);
        _consultAudio = null;
    }

    public async Task<bool> CallAsync(string destination)
    {
        var account = _cfg?.Account;
        // Returns false without raising any event when Start never ran, there is no account or the
        // destination is blank.
        if (_ua is null || account is null || string.IsNullOrWhiteSpace(destination)) return false;
        try
        {
            CleanupMedia();
            RemoteParty = destination;
            _media = await CreateMediaSessionAsync();
            // "2001" becomes "sip:2001@<domain>", "bob@host" becomes "sip:bob@host", and
            // "sip:bob@host" is left unchanged.
            var domain = FirstNonEmpty(account.Domain, account.Server) ?? "";
            // If destination already looks like a SIP URI, use it directly.
            var target = destination.Contains('@') ? destination : $"{destination}@{domain}";
            if (!target.StartsWith("sip:")) target = "sip:" + target;
            _log($"SIP calling {target}");
            CallStateChanged?.Invoke(SipCallState.Calling, destination);
            var authUser = FirstNonEmpty(account.AuthUsername, account.Username, account.Extension) ?? "";
            // The await finishes when the call is answered or fails, and on failure the media
            // built for it is released before Failed is reported.
            var ok = await _ua.Call(target, authUser, account.Password ?? "", _media);
            if (!ok)
            {
                CleanupMedia();
                CallStateChanged?.Invoke(SipCallState.Failed, "Call not answered");
            }
            return ok;
        }
        catch (Exception ex)
        {
            _log($"SIP call error: {ex}");
            CleanupMedia();
            CallStateChanged?.Invoke(SipCallState.Failed, "Call error");
            return false;
        }
    }

    private void OnIncomingCall(SIPUserAgent ua, SIPRequest request)
    {
        try
        {
            // The request is accepted for signalling first, so the DND and busy rejections can be
            // sent through the resulting server agent. DND is checked before busy, giving 480 and
            // 486 respectively.
            var uas = ua.AcceptCall(request);
            var from = request.Header?.From?.FromURI?.User ?? "Unknown";
            if (DndEnabled)
            {
                // Honour Do Not Disturb even if a call slipped through.
                _log($"SIP incoming call from {from} rejected (DND)");
                uas.Reject(SIPResponseStatusCodesEnum.TemporarilyNotAvailable, "Do not disturb");
                return;
            }
            if (IsCallActive || _incoming is not null)
            {
                // Already on a call or ringing for one — do not trample it.
                _log($"SIP incoming call from {from} rejected (busy)");
                uas.Reject(SIPResponseStatusCodesEnum.BusyHere, "Busy");
                return;
            }
            // The cancel handler compares against _incoming, so a late CANCEL for a call already
            // answered or replaced does not clear the current one.
            _incoming = uas;
            // The caller may give up while it rings: the line is free again.
            uas.CallCancelled += (cancelled, _) =>
            {
                if (_incoming != cancelled) return;
                _incoming = null;
                _log($"SIP incoming call from {from} cancelled");
                CallStateChanged?.Invoke(SipCallState.Idle, "Call ended");
            };
            RemoteParty = from;
            _log($"SIP incoming call from {from}");
            // 180 Ringing so the caller's side keeps the extension ringing.
            uas.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null);
            CallStateChanged?.Invoke(SipCallState.Incoming, from);
        }
        catch (Exception ex) { _log($"SIP incoming call error: {ex}"); }
    }

    /// <summary>Answers the pending inbound call with an audio session, honouring the SDP offer.</summary>
    public async Task<bool> AnswerAsync()
    {
        // _incoming is taken and cleared before the await, so the cancel handler ignores this call
        // once answering has begun.
        if (_ua is null || _incoming is null) return false;
        try
        {
            CleanupMedia();
            _media = await CreateMediaSessionAsync();
            var uas = _incoming;
            _incoming = null;
            // Pass the STUN-learned public IP into
            // Answer() so the SDP carries it.
            var ok = await _ua.Answer(uas, _media, _publicIp);
            CallStateChanged?.Invoke(ok ? SipCallState.Connected : SipCallState.Failed, RemoteParty);
            if (!ok) CleanupMedia();
            return ok;
        }
        catch (Exception ex)
        {
            _log($"SIP answer error: {ex}");
            CleanupMedia();
            CallStateChanged?.Invoke(SipCallState.Failed, "Answer failed");
            return false;
        }
    }

    /// <summary>Rejects a pending inbound call (declined).</summary>
    public void RejectIncoming()
    {
        try
        {
            // Idle is reported even when nothing was ringing, and nothing is rejected.
            _incoming?.Reject(SIPResponseStatusCodesEnum.Decline, "Declined");
            _incoming = null;
            CallStateChanged?.Invoke(SipCallState.Idle, "Rejected");
        }
        catch (Exception ex) { _log($"SIP reject error: {ex.Message}"); }
    }

    public void Hangup()
    {
        try
        {
            CleanupConsult(); // a consult leg must never outlive the real call
            // The pending inbound reference is cleared, and Idle is reported even when no call was
            // active.
            _incoming = null;
            if (_ua?.IsCallActive == true) _ua.Hangup();
        }
        catch { }
        CleanupMedia();
        CallStateChanged?.Invoke(SipCallState.Idle, "Call ended");
    }

    public void SetHold(bool onHold)
    {
        try
        {
            // Hold and unhold act only on an active main call; the consult leg is held or resumed
            // only through the attended transfer methods.
            if (_ua is null || !_ua.IsCallActive) return;
            if (onHold) _ua.PutOnHold(); else _ua.TakeOffHold();
        }
        catch (Exception ex) { _log($"SIP hold error: {ex.Message}"); }
    }

    public void SetMute(bool muted)
    {
        try
        {
            // Muting pauses the main call's endpoint only, so a consult leg keeps its microphone.
            if (_audio is null) return;
            if (muted) _audio.PauseAudio();
            else _audio.ResumeAudio();
        }
        catch (Exception ex) { _log($"SIP mute error: {ex.Message}"); }
    }

    public async Task SendDtmfAsync(char key)
    {
        try
        {
            if (_ua is null || !_ua.IsCallActive) return;
            byte digit;
            // Digits map to DTMF events 0–9, '*' to 10 and '#' to 11, and any other key is
            // ignored, so '7' sends event 7.
            if (key >= '0' && key <= '9') digit = (byte)(key - '0');
            else if (key == '*') digit = 10;
            else if (key == '#') digit = 11;
            else return;
            await _ua.SendDtmf(digit);
        }
        catch (Exception ex) { _log($"SIP dtmf error: {ex.Message}"); }
    }

    public async Task<bool> BlindTransferAsync(string target)
    {
        var account = _cfg?.Account;
        // Requires an active main call; without one, or without an account or target, it returns
        // false before any request is sent.
        if (_ua is null || !_ua.IsCallActive || account is null || string.IsNullOrWhiteSpace(target)) return false;
        try
        {
            var domain = FirstNonEmpty(account.Domain, account.Server) ?? "";
            // A bare extension gets the account domain appended, as in CallAsync, but no "sip:"
            // prefix is added because relaxed parsing accepts the bare form.
            var targetUri = SIPURI.ParseSIPURIRelaxed(target.Contains('@') ? target : $"{target}@{domain}");
            _log($"SIP blind transfer to {targetUri}");
            // The transfer result is awaited for up to 20 seconds; success leaves the main call's
            // media in place, and teardown comes from the hangup events.
            var ok = await _ua.BlindTransfer(targetUri, System.TimeSpan.FromSeconds(20), System.Threading.CancellationToken.None);
            _log($"SIP blind transfer result: {ok}");
            return ok;
        }
        catch (Exception ex) { _log($"SIP blind transfer error: {ex.Message}"); return false; }
    }

    // --- attended transfer / conference ---

    /// <summary>
    /// Starts an attended transfer: parks the current call on hold and starts a
    /// second call leg to <paramref name="target"/> on its own audio/media
    /// endpoints.
    /// Returns once the consult call has answered (or failed).
    /// </summary>
    public async Task<bool> StartAttendedTransferAsync(string target)
    {
        var account = _cfg?.Account;
        // An active main call and a transport are required, so there is always a call to park
        // before the consult leg starts.
        if (_ua is null || !_ua.IsCallActive || _transport is null || account is null) return false;
        try
        {
            // Park the existing call first so the consult leg does not bridge
            // into it by accident.
            _ua.PutOnHold();

            // Releases any earlier consult leg so its user agent and SDL device are not left open.
            CleanupConsult();
            _consultAudio = new PcmAudioEndPoint(new AudioEncoder(false, false),
                new SdlAudioDevice(_log, ResolveDevice(_playbackDevice, recording: false), ResolveDevice(_recordDevice, recording: true)), _log);
            ApplyConsultCodecs();
            var endPoints = new MediaEndPoints { AudioSink = _consultAudio, AudioSource = _consultAudio };
            // The consult leg always uses a direct session with no TURN relay, on a second user
            // agent over the same transport.
            _consultMedia = new VoIPMediaSession(endPoints) { AcceptRtpFromAny = true };
            _consultUa = new SIPUserAgent(_transport, null);

            var domain = FirstNonEmpty(account.Domain, account.Server) ?? "";
            var destination = target.Contains('@') ? target : $"{target}@{domain}";
            if (!destination.StartsWith("sip:")) destination = "sip:" + destination;
            var authUser = FirstNonEmpty(account.AuthUsername, account.Username, account.Extension) ?? "";
            _log($"SIP attended transfer consulting {destination}");
            var ok = await _consultUa.Call(destination, authUser, account.Password ?? "", _consultMedia);
            // On failure the main call stays on hold; it resumes only through
            // CancelAttendedTransfer.
            if (!ok) CleanupConsult();
            return ok;
        }
        catch (Exception ex)
        {
            _log($"SIP attended transfer error: {ex}");
            CleanupConsult();
            return false;
        }
    }

    /// <summary>Completes the attended transfer set up by <see cref="StartAttendedTransferAsync"/>.</summary>
    public async Task<bool> CompleteAttendedTransferAsync()
    {
        try
        {
            // The consult leg's dialogue exists only after StartAttendedTransferAsync was
            // answered.
            if (_ua is null || _consultUa is null || _consultUa.Dialogue is null)
                return false;
            _log("SIP completing attended transfer");
            // On failure the consult leg is kept, so the agent can retry or cancel; on success it
            // is hung up and released.
            var ok = await _ua.AttendedTransfer(_consultUa.Dialogue, System.TimeSpan.FromSeconds(20), System.Threading.CancellationToken.None);
            _log($"SIP attended transfer result: {ok}");
            if (ok)
                CleanupConsult();
            return ok;
        }
        catch (Exception ex) { _log($"SIP attended transfer completion error: {ex}"); return false; }
    }

    /// <summary>Abandons an in-progress attended transfer and resumes the original call.</summary>
    public void CancelAttendedTransfer()
    {
        // The consult leg ends first, then the main call is resumed if it is still active.
        CleanupConsult();
        try { if (_ua?.IsCallActive == true) _ua.TakeOffHold(); } catch { }
    }

    /// <summary>
    /// Conference: moves the call into the <paramref name="room"/> conference
    /// by transferring it, then joins the room.
    /// </summary>
    public async Task<bool> ConferenceAsync(string room)
    {
        if (_ua is null || !_ua.IsCallActive || string.IsNullOrWhiteSpace(room)) return false;
        try
        {
            _log($"SIP conference: moving the call into room {room}");
            // The main call is first blind-transferred into the room, then dialled again on the
            // same user agent, and CallAsync releases the old media first.
            var ok = await BlindTransferAsync(room);
            if (!ok)
            {
                _log("SIP conference: could not move the call");
                return false;
            }
            // A fixed 800 ms pause separates the transfer from the new call.
            await System.Threading.Tasks.Task.Delay(800);
            _log($"SIP conference: joining room {room}");
            return await CallAsync(room);
        }
        catch (Exception ex)
        {
            _log($"SIP conference error: {ex.Message}");
            return false;
        }
    }

    /// <summary>Turns a SIP error into something an agent can act on.</summary>
    private static string Describe(string error, SIPSorcery.SIP.SIPResponse? response)
    {
        // A response status takes precedence over the error text: 486 gives "Line busy", and an
        // unlisted code such as 503 gives "Failed (503)".
        if (response is not null)
        {
            switch (response.Status)
            {
                case SIPResponseStatusCodesEnum.BusyHere: return "Line busy";
                case SIPResponseStatusCodesEnum.NotFound: return "Number not found";
                case SIPResponseStatusCodesEnum.Forbidden: return "Rejected by server";
                case SIPResponseStatusCodesEnum.RequestTimeout: return "No answer";
                case SIPResponseStatusCodesEnum.TemporarilyNotAvailable: return "Unavailable";
                case SIPResponseStatusCodesEnum.Decline: return "Declined";
                default: return $"Failed ({(int)response.Status})";
            }
        }
        // Without a response, a blank error becomes "Call failed" and any other text passes
        // through unchanged.
        return string.IsNullOrWhiteSpace(error) ? "Call failed" : error;
    }

    /// <summary>
    /// Resolves the SIP host up front so a bad hostname shows up as a clear
    /// message in the log.
    /// </summary>
    private void PrewarmDns(string host)
    {
        try
        {
            // The lookup runs synchronously inside Start, and its result is only logged;
            // registration resolves the host separately.
            var addresses = Dns.GetHostAddresses(host);
            if (addresses.Length == 0)
                _log($"DNS {host} resolved to nothing");
            else
                _log($"DNS {host} -> {string.Join(", ", Array.ConvertAll(addresses, a => a.ToString()))}");
        }
        catch (Exception ex)
        {
            _log($"DNS {host} lookup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the first non-blank value untrimmed, or null when every value is blank or none is
    /// passed.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v)) return v;
        return null;
    }

    public void Dispose()
    {
        // SDL is shut down only after Stop has closed every call's audio device.
        Stop();
        SdlAudioDevice.Quit();
    }
}
