using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SIPSorcery.Net;

namespace EvsaLin;

/// <summary>TURN (RFC 5766) client over UDP for relayed call media.</summary>
internal sealed class TurnClient : IDisposable
{
    private const ushort AllocateRequest = 0x0003;
    private const ushort RefreshRequest = 0x0004;
    private const ushort SendIndication = 0x0016;
    private const ushort DataIndication = 0x0017;
    private const ushort CreatePermissionRequest = 0x0008;
    private const ushort Lifetime = 0x000D;
    private const ushort XorPeerAddress = 0x0012;
    private const ushort Data = 0x0013;
    /// <summary>
    /// Same value as SendIndication, but one is an attribute type and the other a message type, so
    /// they never clash.
    /// </summary>
    private const ushort XorRelayedAddress = 0x0016;
    private const ushort RequestedTransport = 0x0019;

    private readonly string _server;
    private readonly int _port;
    private readonly string _username;
    private readonly string _password;
    private readonly Action<string> _log;
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<STUNMessage>> _pending = new();
    private readonly List<IPAddress> _permissions = new();
    private string? _realm;
    private string? _nonce;
    private byte[]? _key;
    private Timer? _refreshTimer;
    private bool _disposed;

    public TurnClient(string server, int port, string username, string password, Action<string> log)
    {
        _server = server;
        _port = port;
        _username = username;
        _password = password;
        _log = log;
    }

    /// <summary>The relay's address on the server: what the far end sends to.</summary>
    public IPEndPoint? RelayedEndPoint { get; private set; }

    /// <summary>Data a peer sent to the relayed address (peer, payload).</summary>
    public event Action<IPEndPoint, byte[]>? DataReceived;

    /// <summary>Allocates a UDP relay; false (and a log line) when the server refuses or does not answer.</summary>
    public async Task<bool> AllocateAsync()
    {
        try
        {
            var server = (await Dns.GetHostAddressesAsync(_server)).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            // Connecting lets Send go without an endpoint and limits received datagrams to this
            // server. A host with no IPv4 address throws inside First and lands in the catch.
            _socket.Connect(server, _port);
        }
        catch (Exception ex)
        {
            _log($"TURN: server {_server}:{_port} not reachable: {ex.Message}");
            return false;
        }
        // Started before the first request, because only this loop completes pending transactions.
        _ = Task.Run(ReceiveLoop);
        // REQUESTED-TRANSPORT: UDP (17), then three reserved bytes.
        var response = await RequestAsync(AllocateRequest, m => m.Add(RequestedTransport, [17, 0, 0, 0]));
        if (response?.IsSuccessResponse != true || response.GetXorAddress(XorRelayedAddress) is not { } relayed)
        {
            _log(response == null
                ? $"TURN: no answer from {_server}:{_port}"
                : $"TURN: allocate refused by {_server}:{_port}: {response.ErrorCode} {response.ErrorReason}");
            return false;
        }
        RelayedEndPoint = relayed;
        // The 600 s default applies when the response has no LIFETIME.
        uint lifetime = response.GetUInt(Lifetime) ?? 600;
        _log($"TURN: relay {relayed} allocated on {_server}:{_port} for {lifetime}s");
        // Permissions last 300 s (RFC 5766 §8): refresh them and the allocation well before either ends.
        var period = TimeSpan.FromSeconds(Math.Min(lifetime / 2, 120));
        _refreshTimer = new Timer(_ => _ = RefreshAsync(), null, period, period);
        return true;
    }

    /// <summary>Lets the peer's address send to the relay (and keeps it allowed on each refresh).</summary>
    public async Task<bool> CreatePermissionAsync(IPAddress peer)
    {
        // Recorded before the request, so a refused permission is still retried on each refresh.
        lock (_permissions) if (!_permissions.Contains(peer)) _permissions.Add(peer);
        // Permissions are per IP address only, so the port is 0.
        var response = await RequestAsync(CreatePermissionRequest, m => m.AddXorAddress(XorPeerAddress, new IPEndPoint(peer, 0)));
        if (response?.IsSuccessResponse == true) return true;
        _log($"TURN: permission for {peer} refused: {response?.ErrorCode} {response?.ErrorReason}");
        return false;
    }

