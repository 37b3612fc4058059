// Stands in for the SIPSorcery package (SIPSorcery.SIP), which cannot be had here.
// SIP messages (RFC 3261): requests and responses, their headers, URIs, digests and the dialog-info body.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace SIPSorcery.SIP;

/// <summary>
/// Builds and reads SIP requests and responses as plain text. SIPMessage.Parse splits the received
/// bytes at the first blank line and unfolds continuation lines. It picks request or response from
/// the start line and feeds each remaining "Name: value" line to SIPHeader.Add, which expands
/// compact names and stores each header in a typed field, or in Other when the name is unlisted.
/// ToString goes the other way: SIPHeader.Write emits headers in a fixed order, with a
/// Content-Length counted from the UTF-8 body. SIPParams holds the shared string helpers, SIPDigest
/// parses challenges and computes MD5 answers, and SIPResponse.For copies a request's dialog
/// headers into a new response.
/// </summary>
public enum SIPMethodsEnum { UNKNOWN, REGISTER, INVITE, ACK, BYE, CANCEL, OPTIONS, REFER, NOTIFY, SUBSCRIBE, INFO, MESSAGE, UPDATE, PRACK }

/// <summary>
/// Only a subset of status codes is named here, unlike the library's enum, which lists the full RFC
/// 3261 set, so Status on a response with an unlisted code gives an unnamed enum value.
/// </summary>
public enum SIPResponseStatusCodesEnum
{
    Trying = 100, Ringing = 180, SessionProgress = 183, Ok = 200, Accepted = 202,
    Unauthorised = 401, Forbidden = 403, NotFound = 404, ProxyAuthenticationRequired = 407, RequestTimeout = 408,
    TemporarilyNotAvailable = 480, CallLegTransactionDoesNotExist = 481, BusyHere = 486, RequestTerminated = 487,
    NotAcceptableHere = 488, InternalServerError = 500, NotImplemented = 501, Decline = 603,
}

public enum SIPEventPackagesEnum { Dialog, Refer }

/// <summary>sip:user@host:port;params?headers (Host keeps the port).</summary>
public sealed class SIPURI
{
    public string Scheme { get; set; } = "sip";
    public string User { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>
    /// Parameters and Headers are plain strings in this stub (Parameters keeps its leading ';',
    /// Headers drops the '?'), whereas the library holds both as SIPParameters collections.
    /// </summary>
    public string Parameters { get; set; } = "";
    public string Headers { get; set; } = "";

    public static SIPURI ParseSIPURIRelaxed(string uri)
    {
        uri = uri.Trim();
        return ParseSIPURI(uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("sips:", StringComparison.OrdinalIgnoreCase) ? uri : "sip:" + uri);
    }

    public static SIPURI ParseSIPURI(string uri)
    {
        var u = new SIPURI();
        uri = uri.Trim().Trim('<', '>');
        int colon = uri.IndexOf(':');
        // A string without a colon throws FormatException in this stub, while the library reports
        // an unparseable URI with its own SIPValidationException.
        if (colon < 0) throw new FormatException("Not a SIP URI: " + uri);
        u.Scheme = uri[..colon].ToLowerInvariant();
        var rest = uri[(colon + 1)..];
        int q = rest.IndexOf('?');
        if (q >= 0) { u.Headers = rest[(q + 1)..]; rest = rest[..q]; }
        int at = rest.LastIndexOf('@');
        if (at >= 0) { u.User = rest[..at].Split(':')[0]; rest = rest[(at + 1)..]; }
        int semi = rest.IndexOf(';');
        if (semi >= 0) { u.Parameters = rest[semi..]; rest = rest[..semi]; }
        u.Host = rest;
        return u;
    }

    internal string HostName => Host.StartsWith('[') ? Host[1..Host.IndexOf(']')] : Host.Split(':')[0];
    internal int? Port
    {
        get
        {
            int c = Host.LastIndexOf(':');
            return c > 0 && c > Host.LastIndexOf(']') && int.TryParse(Host[(c + 1)..], out var p) ? p : null;
        }
    }
    internal string? Transport => SIPParams.Get(Parameters, "transport")?.ToLowerInvariant();

    public override string ToString() =>
        $"{Scheme}:{(User.Length > 0 ? User + "@" : "")}{Host}{Parameters}{(Headers.Length > 0 ? "?" + Headers : "")}";
}

internal static class SIPParams
{
    /// <summary>Value of name in ";a=b;c" (empty string for a flag, null when absent).</summary>
    public static string? Get(string? parameters, string name)
    {
        if (string.IsNullOrEmpty(parameters)) return null;
        foreach (var p in parameters.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = p.Split('=', 2);
            if (kv[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return kv.Length > 1 ? kv[1].Trim().Trim('"') : "";
        }
        return null;
    }

    /// <summary>Splits a header value at the commas outside quotes and angle brackets.</summary>
    public static List<string> SplitList(string value)
    {
        var list = new List<string>();
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c == '"') quoted = !quoted;
            else if (!quoted && c == '<') depth++;
            else if (!quoted && c == '>') depth--;
            else if (!quoted && depth == 0 && c == ',')
            {
                list.Add(value[start..i].Trim());
                start = i + 1;
            }
        }
        if (value[start..].Trim().Length > 0) list.Add(value[start..].Trim());
        return list;
    }

