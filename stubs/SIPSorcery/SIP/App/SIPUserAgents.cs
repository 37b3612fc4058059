// Stands in for the SIPSorcery package (SIPSorcery.SIP.App), which cannot be had here.
using System.Net;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

public sealed class SIPRegistrationUserAgent
{
    public SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string server, int expiry,
        int maxRegistrationAttemptTimeout, int registerFailureRetryInterval, int maxRegisterAttempts,
        bool exitOnUnequivocalFailure, bool sendUsernameInContactHeader) { }

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;

    public void Start() => throw new NotSupportedException();
    public void Stop(bool sendZeroExpiry) { }
}

public sealed class SIPServerUserAgent
{
    public void Progress(SIPResponseStatusCodesEnum status, string? reason, string[]? customHeaders, string? contentType, string? body) =>
        throw new NotSupportedException();

    public void Reject(SIPResponseStatusCodesEnum status, string? reason) => throw new NotSupportedException();
}

public sealed class SIPUserAgent
{
    public SIPUserAgent(SIPTransport transport, IPEndPoint? outboundProxy) { }

    public bool IsCallActive => false;
    public SIPDialogue? Dialogue => null;

    public event Action<SIPUserAgent, SIPResponse>? ClientCallTrying;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallAnswered;
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
    public event Action<SIPDialogue>? OnCallHungup;
    public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;
    public event Action<string>? OnTransferNotify;
    public event Action? RemotePutOnHold;
    public event Action? RemoteTookOffHold;

    public Task<bool> Call(string destination, string? username, string? password, VoIPMediaSession mediaSession) =>
        throw new NotSupportedException();

    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest) => throw new NotSupportedException();

    public Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession mediaSession, IPAddress? publicIpAddress) =>
        throw new NotSupportedException();

    public void Hangup() => throw new NotSupportedException();
    public void PutOnHold() => throw new NotSupportedException();
    public void TakeOffHold() => throw new NotSupportedException();
    public Task SendDtmf(byte tone) => throw new NotSupportedException();

    public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct) => throw new NotSupportedException();
    public Task<bool> AttendedTransfer(SIPDialogue transferee, TimeSpan timeout, CancellationToken ct) => throw new NotSupportedException();
}

public sealed class SIPNotifierClient
{
    public SIPNotifierClient(SIPTransport transport, IPEndPoint? outboundProxy, SIPEventPackagesEnum sipEventPackage,
        SIPURI resourceURI, string authUsername, string authDomain, string authPassword, int expiry, string? filter) { }

    public event Action<SIPEventPackagesEnum, string>? NotificationReceived;
    public event Action<SIPURI, SIPResponseStatusCodesEnum, string>? SubscriptionFailed;
    public event Action<SIPURI>? SubscriptionSuccessful;

    public void Start() => throw new NotSupportedException();
    public void Stop() { }
}
