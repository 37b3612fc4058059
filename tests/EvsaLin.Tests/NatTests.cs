using System.Text.RegularExpressions;
using Xunit;

namespace EvsaLin.Tests;

/// <summary>Job 23: the STUN address in answers, call media through coturn's TURN relay (stubs/pbx).</summary>
public class NatTests
{
    /// <summary>
    /// Replaces the config's whole Nat block; "turnpw" is the password coturn accepts.
    /// </summary>
    private static Action<AppConfig> Turn(string password) => c => c.Nat = new NatInfo
    {
        TurnEnable = true, TurnServer = "127.0.0.1", TurnPort = 3478, TurnUsername = "evsalin", TurnPassword = password,
    };

    [Fact]
    public async Task AnswerCarriesTheStunAddress()
    {
        // STUN against loopback, so the public address found is 127.0.0.1.
        using var app = new Phone("1001", edit: c => c.Nat = new NatInfo { StunEnable = true, StunServer = "127.0.0.1", StunPort = 3478 });
        app.Registered();
        Assert.True(Phone.WaitFor(() => app.Logged("STUN public IP: 127.0.0.1")), string.Join("\n", app.Log));

        using var caller = Pbx.Caller(to: "1001", expect: 200);
        Assert.True(Phone.WaitFor(() => app.Reached(SipCallState.Incoming, "1003")), string.Join("\n", app.Log));
        Assert.True(await app.Sip.AnswerAsync());
        // sipp exits with 0 only when the final response was the expected 200.
        Assert.Equal(0, caller.WaitForExit(20000));
        // The SDP connection line of the 200 OK must carry the STUN address.
        Assert.Matches(@"SIP/2.0 200 OK[\s\S]*c=IN IP4 127\.0\.0\.1", caller.Trace);
    }

    [Fact]
    public async Task CallMediaGoesThroughTheTurnRelay()
    {
        var speaker = TestApp.ToneInSpeakerOut();
        using var echo = Pbx.Phone("uas_echo.xml", "2000");
        using var app = new Phone("1001", edit: Turn("turnpw")).Registered();
        Assert.True(await app.Sip.CallAsync("2000"), string.Join("\n", app.Log));

        // The offer names the relay coturn allocated; the tone the echo sends back to it reaches the speaker.
        string log;
        // Takes a snapshot of the log while holding the lock on app.Log.
        lock (app.Log) log = string.Join("\n", app.Log);
        // Captures the relay port logged when the allocation succeeded.
        var relay = Regex.Match(log, @"TURN: relay 127\.0\.0\.1:(\d+) allocated").Groups[1].Value;
        // The INVITE's m=audio line must use that relay port, so the offer advertises the relay.
        Assert.Matches($@"INVITE sip:[^\n]*\n[\s\S]*c=IN IP4 127\.0\.0\.1\s+t=0 0\s+m=audio {relay} RTP/AVP", echo.Trace);
        Assert.True(Phone.WaitFor(() => TestApp.Loud(speaker)), "the tone did not come back through the relay");

        app.Sip.Hangup();
        Assert.True(app.Logged($"TURN: relay 127.0.0.1:{relay} released"));
    }

    [Fact]
    public async Task WrongTurnPasswordFallsBackToDirectMedia()
    {
        using var echo = Pbx.Phone("uas_echo.xml", "2000");
        using var app = new Phone("1001", edit: Turn("wrong")).Registered();
        Assert.True(await app.Sip.CallAsync("2000"), string.Join("\n", app.Log));
        // A 401 on allocate must be logged, followed by the failure line.
        Assert.True(app.Logged("TURN: allocate refused by 127.0.0.1:3478: 401") && app.Logged("TURN: allocation failed"));
        // The call still connects, with media falling back to the direct path.
        Assert.True(app.Reached(SipCallState.Connected, "2000"));
        app.Sip.Hangup();
    }
}