    /// <summary>Reads "Display" &lt;uri&gt;;params or a bare uri;params.</summary>
    public static (string? display, SIPURI uri, string parameters) NameAddr(string value)
    {
        value = value.Trim();
        int lt = value.IndexOf('<');
        if (lt >= 0)
        {
            int gt = value.IndexOf('>', lt);
            var display = value[..lt].Trim().Trim('"');
            return (display.Length > 0 ? display : null, SIPURI.ParseSIPURI(value[(lt + 1)..gt]), value[(gt + 1)..].Trim());
        }
        int semi = value.IndexOf(';');
        return semi < 0 ? (null, SIPURI.ParseSIPURI(value), "") : (null, SIPURI.ParseSIPURI(value[..semi]), value[semi..]);
    }

    public static string Write(string? display, SIPURI? uri, string parameters) =>
        $"{(display is null ? "" : "\"" + display + "\" ")}<{uri}>{parameters}";

    public static string With(string parameters, string name, string? value)
    {
        var kept = parameters.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.Split('=')[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        var s = string.Concat(kept.Select(p => ";" + p.Trim()));
        return value is null ? s : s + ";" + name + "=" + value;
    }

    public static string NewTag() => Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
}

/// <summary>The fields of a Digest challenge (WWW-/Proxy-Authenticate) or answer (Authorization).</summary>
public sealed class SIPDigest
{
    public string? Realm { get; set; }
    public string? Nonce { get; set; }
    public string? Opaque { get; set; }
    public string? Algorithm { get; set; }
    public string? Qop { get; set; }
    public string? Username { get; set; }
    public string? URI { get; set; }
    public string? Response { get; set; }
    public string? CNonce { get; set; }
    public string? NonceCount { get; set; }

    internal static SIPDigest Parse(string value)
    {
        var d = new SIPDigest();
        var v = value.Trim();
        if (v.StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) v = v[6..];
        foreach (var part in SIPParams.SplitList(v))
        {
            var kv = part.Split('=', 2);
            if (kv.Length < 2) continue;
            var val = kv[1].Trim().Trim('"');
            switch (kv[0].Trim().ToLowerInvariant())
            {
                case "realm": d.Realm = val; break;
                case "nonce": d.Nonce = val; break;
                case "opaque": d.Opaque = val; break;
                case "algorithm": d.Algorithm = val; break;
                case "qop": d.Qop = val; break;
                case "username": d.Username = val; break;
                case "uri": d.URI = val; break;
                case "response": d.Response = val; break;
                case "cnonce": d.CNonce = val; break;
                case "nc": d.NonceCount = val; break;
            }
        }
        return d;
    }

    /// <summary>Answer to this challenge (RFC 2617, MD5, qop=auth when offered).</summary>
    internal SIPDigest Answer(string username, string password, SIPMethodsEnum method, string uri)
    {
        static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
        var a = new SIPDigest { Realm = Realm, Nonce = Nonce, Opaque = Opaque, Algorithm = "MD5", Username = username, URI = uri };
        var ha1 = Md5($"{username}:{Realm}:{password}");
        var ha2 = Md5($"{method}:{uri}");
        bool qop = Qop?.Split(',').Any(q => q.Trim() == "auth") == true;
        if (qop)
        {
            a.Qop = "auth";
            a.CNonce = SIPParams.NewTag();
            a.NonceCount = "00000001";
            a.Response = Md5($"{ha1}:{Nonce}:{a.NonceCount}:{a.CNonce}:auth:{ha2}");
        }
        else a.Response = Md5($"{ha1}:{Nonce}:{ha2}");
        return a;
    }

