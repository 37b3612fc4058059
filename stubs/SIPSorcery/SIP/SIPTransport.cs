// Stands in for the SIPSorcery package (SIPSorcery.SIP), which cannot be had here.
// Channels on real sockets (UDP, TCP, TLS over TCP) and the transaction layer all user agents share.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SIPSorcery.SIP;

public abstract class SIPChannel
{
    protected SIPChannel(IPEndPoint endPoint) => ListenEndPoint = endPoint;

    /// <summary>The bound address (the real port once started).</summary>
    internal IPEndPoint ListenEndPoint { get; set; }
    internal abstract string Protocol { get; }
    internal bool IsReliable => Protocol != "UDP";
    internal Action<SIPChannel, IPEndPoint, byte[], int>? Received;

    internal abstract void Start();
    internal abstract void Send(IPEndPoint remote, byte[] data, string host);
    internal abstract void Close();

    /// <summary>The address this host uses towards remote, with the listening port.</summary>
    internal IPEndPoint LocalFor(IPEndPoint remote)
    {
        var address = ListenEndPoint.Address;
        if (address.Equals(IPAddress.Any))
        {
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            probe.Connect(remote);
            address = ((IPEndPoint)probe.LocalEndPoint!).Address;
        }
        return new IPEndPoint(address, ListenEndPoint.Port);
    }
}

public sealed class SIPUDPChannel : SIPChannel
{
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    public SIPUDPChannel(IPEndPoint endPoint) : base(endPoint) { }

    internal override string Protocol => "UDP";

    internal override void Start()
    {
        _socket.Bind(ListenEndPoint);
        ListenEndPoint = (IPEndPoint)_socket.LocalEndPoint!;
        _ = Task.Run(async () =>
        {
            var buffer = new byte[65535];
            while (true)
            {
                try
                {
                    var r = await _socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0));
                    Received?.Invoke(this, (IPEndPoint)r.RemoteEndPoint, buffer, r.ReceivedBytes);
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.OperationAborted) { return; }
                catch (SocketException) { } // ICMP port unreachable and the like
            }
        });
    }

    internal override void Send(IPEndPoint remote, byte[] data, string host) => _socket.SendTo(data, remote);

    internal override void Close() => _socket.Close();
}

public class SIPTCPChannel : SIPChannel
{
    private TcpListener? _listener;
    private readonly ConcurrentDictionary<IPEndPoint, Stream> _connections = new();

    public SIPTCPChannel(IPEndPoint endPoint) : base(endPoint) { }

    internal override string Protocol => "TCP";

    internal override void Start()
    {
        _listener = new TcpListener(ListenEndPoint);
        _listener.Start();
        ListenEndPoint = (IPEndPoint)_listener.LocalEndpoint;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
                var stream = await Accepted(client.GetStream());
                if (stream is null) { client.Dispose(); continue; }
                _connections[remote] = stream;
                _ = ReadLoop(remote, stream);
            }
        });
    }

    protected virtual Task<Stream?> Accepted(Stream stream) => Task.FromResult<Stream?>(stream);
    protected virtual Stream Connected(Stream stream, string host) => stream;

    internal override void Send(IPEndPoint remote, byte[] data, string host)
    {
        if (!_connections.TryGetValue(remote, out var stream))
        {
            var client = new TcpClient(AddressFamily.InterNetwork);
            client.Connect(remote);
            stream = Connected(client.GetStream(), host);
            _connections[remote] = stream;
            _ = ReadLoop(remote, stream);
        }
        lock (stream) stream.Write(data);
    }

    /// <summary>Cuts the byte stream into messages by Content-Length.</summary>
    private async Task ReadLoop(IPEndPoint remote, Stream stream)
    {
        var buffer = new byte[65535];
        int count = 0;
        try
        {
            while (true)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(count));
                if (n <= 0) break;
                count += n;
                while (true)
                {
                    int skip = 0;
                    while (skip < count && (buffer[skip] == '\r' || buffer[skip] == '\n')) skip++; // keep-alives
                    if (skip > 0) { Array.Copy(buffer, skip, buffer, 0, count - skip); count -= skip; }
                    var text = Encoding.ASCII.GetString(buffer, 0, count);
                    int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (end < 0) break;
                    int length = 0;
                    foreach (var line in text[..end].Split("\r\n"))
                    {
                        var kv = line.Split(':', 2);
                        var name = kv[0].Trim();
                        if (kv.Length == 2 && (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || name.Equals("l", StringComparison.OrdinalIgnoreCase)))
                            length = int.Parse(kv[1].Trim());
                    }
                    int total = end + 4 + length;
                    if (count < total) break;
                    Received?.Invoke(this, remote, buffer[..total], total);
                    Array.Copy(buffer, total, buffer, 0, count - total);
                    count -= total;
                }
            }
        }
        catch { }
        _connections.TryRemove(remote, out _);
        stream.Dispose();
    }

    internal override void Close()
    {
        _listener?.Stop();
        foreach (var s in _connections.Values) s.Dispose();
        _connections.Clear();
    }
}

