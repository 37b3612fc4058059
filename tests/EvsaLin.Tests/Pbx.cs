// Outside SIP peers for tests: the stubs' Kamailio (127.0.0.1:5060, domain 127.0.0.1) and coturn
// (127.0.0.1:3478, evsalin/turnpw, realm evsalin.test), started by stubs/pbx/start.sh, and sipp
// phones from stubs/pbx/*.xml. Pbx.Phone registers the extension (password "pw" + extension) with
// reg.xml on a free port, then runs the scenario there with -rtp_echo; Dispose kills it and
// unregisters. phone.Trace is every SIP message the phone sent and received (sipp -trace_msg).
//   uas_echo.xml         2000  180, 200 + SDP (the offer's payload types), RTP echoed back;
//                              re-INVITE answered (a=sendonly -> a=recvonly); BYE -> 200
//   uas_busy.xml         2001  486 Busy Here
//   uas_answer.xml       2002 transfer target, 3000 conference room: 180, 200 + SDP, waits for BYE
//   uas_blf.xml          2003  SUBSCRIBE (Event: dialog) -> 200, NOTIFY early, +2 s confirmed,
//                              +2 s terminated; then answers the next SUBSCRIBE (Expires: 0)
//   uas_refuse_refer.xml 2004  answers; REFER -> 603; waits for BYE
//   uas_transferee.xml   any free extension (e.g. 2000): answers; REFER -> 202, calls the
//                              Refer-To target itself, NOTIFY (message/sipfrag) with its status line
//   uac_caller.xml       1003  Pbx.Caller("1001", 603): INVITE with SDP; exit code 0 only when the
//                              final response is the expected one; on 200 it sends BYE after 5 s
//                              unless the callee hangs up first
// e.g. using var echo = Pbx.Phone("uas_echo.xml", "2000"); ... Assert.True(echo.WaitFor("a=sendonly"));
//      using var caller = Pbx.Caller(); ... Assert.Equal(0, caller.WaitForExit(20000));
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace EvsaLin.Tests;

internal static class Pbx
{
    /// <summary>
    /// Found once per test run; every scenario path and start.sh are resolved from it.
    /// </summary>
    static readonly string Root = FindRoot();
    static readonly string Dir = Path.Combine(Root, "stubs", "pbx");
    /// <summary>
    /// Traces go to one temp folder that is also sipp's working directory.
    /// </summary>
    static readonly string Traces = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evsalin-sipp")).FullName;

    static bool started;

    /// <summary>Runs start.sh once per test run: it starts Kamailio and coturn where they don't answer.</summary>
    public static void EnsureServers()
    {
        // Runs at most once per run; start.sh itself skips servers that already answer.
        if (started) return;
        var p = Process.Start("bash", Path.Combine(Dir, "start.sh"));
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("stubs/pbx/start.sh failed");
        started = true;
    }

    /// <summary>Starts a sipp phone for <paramref name="scenario"/> registered as <paramref name="extension"/>;
    /// <paramref name="args"/> go to sipp as they are (e.g. "-m", "1").</summary>
    public static SippPhone Phone(string scenario, string extension, params string[] args)
    {
        EnsureServers();
        // The SIP port needs one free UDP port; the media port below needs three in a row.
        var port = FreePort(1);
        // A registration that lasts an hour, so the phone stays reachable for the whole test;
        // Dispose removes it.
        if (Register(extension, port, 3600) != 0) throw new InvalidOperationException($"sipp could not register {extension}");
        var trace = Path.Combine(Traces, $"{Path.GetFileNameWithoutExtension(scenario)}-{extension}-{port}.log");
        // The name holds the port, but an earlier run may have left a file by that name; a stale
        // trace would satisfy WaitFor.
        File.Delete(trace);
        var p = Sipp(extension, port, new[] { "-sf", Path.Combine(Dir, scenario), "-mi", "127.0.0.1", "-mp", FreePort(3).ToString(),
            "-rtp_echo", "-trace_msg", "-message_file", trace, "-trace_err", "-error_file", Path.ChangeExtension(trace, ".err") }.Concat(args));
        return new SippPhone(p, trace, extension, port);
    }