    /// <summary>Sends data to the peer from the relayed address (Send indication).</summary>
    public void SendTo(IPEndPoint peer, byte[] data)
    {
        var message = new STUNMessage(SendIndication);
        message.AddXorAddress(XorPeerAddress, peer);
        message.Add(Data, data);
        try { _socket.Send(message.ToBytes()); }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task RefreshAsync()
    {
        var response = await RequestAsync(RefreshRequest, m => { });
        if (response?.IsSuccessResponse != true)
            _log($"TURN: refresh failed: {response?.ErrorCode} {response?.ErrorReason}");
        IPAddress[] peers;
        lock (_permissions) peers = _permissions.ToArray();
        foreach (var peer in peers) await CreatePermissionAsync(peer);
    }

    /// <summary>
    /// One request with the long-term credential (RFC 5389 §10.2): a 401 (or 438 stale nonce) gives the
    /// realm and nonce, and the request goes once more with USERNAME, REALM, NONCE and MESSAGE-INTEGRITY.
    /// </summary>
    private async Task<STUNMessage?> RequestAsync(ushort type, Action<STUNMessage> addAttributes)
    {
        STUNMessage? response = null;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var request = new STUNMessage(type);
            addAttributes(request);
            // Once a nonce is known, every later request carries credentials up front and skips
            // the 401 round trip.
            if (_nonce != null)
            {
                request.Add(STUNMessage.Username, _username);
                // A challenge may have come without a REALM; then an empty one is sent.
                request.Add(STUNMessage.Realm, _realm ?? "");
                request.Add(STUNMessage.Nonce, _nonce);
            }
            response = await TransactAsync(request);
            // A 438 (stale nonce) is always retried with the new nonce. A 401 is retried only on
            // the first attempt, because a second 401 means the credentials themselves were
            // refused.
            bool challenged = response != null && (response.ErrorCode == 438 || response.ErrorCode == 401 && attempt == 0);
            // A challenge without a NONCE cannot be answered, so it is returned as it is.
            if (!challenged || response!.GetString(STUNMessage.Nonce) is not { } nonce) return response;
            _nonce = nonce;
            _realm = response.GetString(STUNMessage.Realm) ?? _realm;
            // Long-term key is MD5 of "username:realm:password". It is recomputed here because the
            // realm may have changed.
            _key = MD5.HashData(Encoding.UTF8.GetBytes($"{_username}:{_realm}:{_password}"));
        }
        return response;
    }

    /// <summary>Sends the request (resent after 0.5, 1 and 2 s) and waits for its response; null without one.</summary>
    private async Task<STUNMessage?> TransactAsync(STUNMessage request)
    {
        string id = Convert.ToHexString(request.TransactionId);
        // The receive loop completes this, and the requester's continuation must not run inline on
        // that loop.
        var answer = new TaskCompletionSource<STUNMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the first send so that a fast response is not missed by the receive
        // loop.
        _pending[id] = answer;
        // Encoded once, so all resends carry the same transaction ID and the server can match
        // them.
        var bytes = request.ToBytes(_nonce != null ? _key : null);
        try
        {
            foreach (int wait in new[] { 500, 1000, 2000 })
            {
                _socket.Send(bytes);
                // The three waits add up to 3.5 s before the request counts as unanswered.
                if (await Task.WhenAny(answer.Task, Task.Delay(wait)).ConfigureAwait(false) == answer.Task) return answer.Task.Result;
            }
        }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        finally { _pending.TryRemove(id, out _); }
        return null;
    }

    private async Task ReceiveLoop()
    {
        var buffer = new byte[2048];
        while (!_disposed)
        {
            int length;
            try { length = await _socket.ReceiveAsync(buffer); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { return; }
            if (STUNMessage.Parse(buffer, length) is not { } message) continue;
            if (message.Type == DataIndication)
            {
                if (message.GetXorAddress(XorPeerAddress) is { } peer && message.Get(Data) is { } data)
                    DataReceived?.Invoke(peer, data);
            }
            else if (_pending.TryGetValue(Convert.ToHexString(message.TransactionId), out var answer))
                answer.TrySetResult(message);
        }
    }

    /// <summary>Releases the allocation (Refresh with LIFETIME 0) and closes the socket.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _refreshTimer?.Dispose();
        if (RelayedEndPoint != null)
        {
            // Must run before _disposed is set and the socket closed, since the response arrives
            // through ReceiveLoop. The 4 s wait covers one full 3.5 s transaction.
            Task.Run(() => RequestAsync(RefreshRequest, m => m.Add(Lifetime, 0u))).Wait(TimeSpan.FromSeconds(4));
            _log($"TURN: relay {RelayedEndPoint} released");
        }
        _disposed = true;
        _socket.Dispose();
    }
}