/// <summary>TCP with SslStream; connects out as a TLS client (no server certificate here, so it takes no connections in).</summary>
public sealed class SIPTLSChannel : SIPTCPChannel
{
    public SIPTLSChannel(IPEndPoint endPoint) : base(endPoint) { }

    internal override string Protocol => "TLS";

    protected override Task<Stream?> Accepted(Stream stream) => Task.FromResult<Stream?>(null);

    protected override Stream Connected(Stream stream, string host)
    {
        var ssl = new SslStream(stream);
        ssl.AuthenticateAsClient(host);
        return ssl;
    }
}

/// <summary>A request this side sent and the responses it waits for.</summary>
internal sealed class SIPClientTransaction
{
    public required SIPRequest Request { get; init; }
    public required SIPChannel Channel { get; init; }
    public required IPEndPoint Remote { get; init; }
    public required string Host { get; init; }
    public TaskCompletionSource<SIPResponse?> Final { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public Action<SIPResponse>? Provisional { get; init; }
    public bool GotProvisional { get; set; }
    /// <summary>The ACK to send again when the final response comes again.</summary>
    public (byte[] data, SIPChannel channel, IPEndPoint remote)? Ack { get; set; }
}

/// <summary>A request that came in and the last response given to it.</summary>
internal sealed class SIPServerTransaction
{
    public required SIPRequest Request { get; init; }
    public byte[]? LastResponse { get; set; }
    public bool IsFinal { get; set; }
    public TaskCompletionSource Acked { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>Told of a CANCEL that ended this INVITE before its final response.</summary>
    public Action<SIPRequest>? Cancelled { get; set; }
}

public sealed class SIPTransport
{
    private static readonly TimeSpan T1 = TimeSpan.FromMilliseconds(500), T2 = TimeSpan.FromSeconds(4), Timeout = T1 * 64;
    private static ILogger Logger => LogFactory.CreateLogger("SIPTransport");
    private readonly List<SIPChannel> _channels = new();
    private readonly ConcurrentDictionary<string, SIPClientTransaction> _clients = new();
    private readonly ConcurrentDictionary<string, SIPServerTransaction> _servers = new();
    /// <summary>User agents' handlers for new requests; the first that returns true has it.</summary>
    private readonly List<Func<SIPRequest, bool>> RequestHandlers = new();

    public event Action<IPEndPoint, IPEndPoint, SIPRequest>? SIPRequestOutTraceEvent;
    public event Action<IPEndPoint, IPEndPoint, SIPResponse>? SIPResponseInTraceEvent;

    public void AddSIPChannel(SIPChannel channel)
    {
        channel.Received = OnReceived;
        channel.Start();
        _channels.Add(channel);
    }

