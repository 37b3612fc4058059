/*
 * Transfer, conference and busy-lamp tests pair scripted Pbx peers with a Phone for the app, then
 * read each peer's trace to see what the app sent. Blind transfer sends REFER naming the target
 * and ends the call, while a refused REFER leaves the call up. Attended transfer holds the first
 * call and consults; it then either hangs up the consult and resumes, or sends REFER with Replaces
 * for the consult dialog. Conference refers the other party into a room and calls the room too,
 * and the BLF test records the lamp state each time BlfChanged fires.
 */
using Xunit;

namespace EvsaLin.Tests;

public class SipTransferTests
{
    [Fact]
    public async Task BlindTransferMovesTheCallAndARefusalFails()
    {
        using var transferee = Pbx.Phone("uas_transferee.xml", "2000");
        using var target = Pbx.Phone("uas_answer.xml", "2002");
        using var refuser = Pbx.Phone("uas_refuse_refer.xml", "2004");
        using var app = new Phone("1001").Registered();

        Assert.True(await app.Sip.CallAsync("2000"));
        Assert.True(await app.Sip.BlindTransferAsync("2002"), string.Join("\n", app.Log));
        Assert.True(transferee.WaitFor("Refer-To: <sip:2002@127.0.0.1>"), transferee.Trace);
        Assert.True(target.WaitFor("INVITE sip:2002@"), target.Trace);
        Assert.False(app.Sip.IsCallActive); // the transferred call ended with BYE

        Assert.True(await app.Sip.CallAsync("2004"));
        // This peer refuses the REFER, so the transfer reports false and the call stays active.
        Assert.False(await app.Sip.BlindTransferAsync("2002"));
        Assert.True(app.Sip.IsCallActive);
        app.Sip.Hangup();
    }

    [Fact]
    public async Task AttendedTransferConsultsThenCompletesOrCancels()
    {
        using var transferee = Pbx.Phone("uas_transferee.xml", "2000");
        using var target = Pbx.Phone("uas_answer.xml", "2002");
        using var app = new Phone("1001").Registered();
        Assert.True(await app.Sip.CallAsync("2000"));

        // CANCEL: the consult leg hangs up and the first call comes off hold.
        Assert.True(await app.Sip.StartAttendedTransferAsync("2002"));
        Assert.True(app.Sip.HasConsultCall);
        // Starting the consult first puts the transferee on hold.
        Assert.True(transferee.WaitFor("a=sendonly"));
        app.Sip.CancelAttendedTransfer();
        Assert.False(app.Sip.HasConsultCall);
        Assert.True(target.WaitFor("BYE sip:"));
        // Resumed means the transferee's most recent sendrecv offer comes after its last sendonly
        // one.
        Assert.True(Phone.WaitFor(() => transferee.Trace.LastIndexOf("a=sendrecv") > transferee.Trace.LastIndexOf("a=sendonly")));

        // COMPLETE: REFER naming the consulted party with Replaces for the consult dialog.
        Assert.True(await app.Sip.StartAttendedTransferAsync("2002"));
        // This ACK shows the hold of the second consult has completed before COMPLETE is pressed.
        Assert.True(transferee.WaitFor("CSeq: 5 ACK")); // the hold is done, as before a person presses COMPLETE
        Assert.True(await app.Sip.CompleteAttendedTransferAsync(), string.Join("\n", app.Log));
        // Replaces carries the consult dialog's Call-ID and tags percent-encoded inside the URI,
        // so ; and = appear as %3B and %3D.
        Assert.Matches(@"Refer-To: <sip:2002@127\.0\.0\.1\?Replaces=[^%]+%3Bto-tag%3D[^%]+%3Bfrom-tag%3D[^>]+>", transferee.Trace);
        Assert.False(app.Sip.IsCallActive || app.Sip.HasConsultCall);
    }

    [Fact]
    public async Task ConferenceMovesTheCallIntoTheRoomAndJoinsIt()
    {
        using var transferee = Pbx.Phone("uas_transferee.xml", "2000");
        using var room = Pbx.Phone("uas_answer.xml", "3000");
        using var app = new Phone("1001").Registered();
        Assert.True(await app.Sip.CallAsync("2000"));
        Assert.True(await app.Sip.ConferenceAsync("3000"), string.Join("\n", app.Log));
        Assert.True(transferee.WaitFor("Refer-To: <sip:3000@127.0.0.1>"), transferee.Trace);
        Assert.True(app.Sip.IsCallActive); // the app's own call into the room
        Assert.True(room.WaitFor("From: <sip:1001@127.0.0.1>"), room.Trace);
        app.Sip.Hangup();
    }

    [Fact]
    public void BlfLineFollowsTheMonitoredExtension()
    {
        using var monitored = Pbx.Phone("uas_blf.xml", "2003");
        var seen = new List<BlfState>();
        // One BLF entry watching 2003, whose state is read back as BlfLines[0].
        using var app = new Phone("1001", edit: c => c.Telephony = new TelephonyInfo { Blf = [new BlfEntry { Extension = "2003" }] });
        // Attached before Registered, so no change after registering is missed.
        app.Sip.BlfChanged += () => { lock (seen) seen.Add(app.Sip.BlfLines[0].State); };
        app.Registered();
        Assert.True(Phone.WaitFor(() => { lock (seen) return seen.Contains(BlfState.Idle) && seen.Contains(BlfState.Busy); }, 15),
            string.Join("\n", app.Log));
        lock (seen)
        {
            // Unknown states are dropped and repeats collapsed to their first occurrence, so the
            // lamp must have gone Ringing, then Busy, then Idle.
            var order = seen.Where(s => s != BlfState.Unknown).Distinct().ToList();
            Assert.Equal(new[] { BlfState.Ringing, BlfState.Busy, BlfState.Idle }, order);
        }
    }
}
