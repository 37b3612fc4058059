// Stands in for the SIPSorcery package (SIPSorcery.Media), which cannot be had here: an RTP (RFC 3550)
// audio session on one UDP socket, negotiated by SDP offer/answer (RFC 4566/3264), DTMF as RFC 4733 events.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public sealed class MediaEndPoints
{
    public IAudioSource? AudioSource { get; set; }
    public IAudioSink? AudioSink { get; set; }
}

/// <summary>An RTP audio session. SIPUserAgent drives it with SDP text (offer/answer).</summary>
public class VoIPMediaSession
{
    private const int DtmfPayloadType = 101;

    /// <summary>
    /// This one socket carries RTP only: the stub never sends or reads RTCP reports, which
    /// SIPSorcery's RTPSession does.
    /// </summary>
    private readonly Socket _rtp = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly object _sendLock = new();
    private readonly uint _ssrc = (uint)Random.Shared.NextInt64(uint.MaxValue);
    private readonly int _sdpSessionId = Random.Shared.Next();
    private int _sdpVersion;
    private ushort _sequence = (ushort)Random.Shared.Next(ushort.MaxValue);
    private uint _timestamp = (uint)Random.Shared.NextInt64(uint.MaxValue);
    private AudioFormat? _format;
    private int _payloadType;
    private int _remoteDtmfPayloadType = -1;
    private bool _started;
    private volatile bool _closed;

    public VoIPMediaSession(MediaEndPoints mediaEndPoints)
    {
        Media = mediaEndPoints;
        _rtp.Bind(new IPEndPoint(IPAddress.Any, 0));
    }

    protected MediaEndPoints Media { get; }

    /// <summary>The local UDP port RTP is sent from and received on.</summary>
    protected int RtpPort => ((IPEndPoint)_rtp.LocalEndPoint!).Port;

    /// <summary>Where RTP goes: the far end's c=/m= from its SDP.</summary>
    protected IPEndPoint? AudioDestinationEndPoint { get; set; }

    /// <summary>Accept RTP from any address, not only the one the remote SDP names.</summary>
    public bool AcceptRtpFromAny { get; set; }

    /// <summary>True when the last remote description was sendonly/inactive.</summary>
    public bool IsRemoteOnHold { get; protected set; }

    /// <summary>Local hold: the next offer/answer carries a=sendonly instead of a=sendrecv.</summary>
    public bool IsLocalOnHold { get; set; }

    /// <summary>SDP offer (whole text) with our audio formats plus telephone-event.</summary>
    public virtual string CreateOffer(IPAddress? connectionAddress)
    {
        // SIPSorcery's CreateOffer returns an SDP object, while this stub builds and returns the
        // offer as plain text.
        var formats = (Media.AudioSource?.GetAudioSourceFormats() ?? [])
            .Select(f => (f.FormatID, $"{f.FormatName}/{f.ClockRate}")).ToList();
        formats.Add((DtmfPayloadType, "telephone-event/8000"));
        return SessionDescription(connectionAddress, formats, IsLocalOnHold ? "sendonly" : "sendrecv");
    }

    /// <summary>Takes the far end's SDP (offer or answer); false when no common format.</summary>
    public virtual bool SetRemoteDescription(string sdp)
    {
        // SIPSorcery's SetRemoteDescription takes an SdpType and a parsed SDP and returns a
        // SetDescriptionResultEnum. This stub parses raw SDP text itself and reports only true or
        // false.
        IPAddress? address = null;
        int port = 0;
        var payloadTypes = new List<int>();
        var rtpMaps = new Dictionary<int, string>();
        string direction = "sendrecv";
        bool inMedia = false, inAudio = false;
        foreach (var raw in sdp.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("m="))
            {
                var parts = line[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                inAudio = parts[0] == "audio" && port == 0;
                inMedia = true;
                if (!inAudio) continue;
                port = int.Parse(parts[1]);
                payloadTypes = parts.Skip(3).Select(int.Parse).ToList();
            }
            else if (inMedia && !inAudio) continue;
            else if (line.StartsWith("c="))
                address = IPAddress.Parse(line.Split(' ')[2].Split('/')[0]);
            else if (line.StartsWith("a=rtpmap:"))
            {
                var map = line[9..].Split(' ', 2);
                rtpMaps[int.Parse(map[0])] = map[1].Split('/')[0];
            }
            else if (line is "a=sendonly" or "a=recvonly" or "a=inactive" or "a=sendrecv")
                direction = line[2..];
        }

        string NameOf(int pt) => rtpMaps.TryGetValue(pt, out var name) ? name : pt == 0 ? "PCMU" : pt == 8 ? "PCMA" : "";
        var ours = Media.AudioSource?.GetAudioSourceFormats() ?? [];
        foreach (int pt in payloadTypes)
        {
            var format = ours.FirstOrDefault(f => f.FormatName.Equals(NameOf(pt), StringComparison.OrdinalIgnoreCase));
            if (format == null) continue;
            _format = format;
            _payloadType = pt;
            _remoteDtmfPayloadType = payloadTypes.FirstOrDefault(p => NameOf(p).Equals("telephone-event", StringComparison.OrdinalIgnoreCase), -1);
            IsRemoteOnHold = direction is "sendonly" or "inactive" || IPAddress.Any.Equals(address);
            if (address != null && !IPAddress.Any.Equals(address))
                AudioDestinationEndPoint = new IPEndPoint(address, port);
            return true;
        }
        return false;
    }