    public override string ToString()
    {
        var sb = new StringBuilder("Digest ");
        void Add(string name, string? value, bool quote = true)
        {
            if (value is null) return;
            if (sb.Length > 7) sb.Append(',');
            sb.Append(name).Append('=').Append(quote ? "\"" + value + "\"" : value);
        }
        Add("username", Username); Add("realm", Realm); Add("nonce", Nonce); Add("uri", URI); Add("response", Response);
        Add("algorithm", Algorithm, false); Add("cnonce", CNonce); Add("opaque", Opaque); Add("qop", Qop, false); Add("nc", NonceCount, false);
        return sb.ToString();
    }
}

public sealed class SIPAuthenticationHeader
{
    /// <summary>Header name: WWW-Authenticate, Proxy-Authenticate, Authorization or Proxy-Authorization.</summary>
    public string Name { get; set; } = "Authorization";
    public SIPDigest SIPDigest { get; set; } = new();
}

public sealed class SIPContactHeader
{
    public SIPURI? ContactURI { get; set; }
    public string Parameters { get; set; } = "";
    public int? Expires => int.TryParse(SIPParams.Get(Parameters, "expires"), out var e) ? e : null;

    public override string ToString() => SIPParams.Write(null, ContactURI, Parameters);
}

public sealed class SIPFromHeader
{
    public string? DisplayName { get; set; }
    public SIPURI? FromURI { get; set; }
    public string Parameters { get; set; } = "";
    public string? FromTag { get => SIPParams.Get(Parameters, "tag"); set => Parameters = SIPParams.With(Parameters, "tag", value); }

    public override string ToString() => SIPParams.Write(DisplayName, FromURI, Parameters);
}

public sealed class SIPToHeader
{
    public string? DisplayName { get; set; }
    public SIPURI? ToURI { get; set; }
    public string Parameters { get; set; } = "";
    public string? ToTag { get => SIPParams.Get(Parameters, "tag"); set => Parameters = SIPParams.With(Parameters, "tag", value); }

    public override string ToString() => SIPParams.Write(DisplayName, ToURI, Parameters);
}

public sealed class SIPHeader
{
    /// <summary>
    /// Via, Route and Record-Route entries are kept as raw strings, one per entry, where the
    /// library holds them as SIPViaSet and SIPRouteSet objects.
    /// </summary>
    public List<string> Vias { get; set; } = new();
    public List<string> Routes { get; set; } = new();
    public List<string> RecordRoutes { get; set; } = new();
    public SIPFromHeader? From { get; set; }
    public SIPToHeader? To { get; set; }
    public string CallId { get; set; } = "";
    public int CSeq { get; set; }
    public SIPMethodsEnum CSeqMethod { get; set; }
    public List<SIPContactHeader> Contact { get; set; } = new();
    public int MaxForwards { get; set; } = 70;
    public List<SIPAuthenticationHeader> AuthenticationHeaders { get; set; } = new();
    public int Expires { get; set; } = -1;
    public string? Event { get; set; }
    public string? SubscriptionState { get; set; }
    public string? ReferTo { get; set; }
    public string? ReferredBy { get; set; }
    public string? Accept { get; set; }
    public string? ContentType { get; set; }
    /// <summary>Headers kept as they are ("Name: value").</summary>
    public List<string> Other { get; set; } = new();

    internal string? TopBranch => Vias.Count > 0 ? SIPParams.Get(Vias[0][Math.Max(0, Vias[0].IndexOf(';'))..], "branch") : null;

    private static readonly Dictionary<string, string> Compact = new(StringComparer.OrdinalIgnoreCase)
    {
        ["v"] = "via", ["f"] = "from", ["t"] = "to", ["i"] = "call-id", ["m"] = "contact", ["l"] = "content-length",
        ["c"] = "content-type", ["o"] = "event", ["r"] = "refer-to", ["b"] = "referred-by", ["k"] = "supported",
    };

