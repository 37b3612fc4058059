/*
 * Connects a PCM capture and playback device to the SIPSorcery audio source and sink interfaces.
 * On the sending side, the device delivers frames to Send, which encodes each frame and raises
 * OnAudioSourceEncodedSample with its duration in RTP units. On the receiving side, RTP payloads
 * or encoded frames go to Play, which decodes them and restarts playback when the clock rate
 * changes. Source and sink each keep their own started, paused and closed flags. A format set
 * before start is only stored, and a format set after start restarts the device at the new rate.
 */
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace EvsaLin;

internal sealed class PcmAudioEndPoint : IAudioSource, IAudioSink
{
    /// <summary>
    /// At 8000 Hz a 20 ms frame is 8000 * 20 / 1000 = 160 samples.
    /// </summary>
    private const int FrameMilliseconds = 20;

    private readonly IAudioEncoder _encoder;
    private readonly IPcmAudioDevice _device;
    private readonly Action<string> _log;
    /// <summary>
    /// Built from the encoder's supported formats; RestrictFormats narrows what the session can
    /// offer.
    /// </summary>
    private readonly MediaFormatManager<AudioFormat> _formats;

    private AudioFormat? _sourceFormat;
    private AudioFormat? _sinkFormat;
    /// <summary>
    /// The rate the device is playing at; 0 means not playing yet, so the next frame starts
    /// playback.
    /// </summary>
    private int _playbackRate;
    private bool _sourceStarted;
    private bool _sourcePaused;
    private bool _sourceClosed;
    private bool _sinkStarted;
    private bool _sinkPaused;
    private bool _sinkClosed;

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady
    {
        add { }
        remove { }
    }
    public event RawAudioSampleDelegate? OnAudioSourceRawSample;
    public event SourceErrorDelegate? OnAudioSourceError;
    public event SourceErrorDelegate? OnAudioSinkError;

    public PcmAudioEndPoint(IAudioEncoder encoder, IPcmAudioDevice device, Action<string> log)
    {
        _encoder = encoder;
        _device = device;
        _log = log;
        _formats = new MediaFormatManager<AudioFormat>(encoder.SupportedFormats);
    }

    public IPcmAudioDevice Device => _device;

    public List<AudioFormat> GetAudioSourceFormats() => _formats.GetSourceFormats();
    public List<AudioFormat> GetAudioSinkFormats() => _formats.GetSourceFormats();
    public void RestrictFormats(Func<AudioFormat, bool> filter) => _formats.RestrictFormats(filter);

    public void SetAudioSourceFormat(AudioFormat audioFormat)
    {
        _sourceFormat = audioFormat;
        _log($"AUDIO send format {audioFormat.FormatName} {audioFormat.ClockRate}Hz");
        // Before StartAudio, or after CloseAudio, the format is only stored.
        if (_sourceStarted && !_sourceClosed) StartCapture();
    }

    public void SetAudioSinkFormat(AudioFormat audioFormat)
    {
        _sinkFormat = audioFormat;
        _log($"AUDIO receive format {audioFormat.FormatName} {audioFormat.ClockRate}Hz");
        if (_sinkStarted && !_sinkClosed) StartPlayback(audioFormat.ClockRate);
    }

    public Task StartAudio()
    {
        if (!_sourceStarted)
        {
            _sourceStarted = true;
            StartCapture();
        }
        return Task.CompletedTask;
    }

    public Task PauseAudio()
    {
        _sourcePaused = true;
        return Task.CompletedTask;
    }

    public Task ResumeAudio()
    {
        _sourcePaused = false;
        return Task.CompletedTask;
    }

    public bool IsAudioSourcePaused() => _sourcePaused;
    public bool HasEncodedAudioSubscribers() => OnAudioSourceEncodedSample != null;

