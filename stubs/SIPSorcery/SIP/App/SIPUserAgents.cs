// Stands in for the SIPSorcery package (SIPSorcery.SIP.App), which cannot be had here.
// Registration, calls (with hold, DTMF and transfers) and event subscriptions over SIPTransport.
using System.Net;
using Microsoft.Extensions.Logging;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

/// <summary>What every user agent here does with requests: route them, authenticate them, build them in a dialog.</summary>
internal static class SIPClient
{
    public static TimeSpan Timeout { get; } = TimeSpan.FromSeconds(32);

    /// <summary>First hop: the outbound proxy, the first Route or the Request-URI.</summary>
    public static (SIPChannel channel, IPEndPoint remote, string host) Hop(SIPTransport t, SIPRequest req, IPEndPoint? proxy)
    {
        var uri = req.Header.Routes.Count > 0 ? SIPParams.NameAddr(req.Header.Routes[0]).uri : req.URI;
        var (channel, remote) = t.Resolve(uri);
        return (channel, proxy ?? remote, uri.HostName);
    }

    public static SIPContactHeader Contact(SIPChannel channel, IPEndPoint local, string? user) => new()
    {
        ContactURI = new SIPURI { User = user ?? "", Host = local.ToString(), Parameters = channel.IsReliable ? ";transport=" + channel.Protocol.ToLowerInvariant() : "" },
    };

    /// <summary>Our Contact and the address media should name, for a request to its first hop.</summary>
    public static (SIPContactHeader contact, IPAddress address) Local(SIPTransport t, SIPRequest req, IPEndPoint? proxy, string? user)
    {
        var (channel, remote, _) = Hop(t, req, proxy);
        var local = channel.LocalFor(remote);
        return (Contact(channel, local, user), local.Address);
    }

    /// <summary>Sends req and waits for its final response; a 401/407 is answered once with credentials (CSeq + 1).</summary>
    public static async Task<SIPResponse?> Send(SIPTransport t, SIPRequest req, IPEndPoint? proxy, string? user, string? password,
        Action<SIPResponse>? provisional = null, Action<SIPClientTransaction>? started = null, Func<bool>? abandoned = null)
    {
        for (int attempt = 0; ; attempt++)
        {
            var (channel, remote, host) = Hop(t, req, proxy);
            var tx = t.SendRequest(req, channel, remote, host, provisional);
            started?.Invoke(tx);
            var resp = await tx.Final.Task.ConfigureAwait(false);
            var challenge = resp?.Header.AuthenticationHeaders.FirstOrDefault(a => a.Name.EndsWith("Authenticate"));
            if (resp is not { StatusCode: 401 or 407 } || challenge is null || attempt > 0 || string.IsNullOrEmpty(user) || abandoned?.Invoke() == true)
                return resp;
            req.Header.AuthenticationHeaders.Clear();
            req.Header.AuthenticationHeaders.Add(new SIPAuthenticationHeader
            {
                Name = resp.StatusCode == 401 ? "Authorization" : "Proxy-Authorization",
                SIPDigest = challenge.SIPDigest.Answer(user, password ?? "", req.Method, req.URI.ToString()),
            });
            req.Header.CSeq++;
        }
    }

    /// <summary>A request in dialog d (CSeq taken from it unless given, as for an ACK).</summary>
    public static SIPRequest InDialog(SIPDialogue d, SIPMethodsEnum method, int? cseq = null)
    {
        var req = new SIPRequest { Method = method, URI = d.RemoteTarget };
        req.Header.From = new SIPFromHeader { FromURI = d.LocalURI, FromTag = d.LocalTag };
        req.Header.To = new SIPToHeader { ToURI = d.RemoteURI, ToTag = d.RemoteTag };
        req.Header.CallId = d.CallId;
        req.Header.CSeq = cseq ?? ++d.CSeq;
        req.Header.CSeqMethod = method;
        req.Header.Routes = new List<string>(d.RouteSet);
        return req;
    }