    public void Shutdown()
    {
        foreach (var c in _channels) c.Close();
        _channels.Clear();
        foreach (var t in _clients.Values) t.Final.TrySetResult(null);
    }

    /// <summary>The channel and address a request to uri goes to.</summary>
    internal (SIPChannel channel, IPEndPoint remote) Resolve(SIPURI uri)
    {
        var channel = _channels.FirstOrDefault(c => c.Protocol.Equals(uri.Transport ?? "", StringComparison.OrdinalIgnoreCase))
            ?? _channels.FirstOrDefault() ?? throw new InvalidOperationException("No SIP channel");
        // Only IPv4 A records are looked up here, with 5060 or 5061 (for TLS) as the port.
        // SIPSorcery's own resolution also uses SRV records.
        if (!IPAddress.TryParse(uri.HostName, out var address))
            address = Dns.GetHostAddresses(uri.HostName).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        return (channel, new IPEndPoint(address, uri.Port ?? (channel.Protocol == "TLS" ? 5061 : 5060)));
    }

    /// <summary>Via for a new transaction from channel towards remote.</summary>
    internal static string NewVia(SIPChannel channel, IPEndPoint remote) =>
        $"SIP/2.0/{channel.Protocol} {channel.LocalFor(remote)};branch=z9hG4bK{SIPParams.NewTag()}{SIPParams.NewTag()};rport";

    /// <summary>Starts a client transaction: a fresh Via unless keepVia (CANCEL), retransmission over UDP, a timeout.</summary>
    internal SIPClientTransaction SendRequest(SIPRequest request, SIPChannel channel, IPEndPoint remote, string host,
        Action<SIPResponse>? provisional = null, bool keepVia = false)
    {
        if (!keepVia) request.Header.Vias = new List<string> { NewVia(channel, remote) };
        var tx = new SIPClientTransaction { Request = request, Channel = channel, Remote = remote, Host = host, Provisional = provisional };
        var key = request.Header.TopBranch + " " + request.Method;
        _clients[key] = tx;
        var data = request.ToBytes();
        try
        {
            SIPRequestOutTraceEvent?.Invoke(channel.LocalFor(remote), remote, request);
            Send(channel, remote, data, host);
        }
        catch (Exception e)
        {
            Logger.LogWarning("SIP {Method} to {Remote} could not be sent: {Error}", request.Method, remote, e.Message);
            tx.Final.TrySetResult(null);
        }
        _ = Task.Run(async () =>
        {
            var interval = T1;
            var started = DateTime.UtcNow;
            try
            {
                while (!tx.Final.Task.IsCompleted)
                {
                    var left = started + Timeout - DateTime.UtcNow; // no longer than the timeout, until a provisional response
                    var wait = tx.GotProvisional || interval < left ? interval : left;
                    await Task.WhenAny(tx.Final.Task, Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero));
                    if (tx.Final.Task.IsCompleted) break;
                    bool waitingInvite = request.Method == SIPMethodsEnum.INVITE && tx.GotProvisional;
                    if (!waitingInvite && DateTime.UtcNow - started >= Timeout) { tx.Final.TrySetResult(null); break; }
                    if (!channel.IsReliable && !waitingInvite) Send(channel, remote, data, host);
                    interval = request.Method == SIPMethodsEnum.INVITE ? interval * 2 : TimeSpan.FromTicks(Math.Min((interval * 2).Ticks, T2.Ticks));
                    if (channel.IsReliable || waitingInvite) interval = T2;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("SIP {Method} to {Remote} could not be sent: {Error}", request.Method, remote, e.Message);
                tx.Final.TrySetResult(null);
            }
            await Task.Delay(Timeout);
            _clients.TryRemove(key, out _);
        });
        return tx;
    }

