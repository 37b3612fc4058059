// Stands in for the SIPSorcery package (SIPSorcery.SIP), which cannot be had here.
using System.Net;

namespace SIPSorcery.SIP;

public enum SIPMethodsEnum { UNKNOWN, REGISTER, INVITE, ACK, BYE, CANCEL, OPTIONS, REFER, NOTIFY, SUBSCRIBE, INFO, MESSAGE, UPDATE, PRACK }

public enum SIPResponseStatusCodesEnum
{
    Trying = 100, Ringing = 180, SessionProgress = 183, Ok = 200, Accepted = 202,
    Unauthorised = 401, Forbidden = 403, NotFound = 404, ProxyAuthenticationRequired = 407, RequestTimeout = 408,
    TemporarilyNotAvailable = 480, CallLegTransactionDoesNotExist = 481, BusyHere = 486, RequestTerminated = 487,
    NotAcceptableHere = 488, InternalServerError = 500, Decline = 603,
}

public enum SIPEventPackagesEnum { Dialog, Refer }

public sealed class SIPURI
{
    public string User { get; set; } = "";
    public string Host { get; set; } = "";

    public static SIPURI ParseSIPURIRelaxed(string uri) => throw new NotSupportedException();
}

public sealed class SIPDigest
{
    public string? Realm { get; set; }
}

public sealed class SIPAuthenticationHeader
{
    public SIPDigest SIPDigest { get; } = new();
}

public sealed class SIPContactHeader
{
}

public sealed class SIPFromHeader
{
    public SIPURI? FromURI { get; set; }
}

public sealed class SIPToHeader
{
    public SIPURI? ToURI { get; set; }
}

public sealed class SIPHeader
{
    public List<SIPContactHeader> Contact { get; } = new();
    public int CSeq { get; set; }
    public SIPMethodsEnum CSeqMethod { get; set; }
    public SIPFromHeader? From { get; set; }
    public SIPToHeader? To { get; set; }
    public List<SIPAuthenticationHeader> AuthenticationHeaders { get; } = new();
}

public sealed class SIPRequest
{
    public SIPMethodsEnum Method { get; set; }
    public SIPHeader Header { get; } = new();
}

public sealed class SIPResponse
{
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; } = "";
    public SIPResponseStatusCodesEnum Status => (SIPResponseStatusCodesEnum)StatusCode;
    public SIPHeader Header { get; } = new();
}

public sealed class SIPDialogue
{
}

public sealed class SIPEventDialog
{
    public string? State { get; set; }
}

public sealed class SIPEventDialogInfo
{
    public List<SIPEventDialog> DialogItems { get; } = new();

    public static SIPEventDialogInfo Parse(string xml) => throw new NotSupportedException();
}