    /// <summary>The dialog a 2xx to our INVITE or SUBSCRIBE sets up.</summary>
    public static SIPDialogue Dialogue(SIPRequest req, SIPResponse resp) => new()
    {
        CallId = req.Header.CallId,
        LocalTag = req.Header.From!.FromTag ?? "",
        RemoteTag = resp.Header.To?.ToTag ?? "",
        LocalURI = req.Header.From.FromURI!,
        RemoteURI = req.Header.To!.ToURI!,
        RemoteTarget = resp.Header.Contact.FirstOrDefault()?.ContactURI ?? req.URI,
        RouteSet = Enumerable.Reverse(resp.Header.RecordRoutes).ToList(),
        CSeq = req.Header.CSeq,
    };

    /// <summary>ACK for a 2xx to the INVITE in tx.</summary>
    public static void Ack(SIPTransport t, SIPDialogue d, SIPClientTransaction tx, IPEndPoint? proxy)
    {
        var ack = InDialog(d, SIPMethodsEnum.ACK, tx.Request.Header.CSeq);
        var (channel, remote, host) = Hop(t, ack, proxy);
        t.SendAck(tx, ack, channel, remote, host);
    }

    public static SIPRequest NewRequest(SIPMethodsEnum method, SIPURI uri, SIPURI from, SIPURI to)
    {
        var req = new SIPRequest { Method = method, URI = uri };
        req.Header.From = new SIPFromHeader { FromURI = from, FromTag = SIPParams.NewTag() };
        req.Header.To = new SIPToHeader { ToURI = to };
        req.Header.CallId = SIPParams.NewTag() + SIPParams.NewTag();
        req.Header.CSeq = 1;
        req.Header.CSeqMethod = method;
        return req;
    }

    public static string Describe(SIPResponse? resp) => resp is null ? "No response" : $"{resp.StatusCode} {resp.ReasonPhrase}";
}

