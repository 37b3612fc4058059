using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless;
using EvsaLin;

[assembly: AvaloniaTestApplication(typeof(EvsaLin.Tests.TestApp))]

namespace EvsaLin.Tests;

/// <summary>The program's own App on Avalonia's headless platform; SDL audio goes to files.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int NativeSetEnv(string name, string value, int overwrite);

    /// <summary>SDL reads the process environment, which Environment.SetEnvironmentVariable leaves alone here.</summary>
    public static void SetEnv(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        // overwrite = 1 replaces a value that is already set, as ToneInSpeakerOut needs when it
        // points SDL at new files.
        NativeSetEnv(name, value, 1);
    }

    [ModuleInitializer]
    internal static void Init()
    {
        SetEnv("SDL_AUDIODRIVER", "disk");
        var dir = Directory.CreateTempSubdirectory("evsalin-audio-").FullName;
        SetEnv("SDL_DISKAUDIOFILEIN", Path.Combine(dir, "mic.raw"));
        SetEnv("SDL_DISKAUDIOFILE", Path.Combine(dir, "speaker.raw"));
        // The microphone file must exist before SDL opens it; all-zero samples give silence.
        File.WriteAllBytes(Path.Combine(dir, "mic.raw"), new byte[16000 * 10]);
    }

    /// <summary>A 440 Hz tone for the microphone, a fresh speaker file (SDL opens both with the call).</summary>
    public static string ToneInSpeakerOut()
    {
        var dir = Directory.CreateTempSubdirectory("evsalin-tone-").FullName;
        // 8000 samples/s × 2 bytes × 10 s = 160000 bytes of 16-bit PCM.
        var tone = new byte[8000 * 2 * 10];
        for (int i = 0; i < tone.Length / 2; i++)
            BitConverter.TryWriteBytes(tone.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 8000.0)));
        File.WriteAllBytes(Path.Combine(dir, "tone.raw"), tone);
        SetEnv("SDL_DISKAUDIOFILEIN", Path.Combine(dir, "tone.raw"));
        SetEnv("SDL_DISKAUDIOFILE", Path.Combine(dir, "speaker.raw"));
        return Path.Combine(dir, "speaker.raw");
    }

    public static bool Loud(string file)
    {
        if (!File.Exists(file)) return false;
        // ReadWrite sharing lets the file be read while SDL may still hold it open for writing.
        using var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var data = new byte[s.Length];
        s.ReadExactly(data);
        int loud = 0;
        for (int i = 0; i + 1 < data.Length; i += 2)
            if (Math.Abs((int)BitConverter.ToInt16(data, i)) > 2000) loud++;
        return loud > 800; // a tenth of a second of tone
    }
}
