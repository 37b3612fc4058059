/*
 * Starts the desktop app. It sets the platform tag to mac and installs the SDL2 library resolver
 * with a logger that appends timestamped lines to a file under the user's Application Support
 * folder. It then hands control to Avalonia's desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Collections.Concurrent;

namespace EvsaLin;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppInfo.AppType = "mac";
        // The resolver is registered here, before Avalonia starts and before any SDL call is made.
        SdlNative.Install(EarlyLog);
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Logs before the app's own logger exists; any write failure is swallowed so logging cannot
    /// stop startup.
    /// </summary>
    private static void EarlyLog(string text)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "EvsaLin");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "garretix.log"),
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {text}{Environment.NewLine}");
        }
        catch { }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
