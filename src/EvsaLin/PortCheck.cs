/*
 * Runs a network reachability check for the phone and turns the outcome into a text report.
 * BuildTargets turns the account's SIP server and fixed service hosts into an ordered list of
 * targets. RunAsync takes one target, resolves its host and hands the first address to a probe
 * chosen by Kind: a TCP connect, a SIP OPTIONS exchange over UDP, or a STUN binding request. Each
 * probe writes its state and detail into the same PortCheckResult. Each probe waits at most
 * TimeoutMs on a token linked to the caller's, so a timeout becomes a result while the caller's
 * own cancellation propagates as an exception. BuildReport then formats a sequence of results
 * together with a fixed table of firewall rules.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace EvsaLin;

/// <summary>
/// Graphical connectivity check.
/// </summary>
internal static class PortCheck
{
    /// <summary>
    /// Serves both as the per-probe wait and, after integer division by 1000, as the seconds shown
    /// in detail text: 4000 prints "4s", while a value such as 2500 would print "2s".
    /// </summary>
    const int TimeoutMs = 4000;
    const string DefaultSipHost = "sip.primary.example";
    const string AltSipHost = "sip.secondary.example";
    const string StunHost = "stun.voice.example";
    const string TurnHost = "turn.voice.example";
    const string ProvisioningHost = "provisioning.voice.example";
    /// <summary>
    /// A CIDR range rather than a name, so it must not reach DNS; RunAsync avoids that by returning
    /// early for the Informational target that uses it as Host.
    /// </summary>
    public const string MediaRange = "203.0.113.0/24";

    public static IReadOnlyList<PortCheckTarget> BuildTargets(AppConfig cfg)
    {
        var list = new List<PortCheckTarget>();

        // A null config, a null account or a blank server all fall back to DefaultSipHost, so the
        // SIP targets below always get a host.
        var sip = cfg?.Account?.Server;
        if (string.IsNullOrWhiteSpace(sip)) sip = DefaultSipHost;

        // Targets are probed and reported in insertion order; Critical is set here and on the SIP
        // UDP, STUN and provisioning entries.
        list.Add(new PortCheckTarget { Name = "SIP", Host = sip, Port = 5060,
            Kind = PortCheckKind.Tcp, Protocol = "TCP", Critical = true,
            Purpose = "SIP registration and calls" });
        list.Add(new PortCheckTarget { Name = "SIP", Host = sip, Port = 5060,
            Kind = PortCheckKind.SipUdp, Protocol = "UDP", Critical = true,
            Purpose = "SIP registration and calls" });
        list.Add(new PortCheckTarget { Name = "SIP TLS", Host = sip, Port = 5061,
            Kind = PortCheckKind.Tcp, Protocol = "TCP",
            Purpose = "Encrypted SIP" });
        list.Add(new PortCheckTarget { Name = "SIP (alternate)", Host = sip, Port = 5858,
            Kind = PortCheckKind.SipUdp, Protocol = "UDP",
            Purpose = "Fallback SIP port" });

        // Skips the secondary PBX when the configured server already is that host, compared
        // case-insensitively, so "SIP.Secondary.Example" does not produce a duplicate check.
        if (!string.Equals(sip, AltSipHost, StringComparison.OrdinalIgnoreCase))
            list.Add(new PortCheckTarget { Name = "SIP (secondary)", Host = AltSipHost, Port = 5060,
                Kind = PortCheckKind.Tcp, Protocol = "TCP",
                Purpose = "Alternative PBX" });

        list.Add(new PortCheckTarget { Name = "STUN", Host = StunHost, Port = 19302,
            Kind = PortCheckKind.Stun, Protocol = "UDP", Critical = true,
            Purpose = "NAT traversal" });
        // The TURN host is checked twice on the same port: over UDP with a STUN binding request,
        // and over TCP with a plain connect.
        list.Add(new PortCheckTarget { Name = "TURN", Host = TurnHost, Port = 19302,
            Kind = PortCheckKind.Stun, Protocol = "UDP",
            Purpose = "NAT traversal (relay)" });
        list.Add(new PortCheckTarget { Name = "TURN", Host = TurnHost, Port = 19302,
            Kind = PortCheckKind.Tcp, Protocol = "TCP",
            Purpose = "NAT traversal (relay)" });

        list.Add(new PortCheckTarget { Name = "Provisioning", Host = ProvisioningHost, Port = 443,
            Kind = PortCheckKind.Tcp, Protocol = "TCP", Critical = true,
            Purpose = "Activation and configuration" });

        // Port 0 and a range as Host mark an entry that is only listed; RunAsync reports it as
        // NotTested without resolving or sending anything.
        list.Add(new PortCheckTarget { Name = "RTP (audio)", Host = MediaRange, Port = 0,
            Kind = PortCheckKind.Informational, Protocol = "UDP 5000-65535",
            Purpose = "Voice, inbound and outbound" });

        return list;
    }

    /// <summary>
    /// Returns a filled result for DNS, timeout and socket failures instead of throwing; only
    /// cancellation of ct escapes as an exception.
    /// </summary>
    public static async Task<PortCheckResult> RunAsync(PortCheckTarget target, CancellationToken ct = default)
    {
        var r = new PortCheckResult { Target = target };
        var sw = Stopwatch.StartNew();

        if (target.Kind == PortCheckKind.Informational)
        {
            r.State = PortCheckState.NotTested;
            r.Detail = "Cannot be probed — the port is chosen per call";
            return r;
        }

        IPAddress[] addrs;
        try
        {
            // Cancellation through ct is rethrown by the first catch below, so the caller's cancel
            // stops the run instead of being recorded as a DNS failure.
            addrs = await Dns.GetHostAddressesAsync(target.Host, ct);
            // An empty address list is turned into a HostNotFound exception so it takes the same
            // DnsFailed path as a resolver error.
            if (addrs.Length == 0) throw new SocketException((int)SocketError.HostNotFound);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            r.State = PortCheckState.DnsFailed;
            r.Detail = "Name could not be resolved: " + ex.Message;
            r.Milliseconds = sw.ElapsedMilliseconds;
            return r;
        }

        // Only the first resolved address is probed; the other addresses are not tried.
        var addr = addrs[0];
        try
        {
            switch (target.Kind)
            {
                case PortCheckKind.Tcp: await ProbeTcpAsync(r, addr, target.Port, ct); break;
                case PortCheckKind.SipUdp: await ProbeSipUdpAsync(r, addr, target.Port, target.Host, ct); break;
                case PortCheckKind.Stun: await ProbeStunAsync(r, addr, target.Port, ct); break;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // The UDP probes catch only their own timeouts, so a socket error from sending or
            // receiving, or a TCP exception other than SocketException, ends up here as Blocked
            // with the raw exception message.
            r.State = PortCheckState.Blocked;
            r.Detail = ex.Message;
        }
        // The elapsed time covers name resolution as well as the probe.
        r.Milliseconds = sw.ElapsedMilliseconds;
        return r;
    }

    static async Task ProbeTcpAsync(PortCheckResult r, IPAddress address, int port, CancellationToken ct)
    {
        using var client = new TcpClient(address.AddressFamily);
        // The linked source cancels the connect either when ct is cancelled or after TimeoutMs,
        // and the exception filter below tells the two apart by checking ct.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeoutMs);
        try
        {
            await client.ConnectAsync(address, port, timeout.Token);
            r.State = PortCheckState.Open;
            r.Detail = "Connected to " + address;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the timeout fired and ct was not cancelled; a cancelled ct skips
            // this catch and propagates through RunAsync.
            r.State = PortCheckState.Blocked;
            r.Detail = "No response within " + (TimeoutMs / 1000) + "s — the connection is being dropped";
        }
        catch (SocketException ex)
        {
            r.State = PortCheckState.Blocked;
            // A refusal means the host answered with a reset, so the path is reachable but nothing
            // accepted the connection; other codes are shown by enum name, for example "TimedOut"
            // or "HostUnreachable".
            r.Detail = ex.SocketErrorCode == SocketError.ConnectionRefused
                ? "Refused by the far end"
                : ex.SocketErrorCode.ToString();
        }
    }

    /// <summary>
    /// UDP SIP is connectionless, so success can only be judged by
    /// whether the far end answers, hence "No answer" rather than "Blocked".
    /// </summary>
    static async Task ProbeSipUdpAsync(PortCheckResult r, IPAddress address, int port, string host, CancellationToken ct)
    {
        using var socket = new UdpClient(address.AddressFamily);
        socket.Client.ReceiveTimeout = TimeoutMs;
        var remote = new IPEndPoint(address, port);

        // A fresh OPTIONS request is built for every probe, so branch, tag and Call-ID differ
        // between runs.
        var bytes = Encoding.UTF8.GetBytes(BuildOptions(host, port));
        // The send completes before the timeout source is created, so the TimeoutMs wait covers
        // only the reply.
        await socket.SendAsync(bytes, bytes.Length, remote);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeoutMs);
        try
        {
            // Any datagram received counts as Open and its content is not checked; the first line
            // is shown only for information, so a reply starting "SIP/2.0 200 OK" yields "Replied:
            // SIP/2.0 200 OK" once Trim removes the carriage return left by splitting on the
            // newline.
            var reply = await socket.ReceiveAsync(timeout.Token);
            var text = Encoding.UTF8.GetString(reply.Buffer);
            var firstLine = text.Split('\n')[0].Trim();
            r.State = PortCheckState.Open;
            r.Detail = firstLine.Length > 0 ? "Replied: " + firstLine : "Replied";
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            r.State = PortCheckState.NoAnswer;
            r.Detail = "No reply within " + (TimeoutMs / 1000) + "s";
        }
    }

    static string BuildOptions(string host, int port)
    {
        // The "z9hG4bK" prefix is SIP's marker for a standard branch ID; a GUID in "N" format is
        // 32 hex digits with no hyphens, of which the branch takes 16, the tag 12 and the Call-ID
        // all 32.
        var branch = "z9hG4bK" + Guid.NewGuid().ToString("N")[..16];
        var tag = Guid.NewGuid().ToString("N")[..12];
        var callId = Guid.NewGuid().ToString("N");
        // For host "sip.primary.example" and port 5858 this gives "sip:sip.primary.example:5858",
        // used both as the request URI and in the To header.
        var target = "sip:" + host + ":" + port;

        var sb = new StringBuilder();
        sb.Append("OPTIONS ").Append(target).Append(" SIP/2.0\r\n");
        sb.Append("Via: SIP/2.0/UDP 0.0.0.0:5060;branch=").Append(branch).Append(";rport\r\n");
        sb.Append("Max-Forwards: 70\r\n");
        sb.Append("From: <sip:portcheck@").Append(host).Append(">;tag=").Append(tag).Append("\r\n");
        sb.Append("To: <").Append(target).Append(">\r\n");
        sb.Append("Call-ID: ").Append(callId).Append("\r\n");
        sb.Append("CSeq: 1 OPTIONS\r\n");
        sb.Append("Contact: <sip:portcheck@0.0.0.0>\r\n");
        sb.Append("User-Agent: GarreTix Softphone ").Append(AppInfo.Version).Append("\r\n");
        sb.Append("Accept: application/sdp\r\n");
        // SIP lines end in CRLF, and the empty line after Content-Length: 0 ends the headers of a
        // request with no body.
        sb.Append("Content-Length: 0\r\n\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// A STUN binding request. Any reply at all is proof that both
    /// directions of the UDP path work.
    /// </summary>
    static async Task ProbeStunAsync(PortCheckResult r, IPAddress address, int port, CancellationToken ct)
    {
        using var socket = new UdpClient(address.AddressFamily);
        var remote = new IPEndPoint(address, port);

        var request = new byte[20];
        // Binding request, zero length, magic cookie.
        request[0] = 0x00; request[1] = 0x01;
        request[2] = 0x00; request[3] = 0x00;
        request[4] = 0x21; request[5] = 0x12; request[6] = 0xA4; request[7] = 0x42;
        // The 12-byte transaction ID takes the first 12 of a new GUID's 16 bytes; the reply's
        // transaction ID is not compared against it.
        Buffer.BlockCopy(Guid.NewGuid().ToByteArray(), 0, request, 8, 12);

        await socket.SendAsync(request, request.Length, remote);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeoutMs);
        try
        {
            var reply = await socket.ReceiveAsync(timeout.Token);
            var data = reply.Buffer;
            // Type 0x0101 is a binding success response and is searched for a mapped address; any
            // other reply, such as an error response, is still Open and reported by size only.
            if (data.Length >= 20 && data[0] == 0x01 && data[1] == 0x01)
            {
                r.State = PortCheckState.Open;
                // An empty string here means no IPv4 XOR-MAPPED-ADDRESS was found, so the detail
                // falls back to a generic message.
                var mapped = ReadMappedAddress(data);
                r.Detail = mapped.Length > 0 ? "Public address seen as " + mapped : "Binding response received";
            }
            else
            {
                r.State = PortCheckState.Open;
                r.Detail = "Responded (" + data.Length + " bytes)";
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            r.State = PortCheckState.NoAnswer;
            r.Detail = "No reply within " + (TimeoutMs / 1000) + "s";
        }
    }

    /// <summary>
    /// Reads XOR-MAPPED-ADDRESS out of a STUN binding response.
    /// </summary>
    static string ReadMappedAddress(byte[] data)
    {
        // Any exception while parsing is swallowed and the method falls through to return an empty
        // string, the same result as a response with no usable attribute.
        try
        {
            // Attributes start after the 20-byte header; each has a 2-byte big-endian type and a
            // 2-byte big-endian length, followed by the value.
            var index = 20;
            while (index + 4 <= data.Length)
            {
                var type = (data[index] << 8) | data[index + 1];
                var length = (data[index + 2] << 8) | data[index + 3];
                var valueStart = index + 4;
                // A length running past the end of the packet stops parsing instead of reading out
                // of bounds.
                if (valueStart + length > data.Length) break;

                if (type == 0x0020 && length >= 8) // XOR-MAPPED-ADDRESS, IPv4
                {
                    // The port is XORed with the top 16 bits of the magic cookie: wire bytes
                    // 0xA2C9 give 0xA2C9 ^ 0x2112 = 0x83DB, port 33755.
                    var port = ((data[valueStart + 2] << 8) | data[valueStart + 3]) ^ 0x2112;
                    // Family 0x01 is IPv4; any other family is skipped and the loop moves on to
                    // the next attribute.
                    if (data[valueStart + 1] == 0x01)
                    {
                        // Each address byte is XORed with the matching cookie byte, so wire bytes
                        // E1 12 A6 43 decode to 192.0.2.1.
                        var ip = new IPAddress(new[]
                        {
                            (byte)(data[valueStart + 4] ^ 0x21),
                            (byte)(data[valueStart + 5] ^ 0x12),
                            (byte)(data[valueStart + 6] ^ 0xA4),
                            (byte)(data[valueStart + 7] ^ 0x42)
                        });
                        return ip + ":" + port;
                    }
                }
                // Values are padded to a 4-byte boundary: a length of 5 adds 3 padding bytes,
                // moving 12 bytes past the attribute start, while a length of 8 adds none.
                index = valueStart + length + ((4 - length % 4) % 4);
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Enumerates results once; the printed label comes from State while the failure count comes
    /// from IsFailure, so the two are decided separately.
    /// </summary>
    public static string BuildReport(IEnumerable<PortCheckResult> results, string? publicIp)
    {
        var sb = new StringBuilder();
        sb.AppendLine("GarreTix Softphone - connectivity report");
        sb.AppendLine("Generated: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        sb.AppendLine("App version: " + AppInfo.Version + " (" + AppInfo.AppType + ")");
        // The public IP line is omitted when the caller passes null or whitespace.
        if (!string.IsNullOrWhiteSpace(publicIp))
            sb.AppendLine("Public IP: " + publicIp);
        sb.AppendLine();
        sb.AppendLine("RESULTS");
        sb.AppendLine("-------");

        int failures = 0;
        foreach (var r in results)
        {
            var state = r.State switch
            {
                PortCheckState.Open => "OPEN",
                PortCheckState.Blocked => "BLOCKED",
                PortCheckState.NoAnswer => "NO ANSWER",
                PortCheckState.DnsFailed => "DNS FAILED",
                PortCheckState.NotTested => "NOT TESTED",
                _ => "?"
            };
            if (r.IsFailure) failures++;
            // Negative widths left-align and pad to 11, 34 and 14 characters; longer values are
            // not truncated and push the later columns right.
            sb.AppendLine($"{state,-11} {r.Target.Where + " " + r.Target.Protocol,-34} {r.Target.Name,-14} {r.Detail}");
        }

        sb.AppendLine();
        // Zero failures prints the all-open line; otherwise the count is printed, for example "2
        // check(s) did not pass."
        sb.AppendLine(failures == 0
            ? "All required paths are open."
            : failures + " check(s) did not pass. The firewall rules below are what the phone needs.");

        sb.AppendLine();
        sb.AppendLine("REQUIRED FIREWALL RULES");
        sb.AppendLine("-----------------------");
        // Apart from MediaRange, the rule table below is fixed text rather than built from
        // BuildTargets, so changes to hosts or ports there, or a configured SIP server, appear
        // here only if edited by hand.
        sb.AppendLine("Destination network: " + MediaRange);
        sb.AppendLine();
        sb.AppendLine("  SIP        sip.primary.example  5060          UDP/TCP   outbound");
        sb.AppendLine("  SIP TLS    sip.primary.example  5061          TCP       outbound");
        sb.AppendLine("  SIP alt    sip.primary.example  5858          UDP       outbound");
        sb.AppendLine("  STUN       stun.voice.example   19302         UDP       outbound");
        sb.AppendLine("  TURN       turn.voice.example   19302         UDP/TCP   outbound");
        sb.AppendLine("  RTP        " + MediaRange + "    5000-65535    UDP       inbound + outbound");
        sb.AppendLine();
        sb.AppendLine("IMPORTANT: disable SIP ALG on the router and firewall.");
        sb.AppendLine("SIP ALG rewrites SIP packets as they pass through and is the single most");
        sb.AppendLine("common cause of one-way audio and calls that ring but cannot be answered.");
        sb.AppendLine("It must be off even when every port above is open.");
        return sb.ToString();
    }
}
