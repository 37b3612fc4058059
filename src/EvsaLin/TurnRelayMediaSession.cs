using System.Net;
using System.Net.Sockets;
using SIPSorcery.Media;

namespace EvsaLin;

/// <summary>
/// A media session whose RTP goes through a TURN relay: the SDP names the relayed address, the session
/// sends its RTP to a local bridge socket that forwards it to the far end through the relay, and what the
/// far end sends to the relay comes back from the bridge into the session's RTP socket.
/// </summary>
internal sealed class TurnRelayMediaSession : VoIPMediaSession
{
    private readonly TurnClient _turn;
    private readonly Action<string> _log;
    private readonly Socket _bridge = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly IPEndPoint _bridgeEndPoint;
    private IPEndPoint? _peer;
    private volatile bool _stopped;

    public TurnRelayMediaSession(MediaEndPoints mediaEndPoints, TurnClient turn, Action<string> log) : base(mediaEndPoints)
    {
        _turn = turn;
        _log = log;
        // Bound to loopback on a port the OS picks; the port is read back below because
        // SetRemoteDescription points the session's RTP at this exact endpoint.
        _bridge.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        _bridgeEndPoint = (IPEndPoint)_bridge.LocalEndPoint!;
        _turn.DataReceived += FromRelay;
        // The loop is not awaited. It ends when StopRelayBridge sets _stopped or disposes the
        // socket.
        _ = Task.Run(ToRelay);
    }

    protected override IPEndPoint GetAudioAnnouncementEndPoint(IPAddress? connectionAddress) => _turn.RelayedEndPoint!;

    /// <summary>The far end's RTP address becomes the relay's peer; the session itself sends to the bridge.</summary>
    public override bool SetRemoteDescription(string sdp)
    {
        if (!base.SetRemoteDescription(sdp)) return false;
        // An endpoint equal to the bridge is skipped, so applying a description again can never
        // make the bridge the relay's peer.
        if (AudioDestinationEndPoint is { } peer && !peer.Equals(_bridgeEndPoint))
        {
            _peer = peer;
            _log($"TURN: relaying media to {peer}");
            // A TURN relay forwards only to and from addresses it holds a permission for. This
            // call is not awaited, so RTP may reach the relay before the permission is in place.
            _ = _turn.CreatePermissionAsync(peer.Address);
        }
        AudioDestinationEndPoint = _bridgeEndPoint;
        return true;
    }

    public void StopRelayBridge()
    {
        if (_stopped) return;
        // Set before the dispose so FromRelay and the receive loop see the stop before the socket
        // goes away.
        _stopped = true;
        _turn.DataReceived -= FromRelay;
        _bridge.Dispose();
    }

    private void FromRelay(IPEndPoint peer, byte[] data)
    {
        if (_stopped) return;
        // Relayed data goes from the bridge to the session's own RTP port, so it appears to come
        // from the bridge endpoint.
        try { _bridge.SendTo(data, new IPEndPoint(IPAddress.Loopback, RtpPort)); }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task ToRelay()
    {
        var buffer = new byte[2048];
        while (!_stopped)
        {
            int length;
            try { length = await _bridge.ReceiveAsync(buffer); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { return; }
            // Packets read before a remote description names a peer are dropped. The range makes a
            // copy because the buffer is reused on the next receive.
            if (_peer is { } peer) _turn.SendTo(peer, buffer[..length]);
        }
    }
}