public sealed class SIPRegistrationUserAgent
{
    private readonly SIPTransport _transport;
    private readonly string _username, _password;
    private readonly SIPURI _server, _aor;
    private readonly int _expiry, _retryInterval, _maxAttempts;
    private readonly bool _exitOnUnequivocalFailure, _usernameInContact;
    private readonly string _callId = SIPParams.NewTag() + SIPParams.NewTag(), _fromTag = SIPParams.NewTag();
    private int _cseq, _granted;
    private bool _registered;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// maxRegistrationAttemptTimeout is never stored or used in this stub. In SIPSorcery it is how
    /// long a registration attempt waits for a server response before it counts as failed.
    /// </summary>
    public SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string server, int expiry,
        int maxRegistrationAttemptTimeout, int registerFailureRetryInterval, int maxRegisterAttempts,
        bool exitOnUnequivocalFailure, bool sendUsernameInContactHeader)
    {
        _transport = transport;
        _username = username;
        _password = password;
        _server = SIPURI.ParseSIPURIRelaxed(server);
        _aor = new SIPURI { User = username, Host = _server.HostName };
        _expiry = expiry;
        _retryInterval = registerFailureRetryInterval;
        _maxAttempts = maxRegisterAttempts;
        _exitOnUnequivocalFailure = exitOnUnequivocalFailure;
        _usernameInContact = sendUsernameInContactHeader;
    }

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;

    public void Start()
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            int failures = 0;
            while (!ct.IsCancellationRequested)
            {
                TimeSpan wait;
                SIPResponse? resp = null;
                string? failure = null;
                try { resp = await Register(_expiry); }
                catch (Exception e) { failure = e.Message; } // e.g. the server's name does not resolve
                if (ct.IsCancellationRequested) return;
                if (resp is { StatusCode: >= 200 and < 300 })
                {
                    failures = 0;
                    _registered = true;
                    RegistrationSuccessful?.Invoke(_aor, resp);
                    wait = TimeSpan.FromSeconds(Math.Max(1, _granted * 0.8));
                }
                else
                {
                    // A refusal after our credentials, 403 or 404 is unequivocal; no answer or a server error may pass.
                    bool unequivocal = resp is { StatusCode: 401 or 403 or 404 or 407 };
                    var error = failure ?? SIPClient.Describe(resp);
                    if (unequivocal || ++failures >= _maxAttempts)
                    {
                        RegistrationFailed?.Invoke(_aor, resp, error);
                        if (unequivocal && _exitOnUnequivocalFailure) return;
                    }
                    else RegistrationTemporaryFailure?.Invoke(_aor, resp, error);
                    wait = TimeSpan.FromSeconds(Math.Max(1, _retryInterval));
                }
                try { await Task.Delay(wait, ct); } catch (OperationCanceledException) { return; }
            }
        });
    }

    /// <summary>Stops refreshing; with sendZeroExpiry a registered contact is removed (REGISTER, Expires 0).</summary>
    public void Stop(bool sendZeroExpiry)
    {
        _cts?.Cancel();
        if (!sendZeroExpiry || !_registered) return;
        _registered = false;
        var task = Task.Run(() => Register(0));
        task.Wait(TimeSpan.FromSeconds(3));
        RegistrationRemoved?.Invoke(_aor, task.IsCompletedSuccessfully ? task.Result : null);
    }

    private async Task<SIPResponse?> Register(int expires)
    {
        var req = SIPClient.NewRequest(SIPMethodsEnum.REGISTER, new SIPURI { Scheme = _server.Scheme, Host = _server.Host, Parameters = _server.Parameters }, _aor, _aor);
        req.Header.From!.FromTag = _fromTag;
        req.Header.CallId = _callId;
        req.Header.CSeq = Interlocked.Increment(ref _cseq);
        var contact = SIPClient.Local(_transport, req, null, _usernameInContact ? _username : null).contact;
        req.Header.Contact.Add(contact);
        req.Header.Expires = expires;
        var resp = await SIPClient.Send(_transport, req, null, _username, _password).ConfigureAwait(false);
        _cseq = Math.Max(_cseq, req.Header.CSeq);
        if (resp is null) return null;
        // The seconds granted to our contact (its expires, else the Expires header, else what we asked).
        var mine = resp.Header.Contact.FirstOrDefault(c => c.ContactURI?.ToString() == contact.ContactURI!.ToString());
        _granted = mine?.Expires ?? (resp.Header.Expires > 0 ? resp.Header.Expires : expires);
        return resp;
    }
}

/// <summary>An incoming INVITE not yet answered.</summary>
public sealed class SIPServerUserAgent
{
    private readonly SIPTransport _transport;

    internal SIPServerUserAgent(SIPTransport transport, SIPRequest invite)
    {
        _transport = transport;
        Invite = invite;
        if (transport.ServerTransaction(invite) is { } tx) tx.Cancelled = cancel => CallCancelled?.Invoke(this, cancel);
    }

    internal SIPRequest Invite { get; }

    /// <summary>The caller cancelled the INVITE before it was answered (the stack has sent 487).</summary>
    public event Action<SIPServerUserAgent, SIPRequest>? CallCancelled;
    internal string LocalTag { get; } = SIPParams.NewTag();

    internal SIPResponse Response(SIPResponseStatusCodesEnum status, string? reason)
    {
        var resp = SIPResponse.For(Invite, status, reason);
        resp.Header.To!.ToTag = LocalTag;
        if ((int)status < 300)
            resp.Header.Contact.Add(SIPClient.Contact(Invite.Channel!, Invite.Channel!.LocalFor(Invite.RemoteEndPoint!), Invite.URI.User));
        return resp;
    }

    internal void Send(SIPResponse response) => _transport.SendResponse(Invite, response);

    public void Progress(SIPResponseStatusCodesEnum status, string? reason, string[]? customHeaders, string? contentType, string? body)
    {
        var resp = Response(status, reason);
        if (customHeaders is not null) resp.Header.Other.AddRange(customHeaders);
        resp.Header.ContentType = contentType;
        resp.Body = body;
        Send(resp);
    }

    public void Reject(SIPResponseStatusCodesEnum status, string? reason) => Send(Response(status, reason));
}