    internal void Add(string name, string value)
    {
        var n = Compact.TryGetValue(name, out var full) ? full : name.ToLowerInvariant();
        switch (n)
        {
            case "via": Vias.AddRange(SIPParams.SplitList(value)); break;
            case "route": Routes.AddRange(SIPParams.SplitList(value)); break;
            case "record-route": RecordRoutes.AddRange(SIPParams.SplitList(value)); break;
            case "from": { var (d, u, p) = SIPParams.NameAddr(value); From = new SIPFromHeader { DisplayName = d, FromURI = u, Parameters = p }; break; }
            case "to": { var (d, u, p) = SIPParams.NameAddr(value); To = new SIPToHeader { DisplayName = d, ToURI = u, Parameters = p }; break; }
            case "call-id": CallId = value; break;
            case "cseq":
                var cs = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                CSeq = int.Parse(cs[0]);
                CSeqMethod = SIPRequest.ParseMethod(cs.Length > 1 ? cs[1] : "");
                break;
            case "contact":
                if (value == "*") break;
                foreach (var c in SIPParams.SplitList(value))
                {
                    var (_, u, p) = SIPParams.NameAddr(c);
                    Contact.Add(new SIPContactHeader { ContactURI = u, Parameters = p });
                }
                break;
            case "max-forwards": MaxForwards = int.Parse(value); break;
            case "www-authenticate": case "proxy-authenticate": case "authorization": case "proxy-authorization":
                AuthenticationHeaders.Add(new SIPAuthenticationHeader { Name = HeaderName(n), SIPDigest = SIPDigest.Parse(value) });
                break;
            case "expires": Expires = int.TryParse(value, out var e) ? e : -1; break;
            case "event": Event = value; break;
            case "subscription-state": SubscriptionState = value; break;
            case "refer-to": ReferTo = value; break;
            case "referred-by": ReferredBy = value; break;
            case "accept": Accept = value; break;
            case "content-type": ContentType = value; break;
            case "content-length": break; // recomputed when written
            default: Other.Add(HeaderName(n) + ": " + value); break;
        }
    }

    private static string HeaderName(string lower) => lower switch
    {
        "www-authenticate" => "WWW-Authenticate",
        "call-id" => "Call-ID",
        "cseq" => "CSeq",
        _ => string.Join('-', lower.Split('-').Select(w => w.Length > 0 ? char.ToUpperInvariant(w[0]) + w[1..] : w)),
    };

    internal void Write(StringBuilder sb, bool request, int contentLength)
    {
        void Line(string name, string? value) { if (value is not null) sb.Append(name).Append(": ").Append(value).Append("\r\n"); }
        foreach (var v in Vias) Line("Via", v);
        foreach (var r in Routes) Line("Route", r);
        foreach (var r in RecordRoutes) Line("Record-Route", r);
        Line("From", From?.ToString());
        Line("To", To?.ToString());
        Line("Call-ID", CallId);
        Line("CSeq", $"{CSeq} {CSeqMethod}");
        foreach (var c in Contact) Line("Contact", c.ToString());
        if (request) Line("Max-Forwards", MaxForwards.ToString());
        foreach (var a in AuthenticationHeaders) Line(a.Name, a.SIPDigest.ToString());
        if (Expires >= 0) Line("Expires", Expires.ToString());
        Line("Event", Event);
        Line("Subscription-State", SubscriptionState);
        Line("Refer-To", ReferTo);
        Line("Referred-By", ReferredBy);
        Line("Accept", Accept);
        foreach (var o in Other) sb.Append(o).Append("\r\n");
        // Every request gets a fixed User-Agent and no response gets one, while the library writes
        // the header's own UserAgent property instead.
        Line("User-Agent", request ? "EvsaLin" : null);
        Line("Content-Type", ContentType);
        Line("Content-Length", contentLength.ToString());
        sb.Append("\r\n");
    }
}

/// <summary>What requests and responses share: headers, body and where they came from.</summary>
public abstract class SIPMessage
{
    public SIPHeader Header { get; set; } = new();
    public string? Body { get; set; }
    internal SIPChannel? Channel { get; set; }
    internal IPEndPoint? RemoteEndPoint { get; set; }

    protected abstract string FirstLine { get; }

    public override string ToString()
    {
        var body = Body ?? "";
        var sb = new StringBuilder(FirstLine).Append("\r\n");
        Header.Write(sb, this is SIPRequest, Encoding.UTF8.GetByteCount(body));
        return sb.Append(body).ToString();
    }

    internal byte[] ToBytes() => Encoding.UTF8.GetBytes(ToString());

    /// <summary>Reads one whole message (request or response); null when it is not SIP.</summary>
    internal static SIPMessage? Parse(byte[] data, int count)
    {
        var text = Encoding.UTF8.GetString(data, 0, count);
        int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var head = end < 0 ? text : text[..end];
        var body = end < 0 ? "" : text[(end + 4)..];
        var lines = new List<string>();
        foreach (var l in head.Split("\r\n"))
        {
            if ((l.StartsWith(' ') || l.StartsWith('\t')) && lines.Count > 0) lines[^1] += " " + l.Trim();
            else if (l.Length > 0) lines.Add(l);
        }
        if (lines.Count == 0) return null;
        var first = lines[0].Split(' ', 3);
        if (first.Length < 3) return null;
        SIPMessage msg;
        if (first[0] == "SIP/2.0")
            msg = new SIPResponse { StatusCode = int.Parse(first[1]), ReasonPhrase = first[2] };
        else if (first[2] == "SIP/2.0")
            msg = new SIPRequest { Method = SIPRequest.ParseMethod(first[0]), URI = SIPURI.ParseSIPURI(first[1]) };
        else return null;
        foreach (var l in lines.Skip(1))
        {
            int colon = l.IndexOf(':');
            if (colon > 0) msg.Header.Add(l[..colon].Trim(), l[(colon + 1)..].Trim());
        }
        msg.Body = body.Length > 0 ? body : null;
        return msg;
    }
}