    /// <summary>Sends a request outside any transaction (ACK for a 2xx), remembering it on tx for a repeated 2xx.</summary>
    internal void SendAck(SIPClientTransaction tx, SIPRequest ack, SIPChannel channel, IPEndPoint remote, string host)
    {
        ack.Header.Vias = new List<string> { NewVia(channel, remote) };
        var data = ack.ToBytes();
        tx.Ack = (data, channel, remote);
        SIPRequestOutTraceEvent?.Invoke(channel.LocalFor(remote), remote, ack);
        try { Send(channel, remote, data, host); }
        catch (Exception e) { Logger.LogWarning("SIP ACK to {Remote} could not be sent: {Error}", remote, e.Message); }
    }

    /// <summary>Sends a response to the request it answers (over its channel, back to where it came from).</summary>
    internal SIPServerTransaction? SendResponse(SIPRequest request, SIPResponse response)
    {
        var data = response.ToBytes();
        _servers.TryGetValue(request.Header.TopBranch + " " + request.Method, out var tx);
        if (tx is not null)
        {
            if (tx.IsFinal) return tx;
            tx.LastResponse = data;
            tx.IsFinal = response.StatusCode >= 200;
        }
        try { Send(request.Channel!, request.RemoteEndPoint!, data, ""); }
        catch (Exception e) { Logger.LogWarning("SIP {Status} to {Remote} could not be sent: {Error}", response.StatusCode, request.RemoteEndPoint, e.Message); }
        if (tx is not null && tx.IsFinal && request.Method == SIPMethodsEnum.INVITE && !request.Channel!.IsReliable)
            _ = Task.Run(async () =>
            {
                var interval = T1;
                for (var waited = TimeSpan.Zero; waited < Timeout && !tx.Acked.Task.IsCompleted; waited += interval, interval = interval * 2 > T2 ? T2 : interval * 2)
                {
                    await Task.WhenAny(tx.Acked.Task, Task.Delay(interval));
                    if (!tx.Acked.Task.IsCompleted) try { Send(request.Channel!, request.RemoteEndPoint!, data, ""); } catch { }
                }
            });
        return tx;
    }

    internal SIPServerTransaction? ServerTransaction(SIPRequest request) =>
        _servers.TryGetValue(request.Header.TopBranch + " " + request.Method, out var tx) ? tx : null;

    internal void AddHandler(Func<SIPRequest, bool> handler) { lock (RequestHandlers) RequestHandlers.Add(handler); }
    internal void RemoveHandler(Func<SIPRequest, bool> handler) { lock (RequestHandlers) RequestHandlers.Remove(handler); }

    private void Send(SIPChannel channel, IPEndPoint remote, byte[] data, string host) => channel.Send(remote, data, host);

    private void OnReceived(SIPChannel channel, IPEndPoint remote, byte[] data, int count)
    {
        SIPMessage? msg;
        try { msg = SIPMessage.Parse(data, count); }
        catch (Exception e)
        {
            if (count > 4) Logger.LogWarning("SIP message from {Remote} not understood: {Error}", remote, e.Message);
            return;
        }
        if (msg is null) return;
        msg.Channel = channel;
        msg.RemoteEndPoint = remote;
        try
        {
            if (msg is SIPResponse resp) OnResponse(resp);
            else OnRequest((SIPRequest)msg);
        }
        catch (Exception e) { Logger.LogWarning("SIP message from {Remote} failed: {Error}", remote, e); }
    }

