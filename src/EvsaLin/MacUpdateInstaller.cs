using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace EvsaLin;

/// <summary>
/// Installs a downloaded release on macOS by swapping the running .app bundle.
///
/// This ditto-unpacks the verified archive, schedules a detached script to swap the bundle
/// once this process has exited, and starts the new copy. The script lives outside the
/// bundle and waits on our pid, so swapping the directory we are running out of is safe,
/// and the old copy is only removed once the new one is in place.
/// </summary>
internal sealed class MacUpdateInstaller : IUpdateInstaller
{
    private readonly Action<string> _log;

    public MacUpdateInstaller(Action<string> log)
    {
        _log = log;
    }

    /// <summary>
    /// Any architecture other than Arm64 maps to mac-x64.
    /// </summary>
    public string PlatformKey =>
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "mac-arm64" : "mac-x64";

    /// <summary>
    /// The .app bundle we are running from, or <c>null</c> when we run from a bare binary.
    /// The bundle is derived from the executable path.
    /// </summary>
    private static string? BundlePath
    {
        get
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return null;
            var macOs = Path.GetDirectoryName(exe);
            var contents = macOs == null ? null : Path.GetDirectoryName(macOs);
            // Three levels up from the executable: /Applications/X.app/Contents/MacOS/EvsaLin
            // gives /Applications/X.app. Any other layout yields null.
            var bundle = contents == null ? null : Path.GetDirectoryName(contents);
            return bundle != null && bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                ? bundle
                : null;
        }
    }

    public string? CannotInstallReason()
    {
        var bundle = BundlePath;
        if (bundle == null) return "not running from an .app bundle";
        if (bundle.Contains("/AppTranslocation/", StringComparison.Ordinal))
        {
            // Gatekeeper mounts a quarantined, unmoved app read-only at a random path, so
            // there is nothing to swap. Installing properly is the only way out.
            return "move GarreTix Softphone to Applications first";
        }
        var parent = Path.GetDirectoryName(bundle);
        if (parent == null || !CanWrite(parent)) return "no permission to replace the app in " + parent;
        return null;
    }

    public bool Launch(string verifiedFile)
    {
        var bundle = BundlePath;
        if (bundle == null) return false;

        // Next to the bundle, so the swap never has to cross a volume boundary.
        var staging = Path.Combine(Path.GetDirectoryName(bundle)!, ".EvsaLin-update");
        // Clears leftovers from an earlier attempt so the .app lookup below sees only this
        // archive's contents.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        // ditto puts the bundle (its symlinks and exec bits) back exactly as it was signed.
        if (!Run("/usr/bin/ditto", "-x", "-k", verifiedFile, staging))
        {
            _log("UPDATE ditto could not unpack " + verifiedFile);
            return false;
        }
        // Only the first top-level .app in staging is used. The EvsaLin executable check rejects
        // an archive holding some other app.
        var extracted = Directory.GetDirectories(staging, "*.app").FirstOrDefault();
        if (extracted == null || !File.Exists(Path.Combine(extracted, "Contents", "MacOS", "EvsaLin")))
        {
            _log("UPDATE the archive does not contain a GarreTix Softphone bundle");
            return false;
        }
        // Strip the quarantine flag so the app opens without a Gatekeeper prompt.
        Run("/usr/bin/xattr", "-dr", "com.apple.quarantine", extracted);

        // A detached script that waits for us to exit before touching the bundle.
        var script = Path.Combine(Path.GetTempPath(), "garretix-update-" + Environment.ProcessId + ".sh");
        File.WriteAllText(script, string.Join("\n", SwapScript) + "\n");
        // Argument order is the script's contract: the script path becomes $0, which the script
        // deletes at the end, then pid, new bundle, old bundle and staging as $1 to $4. The script
        // gives up after 120 polls of 0.5 s, about 60 seconds, and then leaves the old bundle in
        // place.
        Process.Start(new ProcessStartInfo("/bin/sh")
        {
            UseShellExecute = false,
            ArgumentList = { script, Environment.ProcessId.ToString(), extracted, bundle, staging },
        });
        // True means only that the swap is scheduled. The bundle is replaced after this process
        // exits.
        _log("UPDATE swap scheduled: " + bundle);
        return true;
    }

    /// <summary>
    /// The swap itself. Runs as its own process: it outlives us, and it outlives the bundle
    /// it is replacing, so it must not execute anything that lives inside it.
    /// </summary>
    private static readonly string[] SwapScript =
    {
        "#!/bin/sh",
        "# GarreTix Softphone update: swap the bundle once the running copy has exited.",
        "pid=\"$1\"; new=\"$2\"; old=\"$3\"; staging=\"$4\"",
        "i=0",
        "while kill -0 \"$pid\" 2>/dev/null; do",
        "  i=$((i+1)); [ \"$i\" -gt 120 ] && exit 1",
        "  sleep 0.5",
        "done",
        "backup=\"$old.previous\"",
        "rm -rf \"$backup\"",
        "if mv \"$old\" \"$backup\"; then",
        "  if mv \"$new\" \"$old\"; then rm -rf \"$backup\"; else mv \"$backup\" \"$old\"; fi",
        "fi",
        "rm -rf \"$staging\"",
        "open \"$old\"",
        "rm -f \"$0\"",
    };

    private static bool CanWrite(string dir)
    {
        try
        {
            // A random name keeps the probe from clashing with an existing file. Any failure to
            // create or delete it reads as not writable.
            var probe = Path.Combine(dir, ".garretix-write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return false;
            // Waits up to 120,000 ms (two minutes). On timeout the process is killed and the step
            // counts as failed.
            if (!p.WaitForExit(120_000))
            {
                try { p.Kill(); } catch { }
                return false;
            }
            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }
}
