// Stands in for the SIPSorcery package (SIPSorceryMedia.Abstractions), which cannot be had here:
// the audio source/sink shapes EvsaLin's PcmAudioEndPoint implements and the media session drives.
using System.Net;

namespace SIPSorceryMedia.Abstractions;

/// <summary>
/// Only PCMU and PCMA exist in this stub, while the SIPSorcery enum lists many more codecs, such as
/// G722 and Opus.
/// </summary>
public enum AudioCodecsEnum { PCMU = 0, PCMA = 8 }

public enum AudioSamplingRatesEnum { Rate8KHz = 8000, Rate16KHz = 16000 }

public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);
public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
public delegate void SourceErrorDelegate(string errorMessage);

public sealed class AudioFormat
{
    public AudioFormat(AudioCodecsEnum codec, int formatId, int clockRate = 8000)
    {
        Codec = codec;
        FormatID = formatId;
        ClockRate = clockRate;
        RtpClockRate = clockRate;
    }

    public AudioCodecsEnum Codec { get; }
    /// <summary>The RTP payload type (static for G.711).</summary>
    public int FormatID { get; }
    public string FormatName => Codec.ToString();
    public int ClockRate { get; }
    public int RtpClockRate { get; }
}

public sealed class EncodedAudioFrame
{
    public byte[] EncodedAudio { get; set; } = [];
    public AudioFormat AudioFormat { get; set; } = null!;
}

public interface IAudioEncoder
{
    List<AudioFormat> SupportedFormats { get; }
    byte[] EncodeAudio(short[] pcm, AudioFormat format);
    short[] DecodeAudio(byte[] encodedSample, AudioFormat format);
}

public interface IAudioSource
{
    event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    event RawAudioSampleDelegate? OnAudioSourceRawSample;
    event SourceErrorDelegate? OnAudioSourceError;
    List<AudioFormat> GetAudioSourceFormats();
    void SetAudioSourceFormat(AudioFormat audioFormat);
    void RestrictFormats(Func<AudioFormat, bool> filter);
    Task StartAudio();
    Task PauseAudio();
    Task ResumeAudio();
    Task CloseAudio();
    bool IsAudioSourcePaused();
    bool HasEncodedAudioSubscribers();
    void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
}

public interface IAudioSink
{
    event SourceErrorDelegate? OnAudioSinkError;
    List<AudioFormat> GetAudioSinkFormats();
    void SetAudioSinkFormat(AudioFormat audioFormat);
    void RestrictFormats(Func<AudioFormat, bool> filter);
    void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload);
    void GotEncodedMediaFrame(EncodedAudioFrame frame);
    Task StartAudioSink();
    Task PauseAudioSink();
    Task ResumeAudioSink();
    Task CloseAudioSink();
}

/// <summary>The formats an endpoint supports, narrowed by RestrictFormats (kept in order).</summary>
public sealed class MediaFormatManager<T>
{
    private readonly List<T> _formats;

    public MediaFormatManager(List<T> supportedFormats) => _formats = new List<T>(supportedFormats);

    public List<T> GetSourceFormats() => new(_formats);

    public void RestrictFormats(Func<T, bool> filter) => _formats.RemoveAll(f => !filter(f));
}
