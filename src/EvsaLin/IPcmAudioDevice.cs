namespace EvsaLin;

/// <summary>
/// The softphone's sound interface: microphone capture and loudspeaker playback as mono signed 16-bit
/// PCM, delivered in packets of a fixed number of samples.
/// </summary>
internal interface IPcmAudioDevice : IDisposable
{
    /// <summary>
    /// Start capturing. <paramref name="onFrame"/> is called with each captured packet until capture is
    /// stopped.
    /// </summary>
    void StartCapture(int sampleRate, int frameSamples, Action<short[]> onFrame);
    /// <summary>
    /// Ends what StartCapture began; per the contract above, onFrame gets no more packets once
    /// capture is stopped.
    /// </summary>
    void StopCapture();

    /// <summary>Start the output. <see cref="Play"/> is taken from this until playback is stopped.</summary>
    void StartPlayback(int sampleRate);

    /// <summary>Hand one packet to the output, see <see cref="Speaker"/>.</summary>
    void Play(short[] pcm);
    /// <summary>
    /// Ends what StartPlayback began; Play is taken only between the two calls.
    /// </summary>
    void StopPlayback();

    /// <summary>Speakerphone rather than earpiece.</summary>
    bool Speaker { get; set; }
}