    /// <summary>The caller scenario: rings <paramref name="to"/> and succeeds (exit code 0)
    /// when the final response is <paramref name="expect"/>.</summary>
    public static SippPhone Caller(string to = "1001", int expect = 200, string extension = "1003") =>
        Phone("uac_caller.xml", extension, "-set", "to", to, "-set", "expect", expect.ToString(), "-m", "1");

    /// <summary>
    /// Runs reg.xml once and returns sipp's exit code, 0 when registration succeeded; expires 0
    /// unregisters.
    /// </summary>
    internal static int Register(string extension, int port, int expires)
    {
        // The 10 s timeout stops a registrar that does not answer from hanging the test.
        var p = Sipp(extension, port, new[] { "-sf", Path.Combine(Dir, "reg.xml"), "-set", "expires", expires.ToString(), "-m", "1", "-timeout", "10s" });
        p.WaitForExit();
        return p.ExitCode;
    }

    static Process Sipp(string extension, int port, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo("sipp") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Traces };
        // Every sipp authenticates as the extension with password "pw" + extension and sends to
        // the Kamailio stub.
        foreach (var a in new[] { "-s", extension, "-au", extension, "-ap", "pw" + extension, "-i", "127.0.0.1", "-p", port.ToString(), "-nostdin" }
                     .Concat(args).Append("127.0.0.1:5060"))
            psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        // Output is redirected and drained by handlers that discard it, so sipp never blocks on a
        // full pipe and nothing reaches the test console.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }


    /// <summary>A free UDP port p with p..p+span-1 free too (sipp's echo takes the media port and +2).</summary>
    static int FreePort(int span)
    {
        // Retries until a run of free ports is found; a bind failure on any port of the run starts
        // over.
        while (true)
        {
            var sockets = new List<Socket>();
            try
            {
                var first = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                sockets.Add(first);
                // Port 0 lets the system pick a free port for the first socket of the run.
                first.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                var port = ((IPEndPoint)first.LocalEndPoint!).Port;
                // Skips a first port so near the top that the run could pass 65535.
                if (port + span > 65535) continue;
                for (var i = 1; i < span; i++)
                {
                    var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    sockets.Add(s);
                    s.Bind(new IPEndPoint(IPAddress.Loopback, port + i));
                }
                // Every socket is closed in finally, so the run is free again for sipp when the
                // port is returned.
                return port;
            }
            catch (SocketException) { }
            finally { sockets.ForEach(s => s.Dispose()); }
        }
    }

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "EvsaLin.slnx"))) d = d.Parent ?? throw new DirectoryNotFoundException("EvsaLin.slnx");
        return d.FullName;
    }
}

internal sealed class SippPhone(Process process, string tracePath, string extension, int port) : IDisposable
{
    public string TracePath => tracePath;

    /// <summary>The SIP messages sent and received so far.</summary>
    public string Trace
    {
        get
        {
            // Empty until sipp has written its first message.
            if (!File.Exists(tracePath)) return "";
            // ReadWrite sharing because sipp keeps the file open for writing while it runs.
            using var r = new StreamReader(new FileStream(tracePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return r.ReadToEnd();
        }
    }

    /// <summary>Waits until the trace holds <paramref name="text"/>.</summary>
    public bool WaitFor(string text, int timeoutMs = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!Trace.Contains(text))
        {
            // Gives up after the timeout; the trace is polled every 100 ms.
            if (sw.ElapsedMilliseconds > timeoutMs) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>sipp's exit code (0: the scenario succeeded), or -1 when it is still running.</summary>
    public int WaitForExit(int timeoutMs) => process.WaitForExit(timeoutMs) ? process.ExitCode : -1;

    public void Dispose()
    {
        // A scenario that already ended, for example after "-m 1", is not killed.
        if (!process.HasExited)
        {
            process.Kill();
            process.WaitForExit();
        }
        process.Dispose();
        // Unregisters (expires 0) after sipp stops, so the next test finds no stale binding for
        // the extension.
        Pbx.Register(extension, port, 0);
    }
}