public sealed class SIPUserAgent
{
    private static ILogger Logger => LogFactory.CreateLogger("SIPUserAgent");
    private readonly SIPTransport _transport;
    private readonly IPEndPoint? _outboundProxy;
    private SIPDialogue? _dialogue;
    private VoIPMediaSession? _media;
    private IPAddress? _mediaAddress;
    private string? _username, _password;
    private SIPClientTransaction? _inviteTx;
    private bool _placing, _cancelled, _active;
    private TaskCompletionSource<int>? _transferResult;
    private readonly SemaphoreSlim _reinviting = new(1, 1);

    public SIPUserAgent(SIPTransport transport, IPEndPoint? outboundProxy)
    {
        _transport = transport;
        _outboundProxy = outboundProxy;
        transport.AddHandler(OnRequest);
    }

    /// <summary>True from the INVITE going out (or the answer) until the call ends.</summary>
    public bool IsCallActive => _active || _placing;
    public SIPDialogue? Dialogue => _dialogue;

    public event Action<SIPUserAgent, SIPResponse>? ClientCallTrying;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallAnswered;
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
    public event Action<SIPDialogue>? OnCallHungup;
    public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;
    public event Action<string>? OnTransferNotify;
    public event Action? RemotePutOnHold;
    public event Action? RemoteTookOffHold;

