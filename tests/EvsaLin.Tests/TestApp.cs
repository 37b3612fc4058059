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
        NativeSetEnv(name, value, 1);
    }

    [ModuleInitializer]
    internal static void Init()
    {
        SetEnv("SDL_AUDIODRIVER", "disk");
        var dir = Directory.CreateTempSubdirectory("evsalin-audio-").FullName;
        SetEnv("SDL_DISKAUDIOFILEIN", Path.Combine(dir, "mic.raw"));
        SetEnv("SDL_DISKAUDIOFILE", Path.Combine(dir, "speaker.raw"));
        File.WriteAllBytes(Path.Combine(dir, "mic.raw"), new byte[16000 * 10]);
    }
}
