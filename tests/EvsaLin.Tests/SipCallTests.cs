/*
 * Call tests run the app's SipService, wrapped in Phone, against the stubs' SIP server and
 * scripted Pbx peers: an echo, a busy callee, and callers that expect a given final response. They
 * cover audio through SDL's disk files, DTMF on the wire, hold, hang-up, busy, ringing that is
 * cancelled or answered, remote hold, reject, do-not-disturb, and a codec list that narrows the
 * offer. Checks read the states a Phone records from CallStateChanged, its log, or text in a
 * peer's trace.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace EvsaLin.Tests;

public class SipCallTests
{
    [Fact]
    public async Task CallToTheEchoCarriesAudioAndDtmfHoldsAndHangsUp()
    {
        // Swaps the microphone file for a tone and returns a fresh speaker file. This must happen
        // before the call, since SDL opens both files with it.
        var speaker = TestApp.ToneInSpeakerOut();

        using var echo = Pbx.Phone("uas_echo.xml", "2000");
        using var app = new Phone("1001").Registered();
        Assert.True(await app.Sip.CallAsync("2000"), string.Join("\n", app.Log));
        Assert.True(app.Reached(SipCallState.Ringing) && app.Reached(SipCallState.Connected, "2000"));
        Assert.True(app.Sip.IsCallActive);
        // The echo returns the tone, so loud samples in the speaker file show audio went both
        // ways.
        Assert.True(Phone.WaitFor(() => TestApp.Loud(speaker)), "the tone did not come back");

        // A keypad digit goes out as RTP telephone-event (seen on loopback; tests run as root).
        using var sniffer = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Udp);
        // A raw UDP socket on loopback receives UDP packets with their IP headers, which
        // TelephoneEvent parses.
        sniffer.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // Listening starts before the digit is sent, so the event packet is not missed.
        var dtmf = Task.Run(() => TelephoneEvent(sniffer, 5));
        await app.Sip.SendDtmfAsync('5');
        Assert.True(await dtmf);

        app.Sip.SetHold(true);
        // The hold re-offer marks the stream sendonly in the SDP the echo receives.
        Assert.True(echo.WaitFor("a=sendonly"));
        app.Sip.Hangup();
        Assert.False(app.Sip.IsCallActive);
        Assert.True(echo.WaitFor("BYE sip:"));
    }

    /// <summary>
    /// Polls in half-second steps for up to five seconds for an RTP packet carrying the digit.
    /// </summary>
    private static bool TelephoneEvent(Socket sniffer, byte digit)
    {
        var buffer = new byte[2048];
        for (var until = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < until;)
        {
            if (!sniffer.Poll(500_000, SelectMode.SelectRead)) continue;
            // The IPv4 header length is the low nibble times four, plus 8 for the UDP header. For
            // example, a 20-byte IP header puts RTP at byte 28.
            int n = sniffer.Receive(buffer), rtp = (buffer[0] & 0x0f) * 4 + 8; // IP header, UDP header
            // Requires the 12-byte RTP header plus 4 event bytes. It checks RTP version 2, payload
            // type 101 with the marker bit masked off, and the digit as the first payload byte.
            if (n >= rtp + 16 && (buffer[rtp] & 0xc0) == 0x80 && (buffer[rtp + 1] & 0x7f) == 101 && buffer[rtp + 12] == digit)
                return true;
        }
        return false;
    }

    [Fact]
    public async Task BusyCalleeSaysLineBusy()
    {
        using var busy = Pbx.Phone("uas_busy.xml", "2001");
        using var app = new Phone("1001").Registered();
        // A busy answer makes CallAsync return false, with the Failed state carrying "Line busy".
        Assert.False(await app.Sip.CallAsync("2001"));
        Assert.True(app.Reached(SipCallState.Failed, "Line busy"));
    }

    [Fact]
    public async Task IncomingCallRingsAndIsAnswered()
    {
        using var app = new Phone("1001").Registered();
        // A caller that gives up while it rings leaves the line free for the next call.
        using (var gaveUp = new Phone("1002").Registered())
        {
            // Not awaited yet: the call rings while the app side is checked, then the caller hangs
            // up.
            var calling = gaveUp.Sip.CallAsync("1001");
            Assert.True(Phone.WaitFor(() => app.Reached(SipCallState.Incoming, "1002")));
            gaveUp.Sip.Hangup();
            Assert.False(await calling);
            Assert.True(Phone.WaitFor(() => app.Reached(SipCallState.Idle, "Call ended")));
        }
        // The scripted caller shows up as 1003 in the Incoming state.
        using var caller = Pbx.Caller(to: "1001", expect: 200);
        Assert.True(Phone.WaitFor(() => app.Reached(SipCallState.Incoming, "1003")));
        Assert.True(await app.Sip.AnswerAsync());
        Assert.True(app.Reached(SipCallState.Connected) && app.Sip.IsCallActive);
        // Exit code 0 means the caller got the response it expected; the wait is bounded at 20,000
        // ms.
        Assert.Equal(0, caller.WaitForExit(20000)); // 200 with SDP, then the caller's BYE
        Assert.True(Phone.WaitFor(() => app.Reached(SipCallState.Idle, "Call ended")));
    }

    [Fact]
    public async Task HoldFromTheOtherAppIsSeenAndLifted()
    {
        using var app = new Phone("1001").Registered();
        using var other = new Phone("1002").Registered();
        var calling = other.Sip.CallAsync("1001");
        Assert.True(Phone.WaitFor(() => app.Reached(SipCallState.Incoming, "1002")));
        Assert.True(await app.Sip.AnswerAsync() && await calling);
        other.Sip.SetHold(true);
        Assert.True(Phone.WaitFor(() => app.Logged("SIP remote put us on hold")));
        other.Sip.SetHold(false);
        Assert.True(Phone.WaitFor(() => app.Logged("SIP remote took us off hold")));
        other.Sip.Hangup();
        Assert.True(Phone.WaitFor(() => app.Reached(SipCallState.Idle, "Call ended") && !app.Sip.IsCallActive));
    }

    [Fact]
    public void IncomingCallIsRejectedBusyOrUnderDnd()
    {
        using var app = new Phone("1001").Registered();
        // While one call rings, a second gets 486; REJECT gives the first 603.
        using (var first = Pbx.Caller(to: "1001", expect: 603))
        {
            Assert.True(Phone.WaitFor(() => app.Reached(SipCallState.Incoming, "1003")));
            // A second caller, arriving while the first still rings, is refused without disturbing
            // the first.
            using (var second = Pbx.Caller(to: "1001", expect: 486))
                Assert.Equal(0, second.WaitForExit(20000));
            app.Sip.RejectIncoming();
            Assert.Equal(0, first.WaitForExit(20000));
        }

        app.Sip.DndEnabled = true;
        // Clearing States under the handler's lock lets the check below see only what the DND call
        // caused.
        lock (app.States) app.States.Clear();
        using var dnd = Pbx.Caller(to: "1001", expect: 480);
        Assert.Equal(0, dnd.WaitForExit(20000));
        // Under DND the caller gets 480, and the app never reports Incoming.
        Assert.False(app.Reached(SipCallState.Incoming));
    }

    [Fact]
    public async Task ConfiguredCodecsRestrictTheOffer()
    {
        using var echo = Pbx.Phone("uas_echo.xml", "2000");
        using var app = new Phone("1001", edit: c => c.Audio = new AudioInfo { Codecs = ["PCMA"] }).Registered();
        Assert.True(await app.Sip.CallAsync("2000"));
        // PCMA is static payload 8; the offer lists only it plus 101, the payload type the DTMF
        // sniffer looks for.
        Assert.Matches(@"m=audio \d+ RTP/AVP 8 101", echo.Trace);
        app.Sip.Hangup();
    }
}
