using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;

namespace EvsaLin.Tests;

/// <summary>The provisioning stand-in (stubs/ProvisioningServer), started when it does not answer, and its data file.</summary>
internal static class ProvisioningStandIn
{
    public static readonly string Dir = Path.Combine(RepoRoot(), "stubs", "ProvisioningServer");
    public static string DataPath => Path.Combine(Dir, "data.json");
    public const string HeartbeatLog = "/tmp/evsalin-provisioning/heartbeats.log";

    public static void Ensure()
    {
        if (Answers()) return;
        using (var start = Process.Start("bash", Path.Combine(Dir, "start.sh")))
            start.WaitForExit(300_000);
        Assert.True(Answers(), "the provisioning stand-in does not answer; see /tmp/evsalin-provisioning/server.log");
    }

    /// <summary>
    /// This only checks that some listener accepts a TCP connection on loopback port 443. A refused
    /// connection throws SocketException, which is read as not answering.
    /// </summary>
    static bool Answers()
    {
        try { using var tcp = new TcpClient(); tcp.Connect(IPAddress.Loopback, 443); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>Edits data.json as a tester would (the stand-in reads it on each request).</summary>
    public static JsonObject Edit(Action<JsonObject>? change = null)
    {
        var data = JsonNode.Parse(File.ReadAllText(DataPath))!.AsObject();
        if (change == null) return data;
        change(data);
        File.WriteAllText(DataPath + ".test", data.ToJsonString());
        File.Move(DataPath + ".test", DataPath, true);
        return data;
    }

    /// <summary>A new unused code, optionally with config overrides for the device it activates.</summary>
    public static string NewCode(JsonObject? overrides = null)
    {
        Ensure();
        // Gives six digits from 200000 to 999998, since Next excludes its upper bound. An existing
        // entry with the same code is replaced, because the entry is assigned by key.
        var code = Random.Shared.Next(200000, 999999).ToString();
        // With no overrides, the entry stores a JSON null under overrides.
        Edit(d => d["codes"]![code] = new JsonObject { ["state"] = "unused", ["overrides"] = overrides });
        return code;
    }

    /// <summary>A fresh data folder with the config activation stored for a new device; its device id.</summary>
    public static async Task<(string data, string deviceId, string raw)> Activated(
        JsonObject? overrides = null, Func<string, string>? edit = null)
    {
        var code = NewCode(overrides);
        // NewHome also points HOME at a fresh temporary folder, so a window opened later in the
        // test looks under this data folder.
        var data = Ui.NewHome();
        Directory.CreateDirectory(data);
        // A random id per call keeps each test's device apart in data.json. It is written to
        // device.id before activating, so the file and the activation carry the same id.
        var deviceId = "mac-" + Guid.NewGuid();
        File.WriteAllText(Path.Combine(data, "device.id"), deviceId);
        // The second item is the raw response body and the third the HTTP status; anything but 200
        // fails here.
        var (_, raw, status) = await new ApiClient(_ => { }).ActivateAsync(code, deviceId);
        Assert.Equal(200, status);
        // edit lets a test alter the raw JSON before it is stored, as the revoked-device test does
        // to swap the SIP password. Without edit, the body is stored as received.
        SecureStore.Save(Path.Combine(data, "config.dat"), edit?.Invoke(raw) ?? raw);
        return (data, deviceId, raw);
    }

    /// <summary>
    /// Gives an empty string while the log is missing, so Contains checks stay false until the
    /// first heartbeat arrives.
    /// </summary>
    public static string Heartbeats() => File.Exists(HeartbeatLog) ? File.ReadAllText(HeartbeatLog) : "";

    /// <summary>
    /// Walks up from the test binary's folder to the first folder holding EvsaLin.slnx. If the
    /// filesystem root is reached without it, Path.Combine receives null and throws.
    /// </summary>
    static string RepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "EvsaLin.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}

/// <summary>Activation, stored config, refresh, heartbeats, remote commands and caller lookup against the stand-in.</summary>
public class ProvisioningTests
{
    [AvaloniaFact]
    public void Activation_with_a_valid_code_stores_the_config_and_registers()
    {
        var code = ProvisioningStandIn.NewCode();
        var data = Ui.NewHome();
        var window = Ui.Open();

        // The code box is found as the only TextBox limited to six characters; Single throws if
        // there are none or several.
        var box = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.MaxLength == 6);
        Ui.Type(window, box, code, enter: true);
        // Leaving the activation screen is the first sign of success. The app log becomes the
        // failure message.
        Assert.True(Ui.WaitFor(() => !Ui.Shows(window, "Activate your phone")), Ui.Log(data));
        Assert.True(Ui.Shows(window, "Front Desk"));
        Assert.True(Ui.Shows(window, "Ext 1001"));

        // The file is read raw to show the SIP password is not stored as plain text. It is then
        // read through SecureStore to show the device token is inside.
        var stored = File.ReadAllBytes(Path.Combine(data, "config.dat"));
        Assert.DoesNotContain("pw1001", Encoding.UTF8.GetString(stored));
        Assert.Contains("\"device_token\":\"dt-", SecureStore.Load(Path.Combine(data, "config.dat")));
        var deviceId = File.ReadAllText(Path.Combine(data, "device.id"));
        Assert.Equal(deviceId, (string?)ProvisioningStandIn.Edit()["codes"]![code]!["used_by"]);

        // Registration is given 15 seconds.
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "Registered"), 15), Ui.Log(data));
        Assert.True(Ui.WaitFor(() => ProvisioningStandIn.Heartbeats().Contains($"event=registered device_id={deviceId}")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Activation_refusals_are_explained()
    {
        var code = ProvisioningStandIn.NewCode();
        // The first activation uses the code up. An empty device id is answered with 422.
        Assert.Equal(200, (await new ApiClient(_ => { }).ActivateAsync(code, "mac-first")).status);
        Assert.Equal(422, (await new ApiClient(_ => { }).ActivateAsync(code, "")).status);

        Ui.NewHome();
        var window = Ui.Open();
        var box = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.MaxLength == 6);
        foreach (var (tried, shown) in new[]
        {
            (code, "This activation code was already used."),
            ("100410", "This activation code has expired."),
            ("000000", "Activation code not found."),
        })
        {
            // Clearing first means each attempt types into an empty box.
            box.Text = "";
            Ui.Type(window, box, tried, enter: true);
            Assert.True(Ui.WaitFor(() => Ui.Shows(window, shown)), shown);
        }
        // After all three refusals, the window is still on the activation screen.
        Assert.True(Ui.Shows(window, "Activate your phone"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Start_with_a_stored_config_sends_boot_and_runs_a_queued_logout()
    {
        var (data, deviceId, _) = await ProvisioningStandIn.Activated();
        // The command is queued before the window opens, so it is waiting when the app first asks
        // for commands.
        ProvisioningStandIn.Edit(d => d["devices"]![deviceId]!["commands"] = new JsonArray("logout"));

        var window = Ui.Open();
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "This device was signed out by GarreTix.")), Ui.Log(data));
        Assert.True(Ui.Shows(window, "Activate your phone"));
        Assert.Contains($"event=boot device_id={deviceId}", ProvisioningStandIn.Heartbeats());
        Assert.Empty(ProvisioningStandIn.Edit()["devices"]![deviceId]!["commands"]!.AsArray());
        Assert.False(File.Exists(Path.Combine(data, "config.dat")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Refresh_config_applies_a_newer_version_and_sign_out_returns_to_activation()
    {
        var (data, deviceId, raw) = await ProvisioningStandIn.Activated();
        // The token from activation, used to check that a refresh keeps it.
        var token = (string?)JsonNode.Parse(raw)!["device"]!["device_token"];
        var window = Ui.Open();
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "Front Desk")));

        // Raising config_version to 2 with a new display name gives the refresh something newer to
        // apply.
        ProvisioningStandIn.Edit(d => d["devices"]![deviceId]!["overrides"] = JsonNode.Parse(
            """{"config_version": 2, "account": {"display_name": "Night Desk"}}"""));
        // REFRESH CONFIG and SIGN OUT are clicked by their visible text, after DEVICE brings them
        // up.
        Ui.Click(window, "DEVICE");
        Ui.Click(window, "REFRESH CONFIG");
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "Night Desk")), Ui.Log(data));
        var stored = JsonNode.Parse(SecureStore.Load(Path.Combine(data, "config.dat"))!)!;
        Assert.Equal(2, (int)stored["config_version"]!);
        Assert.Equal(token, (string?)stored["device"]!["device_token"]);

        Ui.Click(window, "SIGN OUT");
        Assert.True(Ui.Shows(window, "Activate your phone"));
        Assert.False(File.Exists(Path.Combine(data, "config.dat")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Revoked_device_is_signed_out_when_registration_fails()
    {
        // The SIP account was taken away (its password no longer works) and the device token revoked.
        var (data, deviceId, _) = await ProvisioningStandIn.Activated(edit: raw => raw.Replace("\"pw1001\"", "\"gone\""));
        // With the device marked revoked, the provisioning request is expected to get 401, as the
        // log check below asserts.
        ProvisioningStandIn.Edit(d => d["devices"]![deviceId]!["revoked"] = true);

        var window = Ui.Open();
        // Failing registration and then the provisioning call can take a while, so the wait is 20
        // seconds.
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "This device is no longer authorised. Enter a new activation code."), 20), Ui.Log(data));
        Assert.Contains("PROVISION HTTP 401", Ui.Log(data));
        Assert.False(File.Exists(Path.Combine(data, "config.dat")));
        window.Close();
    }

    [Fact]
    public async Task Commands_are_read_in_each_shape_the_server_may_send()
    {
        // The listener is the commands endpoint itself and answers one request per body below.
        using var listener = new HttpListener();
        var port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var cfg = new AppConfig
        {
            Services = new ServicesInfo { CommandsUrl = $"http://127.0.0.1:{port}/commands" },
            Device = new DeviceInfo { DeviceToken = "dt-1" },
        };
        // Each server body is paired with the commands expected back, joined by commas. The bodies
        // are an object with a mixed list of strings and objects, a bare list of strings, a list
        // of objects, a single object, and an empty body that must give no commands.
        foreach (var (body, expected) in new[]
        {
            ("""{"commands":["reregister",{"command":"logout"}]}""", "reregister,logout"),
            ("""["reload_config"]""", "reload_config"),
            ("""[{"command":"update_app"}]""", "update_app"),
            ("""{"command":"restart_app"}""", "restart_app"),
            ("", ""),
        })
        {
            // The request is started before the listener accepts it, so the test can inspect its
            // bearer token and device_id query before answering.
            var read = new ApiClient(_ => { }).GetCommandsAsync(cfg, "mac-1");
            var ctx = await listener.GetContextAsync();
            Assert.Equal("Bearer dt-1", ctx.Request.Headers["Authorization"]);
            Assert.Equal("mac-1", ctx.Request.QueryString["device_id"]);
            var bytes = Encoding.UTF8.GetBytes(body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            // Closing the response ends the body, letting GetCommandsAsync finish.
            ctx.Response.Close();
            Assert.Equal(expected, string.Join(",", await read));
        }
    }

    [AvaloniaFact]
    public async Task Incoming_call_from_a_known_number_shows_customer_details()
    {
        // This test is the SIP server: the app registers here, then an INVITE from 0501234567 reaches it.
        using var sip = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Binding to port 0 lets the OS pick a free UDP port. The account port is overridden to
        // it, so the app registers with this socket.
        var sipPort = ((IPEndPoint)sip.Client.LocalEndPoint!).Port;
        var (data, _, _) = await ProvisioningStandIn.Activated(
            new JsonObject { ["account"] = new JsonObject { ["port"] = sipPort } });
        var window = Ui.Open();

        // The first datagram is taken as the REGISTER; its sender is where every later message
        // goes.
        var register = sip.ReceiveAsync();
        Assert.True(Ui.WaitFor(() => register.IsCompleted), Ui.Log(data));
        var request = Encoding.UTF8.GetString(register.Result.Buffer);
        var app = register.Result.RemoteEndPoint;
        // Keeps the headers a response must echo, matching each line by the text before its first
        // colon.
        var headers = request.Split("\r\n").Where(l => l.Split(':')[0] is "Via" or "From" or "To" or "Call-ID" or "CSeq" or "Contact");
        // The 200 OK copies those headers, adds a tag to To and grants 300 seconds.
        Send(sip, app, "SIP/2.0 200 OK\r\n" + string.Join("\r\n", headers.Select(h => h.StartsWith("To") ? h + ";tag=reg1" : h))
            + "\r\nExpires: 300\r\nContent-Length: 0\r\n\r\n");

        // A minimal PCMU audio offer. Content-Length uses the string length, which equals the byte
        // count because the text is ASCII.
        var sdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 40000 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n";
        // The INVITE comes from 0501234567, the number the caller lookup must find. Fresh branch
        // and Call-ID values make it a new transaction and dialog.
        Send(sip, app, $"INVITE sip:1001@127.0.0.1:{app.Port} SIP/2.0\r\n" +
            $"Via: SIP/2.0/UDP 127.0.0.1:{sipPort};branch=z9hG4bK{Guid.NewGuid():N}\r\n" +
            "From: <sip:0501234567@127.0.0.1>;tag=in1\r\nTo: <sip:1001@127.0.0.1>\r\n" +
            $"Call-ID: {Guid.NewGuid():N}@127.0.0.1\r\nCSeq: 1 INVITE\r\n" +
            $"Contact: <sip:0501234567@127.0.0.1:{sipPort}>\r\nMax-Forwards: 70\r\n" +
            $"Content-Type: application/sdp\r\nContent-Length: {sdp.Length}\r\n\r\n{sdp}");

        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "CUSTOMER DETAILS")), Ui.Log(data));
        Assert.True(Ui.Shows(window, "Known customer"));
        // The app log records the lookup and whether the number was found.
        Assert.Contains("CALLTRUST 0501234567 found=True", Ui.Log(data));
        window.Close();
    }

    static void Send(UdpClient sip, IPEndPoint to, string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        sip.Send(bytes, bytes.Length, to);
    }

    /// <summary>
    /// Binding to port 0 gets a free port from the OS, and the port is released at once so the
    /// caller can bind that number.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
