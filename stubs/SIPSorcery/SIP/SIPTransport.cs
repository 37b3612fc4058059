// Stands in for the SIPSorcery package (SIPSorcery.SIP), which cannot be had here.
using System.Net;

namespace SIPSorcery.SIP;

public abstract class SIPChannel
{
    protected SIPChannel(IPEndPoint endPoint) { }
}

public sealed class SIPUDPChannel : SIPChannel
{
    public SIPUDPChannel(IPEndPoint endPoint) : base(endPoint) { }
}

public sealed class SIPTCPChannel : SIPChannel
{
    public SIPTCPChannel(IPEndPoint endPoint) : base(endPoint) { }
}

public sealed class SIPTLSChannel : SIPChannel
{
    public SIPTLSChannel(IPEndPoint endPoint) : base(endPoint) { }
}

public sealed class SIPTransport
{
    public event Action<IPEndPoint, IPEndPoint, SIPRequest>? SIPRequestOutTraceEvent;
    public event Action<IPEndPoint, IPEndPoint, SIPResponse>? SIPResponseInTraceEvent;

    public void AddSIPChannel(SIPChannel channel) => throw new NotSupportedException();

    public void Shutdown() { }
}
