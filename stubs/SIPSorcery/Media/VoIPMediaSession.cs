// Stands in for the SIPSorcery package (SIPSorcery.Media), which cannot be had here.
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public sealed class MediaEndPoints
{
    public IAudioSource? AudioSource { get; set; }
    public IAudioSink? AudioSink { get; set; }
}

public sealed class AudioEncoder : IAudioEncoder
{
    public AudioEncoder(bool includeLinearFormats, bool includeOpus) { }

    public List<AudioFormat> SupportedFormats { get; } =
        [new AudioFormat(AudioCodecsEnum.PCMU, 0), new AudioFormat(AudioCodecsEnum.PCMA, 8)];

    public byte[] EncodeAudio(short[] pcm, AudioFormat format) => throw new NotSupportedException();
    public short[] DecodeAudio(byte[] encodedSample, AudioFormat format) => throw new NotSupportedException();
}

/// <summary>An RTP audio session. SIPUserAgent drives it with SDP text (offer/answer).</summary>
public class VoIPMediaSession
{
    public VoIPMediaSession(MediaEndPoints mediaEndPoints) => Media = mediaEndPoints;

    protected MediaEndPoints Media { get; }

    /// <summary>Accept RTP from any address, not only the one the remote SDP names.</summary>
    public bool AcceptRtpFromAny { get; set; }

    /// <summary>True when the last remote description was sendonly/inactive.</summary>
    public bool IsRemoteOnHold { get; protected set; }

    /// <summary>Local hold: the next offer/answer carries a=sendonly instead of a=sendrecv.</summary>
    public bool IsLocalOnHold { get; set; }

    /// <summary>SDP offer (whole text) with our audio formats plus telephone-event.</summary>
    public virtual string CreateOffer(IPAddress? connectionAddress) => throw new NotSupportedException();

    /// <summary>Takes the far end's SDP (offer or answer); false when no common format.</summary>
    public virtual bool SetRemoteDescription(string sdp) => throw new NotSupportedException();

    /// <summary>SDP answer to the offer given to SetRemoteDescription.</summary>
    public virtual string CreateAnswer(IPAddress? connectionAddress) => throw new NotSupportedException();

    /// <summary>Starts RTP and the audio endpoints with the negotiated format (once).</summary>
    public virtual Task Start() => throw new NotSupportedException();

    /// <summary>RFC 4733 telephone-event for one digit (0-9, 10 = *, 11 = #).</summary>
    public virtual Task SendDtmf(byte tone) => throw new NotSupportedException();

    public virtual void Close(string reason) { }
}