    private void OnResponse(SIPResponse resp)
    {
        SIPResponseInTraceEvent?.Invoke(resp.Channel!.LocalFor(resp.RemoteEndPoint!), resp.RemoteEndPoint!, resp);
        if (!_clients.TryGetValue(resp.Header.TopBranch + " " + resp.Header.CSeqMethod, out var tx)) return;
        if (resp.StatusCode < 200)
        {
            if (tx.Final.Task.IsCompleted) return;
            tx.GotProvisional = true;
            tx.Provisional?.Invoke(resp);
            return;
        }
        bool first = tx.Final.TrySetResult(resp);
        if (tx.Request.Method == SIPMethodsEnum.INVITE && resp.StatusCode >= 300 && first)
        {
            // ACK for a failure belongs to the INVITE's transaction: same branch, same hop.
            var ack = SameHop(tx.Request, SIPMethodsEnum.ACK);
            ack.Header.To = resp.Header.To;
            tx.Ack = (ack.ToBytes(), tx.Channel, tx.Remote);
        }
        if (tx.Ack is { } a && (resp.StatusCode >= 300 || !first))
            try { Send(a.channel, a.remote, a.data, tx.Host); } catch { }
    }

    /// <summary>A request on an INVITE's own hop (its CANCEL, or the ACK of a failure): same Via, route, dialog ids and CSeq number.</summary>
    internal static SIPRequest SameHop(SIPRequest invite, SIPMethodsEnum method)
    {
        var req = new SIPRequest { Method = method, URI = invite.URI };
        req.Header.Vias = new List<string> { invite.Header.Vias[0] };
        req.Header.Routes = invite.Header.Routes;
        req.Header.From = invite.Header.From;
        req.Header.To = invite.Header.To;
        req.Header.CallId = invite.Header.CallId;
        req.Header.CSeq = invite.Header.CSeq;
        req.Header.CSeqMethod = method;
        return req;
    }

    private void OnRequest(SIPRequest req)
    {
        var key = req.Header.TopBranch + " " + req.Method;
        if (req.Method == SIPMethodsEnum.ACK)
        {
            // Ends the INVITE's server transaction: a failure's ACK has its branch, a 2xx's ACK its Call-ID and CSeq.
            var invite = _servers.Values.FirstOrDefault(t => t.Request.Method == SIPMethodsEnum.INVITE
                && t.Request.Header.CallId == req.Header.CallId && t.Request.Header.CSeq == req.Header.CSeq);
            invite?.Acked.TrySetResult();
            return;
        }
        if (req.Method == SIPMethodsEnum.CANCEL)
        {
            SendResponse(req, SIPResponse.For(req, _servers.ContainsKey(req.Header.TopBranch + " INVITE") ? SIPResponseStatusCodesEnum.Ok : SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null));
            if (_servers.TryGetValue(req.Header.TopBranch + " INVITE", out var invite) && !invite.IsFinal)
            {
                var resp = SIPResponse.For(invite.Request, SIPResponseStatusCodesEnum.RequestTerminated, null);
                resp.Header.To!.ToTag ??= SIPParams.NewTag();
                SendResponse(invite.Request, resp);
                invite.Cancelled?.Invoke(req);
            }
            return;
        }
        var tx = new SIPServerTransaction { Request = req };
        if (!_servers.TryAdd(key, tx))
        {
            // A retransmission: the last response again.
            if (_servers.TryGetValue(key, out var old) && old.LastResponse is { } last)
                try { Send(req.Channel!, req.RemoteEndPoint!, last, ""); } catch { }
            return;
        }
        _ = Task.Delay(Timeout * 2).ContinueWith(_ => _servers.TryRemove(key, out var _));
        Func<SIPRequest, bool>[] handlers;
        lock (RequestHandlers) handlers = RequestHandlers.ToArray();
        foreach (var h in handlers)
            if (h(req)) return;
        var status = req.Method == SIPMethodsEnum.OPTIONS ? SIPResponseStatusCodesEnum.Ok
            : req.Header.To?.ToTag is not null ? SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist
            : req.Method == SIPMethodsEnum.INVITE ? SIPResponseStatusCodesEnum.TemporarilyNotAvailable
            : SIPResponseStatusCodesEnum.NotImplemented;
        var answer = SIPResponse.For(req, status, null);
        answer.Header.To!.ToTag ??= SIPParams.NewTag();
        SendResponse(req, answer);
    }
}