    public async Task<bool> Call(string destination, string? username, string? password, VoIPMediaSession mediaSession)
    {
        var uri = SIPURI.ParseSIPURIRelaxed(destination);
        _media = mediaSession;
        _username = username;
        _password = password;
        _dialogue = null;
        _cancelled = false;
        _active = false;
        var req = SIPClient.NewRequest(SIPMethodsEnum.INVITE, uri, new SIPURI { User = username ?? "", Host = uri.HostName }, uri);
        var (contact, address) = SIPClient.Local(_transport, req, _outboundProxy, username);
        _mediaAddress = address;
        req.Header.Contact.Add(contact);
        req.Header.ContentType = "application/sdp";
        req.Body = mediaSession.CreateOffer(address);
        _placing = true;
        SIPResponse? resp;
        try
        {
            resp = await SIPClient.Send(_transport, req, _outboundProxy, username, password, r =>
            {
                if (r.StatusCode == 100) ClientCallTrying?.Invoke(this, r);
                else ClientCallRinging?.Invoke(this, r);
            }, tx => _inviteTx = tx, () => _cancelled).ConfigureAwait(false);
        }
        finally { _placing = false; }
        if (resp is not { StatusCode: >= 200 and < 300 })
        {
            if (!_cancelled) ClientCallFailed?.Invoke(this, SIPClient.Describe(resp), resp);
            return false;
        }
        var dialogue = SIPClient.Dialogue(req, resp);
        SIPClient.Ack(_transport, dialogue, _inviteTx!, _outboundProxy);
        _dialogue = dialogue;
        if (_cancelled || !mediaSession.SetRemoteDescription(resp.Body ?? ""))
        {
            _ = SIPClient.Send(_transport, SIPClient.InDialog(dialogue, SIPMethodsEnum.BYE), _outboundProxy, username, password);
            if (!_cancelled) ClientCallFailed?.Invoke(this, "No common media format", resp);
            return false;
        }
        _active = true;
        await StartMedia();
        ClientCallAnswered?.Invoke(this, resp);
        return true;
    }

    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest) => new(_transport, inviteRequest);

    public async Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession mediaSession, IPAddress? publicIpAddress)
    {
        var invite = uas.Invite;
        var tx = _transport.ServerTransaction(invite);
        if (tx is null || tx.IsFinal) return false; // cancelled or answered already
        if (!mediaSession.SetRemoteDescription(invite.Body ?? ""))
        {
            uas.Reject(SIPResponseStatusCodesEnum.NotAcceptableHere, null);
            return false;
        }
        _media = mediaSession;
        _username = _password = null;
        _mediaAddress = publicIpAddress ?? invite.Channel!.LocalFor(invite.RemoteEndPoint!).Address;
        var h = invite.Header;
        _dialogue = new SIPDialogue
        {
            CallId = h.CallId, LocalTag = uas.LocalTag, RemoteTag = h.From?.FromTag ?? "",
            LocalURI = h.To!.ToURI!, RemoteURI = h.From!.FromURI!,
            RemoteTarget = h.Contact.FirstOrDefault()?.ContactURI ?? h.From.FromURI!,
            RouteSet = new List<string>(h.RecordRoutes), CSeq = 1,
        };
        var ok = uas.Response(SIPResponseStatusCodesEnum.Ok, null);
        ok.Header.ContentType = "application/sdp";
        ok.Body = mediaSession.CreateAnswer(_mediaAddress);
        _active = true;
        uas.Send(ok);
        if (await Task.WhenAny(tx.Acked.Task, Task.Delay(SIPClient.Timeout)).ConfigureAwait(false) != tx.Acked.Task)
        {
            Hangup();
            return false;
        }
        await StartMedia();
        return _active;
    }

    private async Task StartMedia()
    {
        try { await _media!.Start().ConfigureAwait(false); }
        catch (Exception e) { Logger.LogWarning("Media failed to start: {Error}", e.Message); }
    }

    /// <summary>BYE for an established call, CANCEL for one still ringing.</summary>
    public void Hangup()
    {
        var d = _dialogue;
        if (_active && d is not null)
        {
            _active = false;
            _ = SIPClient.Send(_transport, SIPClient.InDialog(d, SIPMethodsEnum.BYE), _outboundProxy, _username, _password);
            _media?.Close("hangup");
        }
        else if (_placing && _inviteTx is { } tx && !_cancelled)
        {
            _cancelled = true;
            var cancel = SIPTransport.SameHop(tx.Request, SIPMethodsEnum.CANCEL);
            _transport.SendRequest(cancel, tx.Channel, tx.Remote, tx.Host, keepVia: true);
        }
    }

    public void PutOnHold() => _ = Reinvite(true);
    public void TakeOffHold() => _ = Reinvite(false);

    /// <summary>re-INVITE with our offer marked sendonly (hold) or sendrecv.</summary>
    private async Task Reinvite(bool hold)
    {
        // One INVITE at a time in a dialog: a second hold change waits for the first.
        await _reinviting.WaitAsync().ConfigureAwait(false);
        try
        {
            var d = _dialogue;
            if (d is null || !_active || _media is null) return;
            _media.IsLocalOnHold = hold;
            var req = SIPClient.InDialog(d, SIPMethodsEnum.INVITE);
            req.Header.Contact.Add(SIPClient.Local(_transport, req, _outboundProxy, d.LocalURI.User).contact);
            req.Header.ContentType = "application/sdp";
            req.Body = _media.CreateOffer(_mediaAddress);
            SIPClientTransaction? tx = null;
            var resp = await SIPClient.Send(_transport, req, _outboundProxy, _username, _password, null, t => tx = t).ConfigureAwait(false);
            d.CSeq = Math.Max(d.CSeq, req.Header.CSeq);
            if (resp is not { StatusCode: >= 200 and < 300 })
            {
                Logger.LogWarning("Hold re-INVITE failed: {Status}", SIPClient.Describe(resp));
                return;
            }
            SIPClient.Ack(_transport, d, tx!, _outboundProxy);
            if (resp.Body is not null) _media.SetRemoteDescription(resp.Body);
        }
        finally { _reinviting.Release(); }
    }

    public Task SendDtmf(byte tone) => _media?.SendDtmf(tone) ?? Task.CompletedTask;

    public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct) => Refer($"<{destination}>", timeout, ct);

    /// <summary>REFER naming the consulted party, with Replaces for the consult dialog (RFC 3891).</summary>
    public Task<bool> AttendedTransfer(SIPDialogue transferee, TimeSpan timeout, CancellationToken ct)
    {
        var replaces = Uri.EscapeDataString($"{transferee.CallId};to-tag={transferee.RemoteTag};from-tag={transferee.LocalTag}");
        var target = new SIPURI { Scheme = transferee.RemoteURI.Scheme, User = transferee.RemoteURI.User, Host = transferee.RemoteURI.Host, Headers = "Replaces=" + replaces };
        return Refer($"<{target}>", timeout, ct);
    }

    /// <summary>REFER in the call's dialog; true when a NOTIFY reports a 2xx in time (then this call ends with BYE).</summary>
    private async Task<bool> Refer(string referTo, TimeSpan timeout, CancellationToken ct)
    {
        var d = _dialogue;
        if (d is null || !_active) return false;
        var result = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        _transferResult = result;
        var req = SIPClient.InDialog(d, SIPMethodsEnum.REFER);
        req.Header.ReferTo = referTo;
        req.Header.ReferredBy = $"<{d.LocalURI}>";
        req.Header.Contact.Add(SIPClient.Local(_transport, req, _outboundProxy, d.LocalURI.User).contact);
        var resp = await SIPClient.Send(_transport, req, _outboundProxy, _username, _password).ConfigureAwait(false);
        d.CSeq = Math.Max(d.CSeq, req.Header.CSeq);
        if (resp is not { StatusCode: >= 200 and < 300 })
        {
            Logger.LogWarning("REFER refused: {Status}", SIPClient.Describe(resp));
            return false;
        }
        var waited = await Task.WhenAny(result.Task, Task.Delay(timeout, ct).ContinueWith(_ => { })).ConfigureAwait(false);
        if (waited != result.Task || result.Task.Result is < 200 or >= 300) return false;
        Hangup();
        return true;
    }

    private bool OnRequest(SIPRequest req)
    {
        var d = _dialogue;
        if (d is not null && req.Header.CallId == d.CallId && req.Header.To?.ToTag == d.LocalTag)
        {
            InDialog(d, req);
            return true;
        }
        if (req.Method == SIPMethodsEnum.INVITE && req.Header.To?.ToTag is null && OnIncomingCall is { } incoming)
        {
            incoming(this, req);
            return true;
        }
        return false;
    }

    private void InDialog(SIPDialogue d, SIPRequest req)
    {
        var ok = SIPResponse.For(req, SIPResponseStatusCodesEnum.Ok, null);
        switch (req.Method)
        {
            case SIPMethodsEnum.BYE:
                _transport.SendResponse(req, ok);
                if (!_active) return;
                _active = false;
                _media?.Close("remote hangup");
                OnCallHungup?.Invoke(d);
                return;
            case SIPMethodsEnum.INVITE when _media is not null:
                bool wasHeld = _media.IsRemoteOnHold;
                if (req.Body is not null && !_media.SetRemoteDescription(req.Body))
                {
                    _transport.SendResponse(req, SIPResponse.For(req, SIPResponseStatusCodesEnum.NotAcceptableHere, null));
                    return;
                }
                if (req.Header.Contact.FirstOrDefault()?.ContactURI is { } target) d.RemoteTarget = target;
                ok.Header.Contact.Add(SIPClient.Contact(req.Channel!, req.Channel!.LocalFor(req.RemoteEndPoint!), d.LocalURI.User));
                ok.Header.ContentType = "application/sdp";
                ok.Body = req.Body is null ? _media.CreateOffer(_mediaAddress) : _media.CreateAnswer(_mediaAddress);
                _transport.SendResponse(req, ok);
                if (!wasHeld && _media.IsRemoteOnHold) RemotePutOnHold?.Invoke();
                else if (wasHeld && !_media.IsRemoteOnHold) RemoteTookOffHold?.Invoke();
                return;
            case SIPMethodsEnum.NOTIFY:
                _transport.SendResponse(req, ok);
                var frag = (req.Body ?? "").Trim();
                OnTransferNotify?.Invoke(frag);
                var status = frag.Split(' ', 3);
                if (status.Length > 1 && int.TryParse(status[1], out var code) && code >= 200) _transferResult?.TrySetResult(code);
                return;
            default:
                _transport.SendResponse(req, ok);
                return;
        }
    }
}