public sealed class SIPRequest : SIPMessage
{
    public SIPMethodsEnum Method { get; set; }
    public SIPURI URI { get; set; } = new();

    protected override string FirstLine => $"{Method} {URI} SIP/2.0";

    internal static SIPMethodsEnum ParseMethod(string s) =>
        Enum.TryParse<SIPMethodsEnum>(s.Trim(), false, out var m) ? m : SIPMethodsEnum.UNKNOWN;
}

public sealed class SIPResponse : SIPMessage
{
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; } = "";
    public SIPResponseStatusCodesEnum Status => (SIPResponseStatusCodesEnum)StatusCode;

    protected override string FirstLine => $"SIP/2.0 {StatusCode} {ReasonPhrase}";

    /// <summary>A response to request, with the request's Via, From, To, Call-ID, CSeq and Record-Route.</summary>
    internal static SIPResponse For(SIPRequest request, SIPResponseStatusCodesEnum status, string? reason)
    {
        var h = request.Header;
        var resp = new SIPResponse { StatusCode = (int)status, ReasonPhrase = reason ?? Reason(status) };
        resp.Header.Vias = new List<string>(h.Vias);
        resp.Header.From = h.From;
        resp.Header.To = new SIPToHeader { DisplayName = h.To?.DisplayName, ToURI = h.To?.ToURI, Parameters = h.To?.Parameters ?? "" };
        resp.Header.CallId = h.CallId;
        resp.Header.CSeq = h.CSeq;
        resp.Header.CSeqMethod = h.CSeqMethod;
        if (request.Method is SIPMethodsEnum.INVITE or SIPMethodsEnum.SUBSCRIBE) resp.Header.RecordRoutes = new List<string>(h.RecordRoutes);
        return resp;
    }

    private static string Reason(SIPResponseStatusCodesEnum status) => status switch
    {
        SIPResponseStatusCodesEnum.Ok => "OK",
        SIPResponseStatusCodesEnum.BusyHere => "Busy Here",
        SIPResponseStatusCodesEnum.TemporarilyNotAvailable => "Temporarily Unavailable",
        SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist => "Call/Transaction Does Not Exist",
        SIPResponseStatusCodesEnum.RequestTerminated => "Request Terminated",
        SIPResponseStatusCodesEnum.NotAcceptableHere => "Not Acceptable Here",
        SIPResponseStatusCodesEnum.NotImplemented => "Not Implemented",
        _ => status.ToString(),
    };
}

/// <summary>A dialog (RFC 3261 §12) as one side sees it.</summary>
public sealed class SIPDialogue
{
    public string CallId { get; set; } = "";
    public string LocalTag { get; set; } = "";
    public string RemoteTag { get; set; } = "";
    public SIPURI LocalURI { get; set; } = new();
    public SIPURI RemoteURI { get; set; } = new();
    public SIPURI RemoteTarget { get; set; } = new();
    /// <summary>Route set in the order the requests take (the first hop first).</summary>
    public List<string> RouteSet { get; set; } = new();
    public int CSeq { get; set; }
}

public sealed class SIPEventDialog
{
    public string? State { get; set; }
}

/// <summary>application/dialog-info+xml (RFC 4235): the dialogs of the watched resource and their states.</summary>
public sealed class SIPEventDialogInfo
{
    public List<SIPEventDialog> DialogItems { get; } = new();

    public static SIPEventDialogInfo Parse(string xml)
    {
        var root = XDocument.Parse(xml).Root ?? throw new FormatException("No dialog-info");
        var info = new SIPEventDialogInfo();
        // Only each dialog's state element is read. The library's parser also fills the document's
        // version, state and entity, and each dialog's id, call-id, tags, direction and
        // participants.
        foreach (var d in root.Elements().Where(e => e.Name.LocalName == "dialog"))
            info.DialogItems.Add(new SIPEventDialog { State = d.Elements().FirstOrDefault(e => e.Name.LocalName == "state")?.Value.Trim() });
        return info;
    }
}