    /// <summary>SDP answer to the offer given to SetRemoteDescription.</summary>
    public virtual string CreateAnswer(IPAddress? connectionAddress)
    {
        var formats = new List<(int, string)>();
        if (_format != null) formats.Add((_payloadType, $"{_format.FormatName}/{_format.ClockRate}"));
        if (_remoteDtmfPayloadType >= 0) formats.Add((_remoteDtmfPayloadType, "telephone-event/8000"));
        string direction = IsLocalOnHold ? (IsRemoteOnHold ? "inactive" : "sendonly") : IsRemoteOnHold ? "recvonly" : "sendrecv";
        return SessionDescription(connectionAddress, formats, direction);
    }

    /// <summary>The address and port the SDP gives for this session's audio.</summary>
    protected virtual IPEndPoint GetAudioAnnouncementEndPoint(IPAddress? connectionAddress) =>
        new(connectionAddress ?? IPAddress.Loopback, RtpPort);

    private string SessionDescription(IPAddress? connectionAddress, List<(int PayloadType, string RtpMap)> formats, string direction)
    {
        var endPoint = GetAudioAnnouncementEndPoint(connectionAddress);
        string address = (endPoint.AddressFamily == AddressFamily.InterNetworkV6 ? "IP6 " : "IP4 ") + endPoint.Address;
        var sdp = new StringBuilder();
        sdp.Append($"v=0\r\no=- {_sdpSessionId} {++_sdpVersion} IN {address}\r\ns=-\r\nc=IN {address}\r\nt=0 0\r\n");
        sdp.Append($"m=audio {endPoint.Port} RTP/AVP {string.Join(' ', formats.Select(f => f.PayloadType))}\r\n");
        foreach (var (payloadType, rtpMap) in formats)
        {
            sdp.Append($"a=rtpmap:{payloadType} {rtpMap}\r\n");
            if (rtpMap.StartsWith("telephone-event")) sdp.Append($"a=fmtp:{payloadType} 0-16\r\n");
        }
        sdp.Append($"a={direction}\r\n");
        return sdp.ToString();
    }

    /// <summary>Starts RTP and the audio endpoints with the negotiated format (once).</summary>
    public virtual async Task Start()
    {
        if (_started || _closed || _format == null) return;
        _started = true;
        Media.AudioSource?.SetAudioSourceFormat(_format);
        Media.AudioSink?.SetAudioSinkFormat(_format);
        if (Media.AudioSource != null) Media.AudioSource.OnAudioSourceEncodedSample += SendAudio;
        _ = Task.Run(ReceiveLoop);
        if (Media.AudioSource != null) await Media.AudioSource.StartAudio();
        if (Media.AudioSink != null) await Media.AudioSink.StartAudioSink();
    }

    /// <summary>RFC 4733 telephone-event for one digit (0-9, 10 = *, 11 = #).</summary>
    public virtual async Task SendDtmf(byte tone)
    {
        int payloadType = _remoteDtmfPayloadType >= 0 ? _remoteDtmfPayloadType : DtmfPayloadType;
        uint timestamp;
        lock (_sendLock) timestamp = _timestamp;
        // 20 ms steps, then the end of the event three times (volume 10, all with the event's start timestamp).
        for (int i = 1; i <= 6; i++)
        {
            int duration = 160 * Math.Min(i, 4);
            var payload = new byte[] { tone, (byte)((i > 3 ? 0x80 : 0) | 10), (byte)(duration >> 8), (byte)duration };
            lock (_sendLock) SendRtp(payloadType, i == 1, timestamp, payload);
            await Task.Delay(20);
        }
    }

    public virtual void Close(string reason)
    {
        if (_closed) return;
        _closed = true;
        if (Media.AudioSource != null) Media.AudioSource.OnAudioSourceEncodedSample -= SendAudio;
        _rtp.Dispose();
        Media.AudioSource?.CloseAudio();
        Media.AudioSink?.CloseAudioSink();
    }

    private void SendAudio(uint durationRtpUnits, byte[] sample)
    {
        lock (_sendLock)
        {
            SendRtp(_payloadType, false, _timestamp, sample);
            _timestamp += durationRtpUnits;
        }
    }

    private void SendRtp(int payloadType, bool marker, uint timestamp, byte[] payload)
    {
        if (_closed || AudioDestinationEndPoint is not { } destination) return;
        var packet = new byte[12 + payload.Length];
        packet[0] = 0x80;
        packet[1] = (byte)((marker ? 0x80 : 0) | payloadType);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), _sequence++);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
        payload.CopyTo(packet, 12);
        try { _rtp.SendTo(packet, destination); }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task ReceiveLoop()
    {
        var buffer = new byte[2048];
        while (!_closed)
        {
            SocketReceiveFromResult received;
            try { received = await _rtp.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0)); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { return; }
            var from = (IPEndPoint)received.RemoteEndPoint;
            int length = received.ReceivedBytes;
            // Only the negotiated audio payload type reaches the sink (not telephone-event, not RTCP).
            if (length < 12 || buffer[0] >> 6 != 2 || (buffer[1] & 0x7F) != _payloadType) continue;
            if (!AcceptRtpFromAny && !from.Equals(AudioDestinationEndPoint)) continue;
            int offset = 12 + (buffer[0] & 0x0F) * 4;
            if ((buffer[0] & 0x10) != 0 && length >= offset + 4)
                offset += 4 + BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset + 2)) * 4;
            if (offset >= length) continue;
            Media.AudioSink?.GotAudioRtp(from, BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(8)),
                BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(2)), BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(4)),
                _payloadType, (buffer[1] & 0x80) != 0, buffer[offset..length]);
        }
    }
}
