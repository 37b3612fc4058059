/*
 * Registers a native-library resolver on this assembly, so each DllImport name containing SDL2 is
 * served from fixed macOS paths tried in order. If none of those loads, the runtime's own search
 * is the last resort. The outcome is kept in LoadedFrom or Failure, which Describe turns into a
 * status line. Install runs first in Main, before any SDL call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvsaLin;

/// <summary>
/// Points `[DllImport("SDL2")]` at a libSDL2 that actually exists.
/// </summary>
/// <remarks>
/// The app's own directory and bundle are probed first, then the usual Homebrew and framework
/// locations; if none loads, the runtime's default probe is tried.
/// </remarks>
internal static class SdlNative
{
    private static bool _installed;

    /// <summary>
    /// The full path of the libSDL2 that was loaded, or the name the default probe loaded, if any.
    /// </summary>
    public static string? LoadedFrom { get; private set; }

    public static string? Failure { get; private set; }

    public static void Install(Action<string> log)
    {
        // A second call returns at once; the flag is set before registration, so a failed attempt
        // is not retried.
        if (_installed) return;
        _installed = true;
        try
        {
            NativeLibrary.SetDllImportResolver(typeof(SdlNative).Assembly, (name, assembly, searchPath) =>
            {
                // Returning zero for other names lets the runtime resolve them the usual way.
                if (name.IndexOf("SDL2", StringComparison.OrdinalIgnoreCase) < 0) return IntPtr.Zero;
                foreach (var candidate in Candidates())
                {
                    // Missing files are skipped, and an existing file that fails to load moves on
                    // to the next candidate.
                    if (!File.Exists(candidate)) continue;
                    if (NativeLibrary.TryLoad(candidate, out var handle))
                    {
                        LoadedFrom = candidate;
                        log("SDL2 loaded from " + candidate);
                        return handle;
                    }
                }
                log("SDL2 not found in any known location — falling back to the default probe");
                // Falls back to the runtime's usual probing with the original name and search
                // path.
                if (NativeLibrary.TryLoad(name, assembly, searchPath, out var probed))
                {
                    LoadedFrom = name;
                    return probed;
                }
                // Failure is recorded only when every candidate and the default probe have failed.
                Failure = "libSDL2 was not found in the bundle or on this Mac";
                return IntPtr.Zero;
            });
        }
        catch (InvalidOperationException)
        {
            // A resolver may only be registered once per process.
        }
        catch (Exception ex)
        {
            Failure = ex.Message;
            log("SDL2 resolver could not be installed: " + ex.Message);
        }
    }

    private static IEnumerable<string> Candidates()
    {
        var exeDir = AppContext.BaseDirectory; // .../EvsaLin.app/Contents/MacOS
        // Trimming the trailing slash makes GetDirectoryName step up from MacOS to Contents
        // instead of returning the same folder.
        var contents = Path.GetDirectoryName(exeDir.TrimEnd('/'));

        yield return Path.Combine(exeDir, "libSDL2.dylib");
        yield return Path.Combine(exeDir, "libSDL2-2.0.0.dylib");
        if (contents != null)
        {
            yield return Path.Combine(contents, "Frameworks", "libSDL2.dylib");
            yield return Path.Combine(contents, "Frameworks", "SDL2.framework", "Versions", "A", "SDL2");
        }
        yield return "/opt/homebrew/lib/libSDL2.dylib";
        yield return "/opt/homebrew/lib/libSDL2-2.0.0.dylib";
        yield return "/usr/local/lib/libSDL2.dylib";
        yield return "/usr/local/lib/libSDL2-2.0.0.dylib";
        yield return "/Library/Frameworks/SDL2.framework/Versions/A/SDL2";
        yield return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            + "/Library/Frameworks/SDL2.framework/Versions/A/SDL2";
    }

    public static string Describe()
    {
        if (LoadedFrom == null && Failure == null) return "SDL2 audio — not loaded yet";
        if (LoadedFrom == null) return "SDL2 audio — NOT FOUND (" + Failure + ")";
        // A path inside the app's base directory reports as bundled. Anything else, including a
        // bare name from the default probe, is shown as it is.
        return LoadedFrom.StartsWith(AppContext.BaseDirectory, StringComparison.Ordinal)
            ? "SDL2 audio — bundled"
            : "SDL2 audio — " + LoadedFrom;
    }
}