/// <summary>SUBSCRIBE to an event package of one resource, refreshed until Stop.</summary>
public sealed class SIPNotifierClient
{
    private readonly SIPTransport _transport;
    private readonly IPEndPoint? _outboundProxy;
    private readonly SIPEventPackagesEnum _package;
    private readonly SIPURI _resource;
    private readonly string _username, _domain, _password;
    private readonly int _expiry;
    private SIPRequest? _initial;
    private SIPDialogue? _dialogue;
    private CancellationTokenSource? _cts;

    public SIPNotifierClient(SIPTransport transport, IPEndPoint? outboundProxy, SIPEventPackagesEnum sipEventPackage,
        SIPURI resourceURI, string authUsername, string authDomain, string authPassword, int expiry, string? filter)
    {
        _transport = transport;
        _outboundProxy = outboundProxy;
        _package = sipEventPackage;
        _resource = resourceURI;
        _username = authUsername;
        _domain = authDomain;
        _password = authPassword;
        _expiry = expiry;
    }

    public event Action<SIPEventPackagesEnum, string>? NotificationReceived;
    public event Action<SIPURI, SIPResponseStatusCodesEnum, string>? SubscriptionFailed;
    public event Action<SIPURI>? SubscriptionSuccessful;

    public void Start()
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _transport.AddHandler(OnRequest);
        _ = Task.Run(async () =>
        {
            bool first = true;
            while (!ct.IsCancellationRequested)
            {
                SIPResponse? resp = null;
                string? failure = null;
                try { resp = await Subscribe(_expiry); }
                catch (Exception e) { failure = e.Message; }
                if (ct.IsCancellationRequested) return;
                if (resp is not { StatusCode: >= 200 and < 300 })
                {
                    SubscriptionFailed?.Invoke(_resource, (SIPResponseStatusCodesEnum)(resp?.StatusCode ?? 408), failure ?? SIPClient.Describe(resp));
                    return;
                }
                if (first) SubscriptionSuccessful?.Invoke(_resource);
                first = false;
                var granted = resp.Header.Expires > 0 ? resp.Header.Expires : _expiry;
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, granted * 0.8)), ct); }
                catch (OperationCanceledException) { return; }
            }
        });
    }

    /// <summary>Ends the subscription (SUBSCRIBE, Expires 0).</summary>
    public void Stop()
    {
        _cts?.Cancel();
        if (_dialogue is not null) Task.Run(() => Subscribe(0)).Wait(TimeSpan.FromSeconds(2));
        _dialogue = null;
        _transport.RemoveHandler(OnRequest);
    }

    private async Task<SIPResponse?> Subscribe(int expires)
    {
        var d = _dialogue;
        var req = d is null
            ? SIPClient.NewRequest(SIPMethodsEnum.SUBSCRIBE, _resource, new SIPURI { User = _username, Host = _domain }, _resource)
            : SIPClient.InDialog(d, SIPMethodsEnum.SUBSCRIBE);
        if (d is null) _initial = req;
        req.Header.Event = _package.ToString().ToLowerInvariant();
        req.Header.Accept = "application/dialog-info+xml";
        req.Header.Expires = expires;
        req.Header.Contact.Add(SIPClient.Local(_transport, req, _outboundProxy, _username).contact);
        var resp = await SIPClient.Send(_transport, req, _outboundProxy, _username, _password).ConfigureAwait(false);
        if (d is not null) d.CSeq = Math.Max(d.CSeq, req.Header.CSeq);
        else if (resp is { StatusCode: >= 200 and < 300 }) _dialogue = SIPClient.Dialogue(req, resp);
        return resp;
    }

    private bool OnRequest(SIPRequest req)
    {
        var initial = _initial;
        if (req.Method != SIPMethodsEnum.NOTIFY || initial is null || req.Header.CallId != initial.Header.CallId
            || req.Header.To?.ToTag != initial.Header.From!.FromTag)
            return false;
        _transport.SendResponse(req, SIPResponse.For(req, SIPResponseStatusCodesEnum.Ok, null));
        NotificationReceived?.Invoke(_package, req.Body ?? "");
        return true;
    }
}
