/*
 * Drives SDL2 audio through its queue API, with devices opened without a callback. For capture, a
 * background thread pulls fixed-size frames from SDL's queue and hands them out; for playback,
 * samples are pushed into SDL's queue under a lock. The audio subsystem is started once per
 * process through a static flag and lock shared by every instance, and Quit shuts it down for all
 * of them. Each start method first stops its own direction, so a second call reopens the device
 * instead of adding another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace EvsaLin;

/// <summary>
/// SDL2 audio as a managed PCM device: mono 16-bit capture and playback on a named or default device.
/// </summary>
internal sealed class SdlAudioDevice : IPcmAudioDevice, IDisposable
{
    private const uint SDL_INIT_AUDIO = 0x00000010;
    private const ushort AUDIO_S16LSB = 0x8010;

    /// <summary>
    /// Field order and sizes follow SDL's C struct so it can be passed by reference to
    /// SDL_OpenAudioDevice; silence and size are values SDL fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SDL_AudioSpec
    {
        public int freq;
        public ushort format;
        public byte channels;
        public byte silence;
        public ushort samples;
        public ushort padding;
        public uint size;
        public IntPtr callback;
        public IntPtr userdata;
    }

    [DllImport("SDL2")] private static extern int SDL_InitSubSystem(uint flags);
    [DllImport("SDL2")] private static extern void SDL_QuitSubSystem(uint flags);
    [DllImport("SDL2")] private static extern IntPtr SDL_GetError();
    [DllImport("SDL2")] private static extern int SDL_GetNumAudioDevices(int iscapture);
    [DllImport("SDL2")] private static extern IntPtr SDL_GetAudioDeviceName(int index, int iscapture);
    [DllImport("SDL2")] private static extern uint SDL_OpenAudioDevice(IntPtr device, int iscapture,
        ref SDL_AudioSpec desired, out SDL_AudioSpec obtained, int allowedChanges);
    [DllImport("SDL2")] private static extern void SDL_PauseAudioDevice(uint dev, int pauseOn);
    [DllImport("SDL2")] private static extern void SDL_CloseAudioDevice(uint dev);
    [DllImport("SDL2")] private static extern int SDL_QueueAudio(uint dev, short[] data, uint len);
    [DllImport("SDL2")] private static extern uint SDL_DequeueAudio(uint dev, short[] data, uint len);
    [DllImport("SDL2")] private static extern uint SDL_GetQueuedAudioSize(uint dev);
    [DllImport("SDL2")] private static extern void SDL_ClearQueuedAudio(uint dev);

    /// <summary>
    /// Shared by all instances and guarded by InitLock, so concurrent constructors initialise SDL
    /// audio at most once.
    /// </summary>
    private static bool _initialised;
    private static readonly object InitLock = new();

    public static void Init(Action<string> log)
    {
        lock (InitLock)
        {
            if (_initialised) return;
            try
            {
                // SDL returns 0 on success; on failure the flag stays false, so the next Init
                // tries again.
                if (SDL_InitSubSystem(SDL_INIT_AUDIO) == 0) _initialised = true;
                else log("SDL audio init failed: " + Error());
            }
            catch (Exception ex) { log("SDL audio init failed: " + ex.Message); }
        }
    }

    public static void Quit()
    {
        lock (InitLock)
        {
            if (!_initialised) return;
            // Native errors on shutdown are ignored, and the flag is cleared either way.
            try { SDL_QuitSubSystem(SDL_INIT_AUDIO); } catch { }
            _initialised = false;
        }
    }

    /// <summary>
    /// Lists the playback or capture device names. A failure in the native layer is contained and
    /// returns what was found so far.
    /// </summary>
    public static List<string> Devices(bool capture)
    {
        var list = new List<string>();
        try
        {
            // A count of zero or less skips the loop and gives an empty list.
            int count = SDL_GetNumAudioDevices(capture ? 1 : 0);
            for (int i = 0; i < count; i++)
            {
                // Names arrive as UTF-8 and are copied into managed strings; null or empty names
                // are dropped.
                string s = Marshal.PtrToStringUTF8(SDL_GetAudioDeviceName(i, capture ? 1 : 0));
                if (!string.IsNullOrEmpty(s)) list.Add(s);
            }
        }
        catch { }
        return list;
    }

    private static string Error()
    {
        try { return Marshal.PtrToStringUTF8(SDL_GetError()) ?? ""; }
        catch { return ""; }
    }

    private readonly Action<string> _log;
    private readonly object _playbackLock = new();
    private uint _captureDevice;
    private Thread? _captureThread;
    private volatile bool _capturing;
    private uint _playbackDevice;
    private int _playbackRate;
    private readonly string? _playbackName;
    private readonly string? _recordName;

    /// <summary>
    /// Names the user selected for each direction; a blank name means the system default.
    /// </summary>
    public SdlAudioDevice(Action<string> log, string? playbackName, string? recordName)
    {
        _log = log;
        // Blank names are stored as null, which Open passes to SDL as a zero pointer to select the
        // default device.
        _playbackName = string.IsNullOrWhiteSpace(playbackName) ? null : playbackName;
        _recordName = string.IsNullOrWhiteSpace(recordName) ? null : recordName;
        Init(log);
    }

    /// <summary>
    /// There is no separate speakerphone route on this device.
    /// </summary>
    public bool Speaker
    {
        get => false;
        set { }
    }

    /// <summary>
    /// Opens a mono PCM16 device at the given rate with the given number of samples per callback;
    /// throws when SDL refuses it.
    /// </summary>
    private static uint Open(string? name, bool capture, int rate, int frameSamples)
    {
        // callback stays zero, which puts SDL in the queue mode that SDL_QueueAudio and
        // SDL_DequeueAudio rely on. frameSamples is narrowed to ushort.
        var want = new SDL_AudioSpec
        {
            freq = rate,
            format = AUDIO_S16LSB,
            channels = 1,
            samples = (ushort)frameSamples,
        };
        // The UTF-8 copy of the name lives in unmanaged memory only for this call and is freed in
        // finally, even when opening throws.
        IntPtr devName = name == null ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(name);
        try
        {
            // No allowed-changes flag: SDL converts to the requested format itself.
            uint id = SDL_OpenAudioDevice(devName, capture ? 1 : 0, ref want, out _, 0);
            if (id == 0) throw new InvalidOperationException((capture ? "the microphone" : "the speaker")
                + " could not be opened: " + Error());
            return id;
        }
        finally
        {
            if (devName != IntPtr.Zero) Marshal.FreeCoTaskMem(devName);
        }
    }

    public void StartCapture(int sampleRate, int frameSamples, Action<short[]> onFrame)
    {
        // Closing any earlier capture first keeps one capture device and thread at a time.
        StopCapture();
        uint device = Open(_recordName, true, sampleRate, frameSamples);
        _captureDevice = device;
        // Devices open paused; unpausing starts filling SDL's capture queue.
        SDL_PauseAudioDevice(device, 0);
        // Bytes per frame at 16-bit mono, e.g. 160 samples give 320 bytes, which is 20 ms at 8000
        // Hz.
        uint frameBytes = (uint)(frameSamples * 2);
        _capturing = true;
        // The thread holds the local device id, not the field, so it keeps reading the device it
        // was started with.
        _captureThread = new Thread(() =>
        {
            var buffer = new short[frameSamples];
            while (_capturing)
            {
                // Polls every 4 ms until a whole frame is queued, so each delivered frame is
                // exactly frameSamples long.
                if (SDL_GetQueuedAudioSize(device) < frameBytes)
                {
                    Thread.Sleep(4);
                    continue;
                }
                // A short read is dropped instead of being delivered partly filled.
                if (SDL_DequeueAudio(device, buffer, frameBytes) != frameBytes) continue;
                // The buffer is reused for the next frame, so each handler gets its own copy.
                // Handler exceptions are logged and do not stop capture.
                try { onFrame((short[])buffer.Clone()); }
                catch (Exception ex) { _log("AUDIO capture handler failed: " + ex.Message); }
            }
        })
        { IsBackground = true, Name = "GarreTix microphone" };
        _captureThread.Start();
        _log($"AUDIO microphone {sampleRate}Hz ({_recordName ?? "system default"})");
    }

    public void StopCapture()
    {
        _capturing = false;
        // Waits up to half a second for the thread to notice the cleared flag before the device is
        // closed.
        try { _captureThread?.Join(500); } catch { }
        _captureThread = null;
        if (_captureDevice != 0)
        {
            try { SDL_CloseAudioDevice(_captureDevice); } catch { }
            _captureDevice = 0;
        }
    }

    public void StartPlayback(int sampleRate)
    {
        StopPlayback();
        lock (_playbackLock)
        {
            // Each SDL buffer holds 20 ms: rate/50 samples, e.g. 48000 Hz gives 960.
            _playbackDevice = Open(_playbackName, false, sampleRate, sampleRate / 50);
            _playbackRate = sampleRate;
            SDL_PauseAudioDevice(_playbackDevice, 0);
        }
        _log($"AUDIO speaker {sampleRate}Hz ({_playbackName ?? "system default"})");
    }

    public void Play(short[] pcm)
    {
        lock (_playbackLock)
        {
            // Samples that arrive before StartPlayback or after StopPlayback are dropped.
            if (_playbackDevice == 0) return;
            // A backlog is never worth keeping: better silence than speech arriving late.
            if (SDL_GetQueuedAudioSize(_playbackDevice) > (uint)(_playbackRate * 2 * 3 / 10))
                SDL_ClearQueuedAudio(_playbackDevice);
            // Length is given in bytes, two per sample.
            SDL_QueueAudio(_playbackDevice, pcm, (uint)(pcm.Length * 2));
        }
    }

    public void StopPlayback()
    {
        lock (_playbackLock)
        {
            if (_playbackDevice == 0) return;
            try { SDL_CloseAudioDevice(_playbackDevice); } catch { }
            _playbackDevice = 0;
        }
    }

    /// <summary>
    /// Leaves the SDL audio subsystem running; only Quit shuts it down.
    /// </summary>
    public void Dispose()
    {
        StopCapture();
        StopPlayback();
    }
}