    public Task CloseAudio()
    {
        _sourceClosed = true;
        try { _device.StopCapture(); } catch { }
        return Task.CompletedTask;
    }

    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample) =>
        Send(sample);

    private void StartCapture()
    {
        // With no format chosen, StartAudio only sets the started flag; the later
        // SetAudioSourceFormat call then starts capture.
        if (_sourceFormat is not { } format) return;
        int rate = format.ClockRate;
        try
        {
            // The frame size in samples follows the rate: 16000 Hz gives 320 and 48000 Hz gives
            // 960. Send is the per-frame callback.
            _device.StartCapture(rate, rate * FrameMilliseconds / 1000, Send);
        }
        catch (Exception ex)
        {
            _log("AUDIO microphone failed to start: " + ex.Message);
            // Failures are reported through the event rather than thrown, and _sourceStarted stays
            // true.
            OnAudioSourceError?.Invoke(ex.Message);
        }
    }

    private void Send(short[] pcm)
    {
        if (_sourceClosed || _sourceFormat is not { } format) return;
        // A paused source still sends frames, zeroed in place, so the stream carries silence and
        // its timing keeps advancing.
        if (_sourcePaused) Array.Clear(pcm);
        try
        {
            OnAudioSourceRawSample?.Invoke((AudioSamplingRatesEnum)format.ClockRate, FrameMilliseconds, pcm);
            byte[] encoded = _encoder.EncodeAudio(pcm, format);
            // The long cast keeps the product from overflowing. Example: 320 samples at a
            // ClockRate of 16000 and an RtpClockRate of 8000 give 160.
            uint timestamp = (uint)((long)pcm.Length * format.RtpClockRate / format.ClockRate);
            OnAudioSourceEncodedSample?.Invoke(timestamp, encoded);
        }
        catch (Exception ex)
        {
            OnAudioSourceError?.Invoke(ex.Message);
        }
    }

    public Task StartAudioSink()
    {
        if (!_sinkStarted)
        {
            _sinkStarted = true;
            // Playback starts here only when a sink format is already known; otherwise
            // SetAudioSinkFormat starts it later.
            if (_sinkFormat is { } format) StartPlayback(format.ClockRate);
        }
        return Task.CompletedTask;
    }

    public Task PauseAudioSink()
    {
        _sinkPaused = true;
        return Task.CompletedTask;
    }

    public Task ResumeAudioSink()
    {
        _sinkPaused = false;
        return Task.CompletedTask;
    }

    public Task CloseAudioSink()
    {
        _sinkClosed = true;
        try { _device.StopPlayback(); } catch { }
        // Clears the recorded rate together with the closed flag.
        _playbackRate = 0;
        return Task.CompletedTask;
    }

    public void GotEncodedMediaFrame(EncodedAudioFrame frame) =>
        Play(frame.EncodedAudio, frame.AudioFormat);

    public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp,
        int payloadID, bool marker, byte[] payload)
    {
        // The payload is decoded with the negotiated sink format, whatever payloadID says; packets
        // are dropped until a sink format is set.
        if (_sinkFormat is { } format) Play(payload, format);
    }

    private void Play(byte[] encoded, AudioFormat format)
    {
        // A paused sink drops incoming audio, while a paused source sends silence.
        if (_sinkClosed || _sinkPaused || encoded == null || encoded.Length == 0) return;
        try
        {
            // The first frame after start, or a frame whose clock rate differs, restarts playback;
            // if that restart fails, the rate stays unchanged, so each later frame tries again.
            if (_playbackRate != format.ClockRate) StartPlayback(format.ClockRate);
            _device.Play(_encoder.DecodeAudio(encoded, format));
        }
        catch (Exception ex)
        {
            OnAudioSinkError?.Invoke(ex.Message);
        }
    }

    private void StartPlayback(int rate)
    {
        try
        {
            _device.StartPlayback(rate);
            // The rate is recorded only after the device accepts it.
            _playbackRate = rate;
        }
        catch (Exception ex)
        {
            _log("AUDIO playback failed to start: " + ex.Message);
            OnAudioSinkError?.Invoke(ex.Message);
        }
    }
}
