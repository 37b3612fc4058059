/*
 * Drives MainWindow end to end against the stub Kamailio, with sipp peers from Pbx.Phone standing
 * in for the far phones. Each test creates its peers before Registered(), so the extensions are
 * registered before the window dials them. The `using` on each peer disposes it when the method
 * ends, after window.Close, which kills sipp and unregisters the extension. Assertions read the
 * window's texts, the app log under the returned data folder, and each peer's SIP trace.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;

namespace EvsaLin.Tests;

/// <summary>The call jobs as the window joins them to SipService, against the stubs' Kamailio and sipp phones.</summary>
public class CallWindowTests
{
    /// <summary>
    /// Account 1001 on the stub Kamailio over UDP, with password pw1001 following the "pw" +
    /// extension scheme Pbx uses for its peers; BLF 2003 and speed dial 2000 "Echo" are the peers
    /// the LINES test starts.
    /// </summary>
    const string Config = """
        {"config_version":1,"account":{"server":"127.0.0.1","port":5060,"transport":"udp","extension":"1001",
         "password":"pw1001","display_name":"Front Desk","domain":"127.0.0.1"},
         "telephony":{"blf":[{"extension":"2003","label":"Reception"}],"speed_dial":[{"number":"2000","label":"Echo"}],
         "conference_room":"3000"}}
        """;

    /// <summary>
    /// Fails the test unless both "Registered" and "Connected" appear; the data folder is returned
    /// so tests can read the log written there.
    /// </summary>
    static (string data, MainWindow window) Registered()
    {
        // Needed before Ui.Open, because the window starts registering against Kamailio as soon as
        // it opens.
        Pbx.EnsureServers();
        var data = Ui.NewHomeWithConfig(Config);
        var window = Ui.Open();
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "Registered") && Ui.Shows(window, "Connected")));
        return (data, window);
    }

    static void Dial(MainWindow window, string number)
    {
        // Takes the first visible TextBox, which assumes the dialer tab is the one on screen.
        var box = window.GetVisualDescendants().OfType<TextBox>().First(t => t.IsEffectivelyVisible);
        // enter: true submits the number, which places the call.
        Ui.Type(window, box, number, enter: true);
    }

    [AvaloniaFact]
    public void Registered_phone_calls_the_echo_ends_and_lists_the_call()
    {
        using var echo = Pbx.Phone("uas_echo.xml", "2000");
        var (data, window) = Registered();

        Ui.Click(window, "Connected"); // the connection strip re-registers
        // Waiting for this log line first matters: "Registered" is already on screen, so without
        // it the next wait would pass before re-registration had happened.
        Assert.True(Ui.WaitFor(() => Ui.Log(data).Contains("Manual re-registration requested")));
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "Registered")));

        Dial(window, "2000");
        // The timer text "00:0" matches only during the first ten seconds of an answered call.
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "Connected  •  00:0")));
        // Keeps the call up for more than a second, so the duration listed in RECENTS is not 0:00.
        Thread.Sleep(1200);
        Ui.Click(window, "END CALL");
        // The echo peer's trace must hold a BYE request, so hanging up reached the far end.
        Assert.True(echo.WaitFor("BYE sip:"));

        Ui.Click(window, "RECENTS");
        Assert.True(Ui.Shows(window, "2000"));
        // Expects a duration from 0:01 to 0:09: "•  0:0" without the "0:00" ending, e.g. "0:01".
        Assert.True(Ui.Texts(window).Any(t => t.Text?.Contains("•  0:0") == true && !t.Text.EndsWith("0:00")));
        window.Close();
    }

    [AvaloniaFact]
    public void Busy_callee_shows_the_reason_and_returns_to_the_dialer()
    {
        using var busy = Pbx.Phone("uas_busy.xml", "2001");
        var (data, window) = Registered();
        Dial(window, "2001");
        Assert.True(Ui.WaitFor(() => Ui.Log(data).Contains("Line busy")));
        // Once END CALL is gone, the call panel has closed and the dialer is back.
        Assert.True(Ui.WaitFor(() => !Ui.Shows(window, "END CALL")));
        window.Close();
    }

    [AvaloniaFact]
    public void Blind_transfer_from_the_call_panel_ends_the_call()
    {
        using var target = Pbx.Phone("uas_answer.xml", "2002");
        // Registers at 2000 and, on a REFER, calls the Refer-To target itself.
        using var transferee = Pbx.Phone("uas_transferee.xml", "2000");
        var (data, window) = Registered();
        Dial(window, "2000");
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "Connected  •")));

        Ui.Click(window, "TRANSFER");
        // Single throws unless exactly one visible box carries this watermark.
        var box = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.IsEffectivelyVisible && t.Watermark == "TRANSFER CALL TO");
        Ui.Type(window, box, "2002");
        Ui.Click(window, "BLIND");
        // Allows 25 seconds, since the transfer completes only after the transferee has called
        // 2002.
        Assert.True(Ui.WaitFor(() => Ui.Log(data).Contains("Transferred to 2002"), 25));
        Assert.True(transferee.WaitFor("Refer-To: <sip:2002@127.0.0.1"));
        Assert.True(target.WaitFor("INVITE sip:2002"));
        // Checked without waiting: the panel must already be closed once the transfer is logged.
        Assert.False(Ui.Shows(window, "END CALL"));
        window.Close();
    }

    [AvaloniaFact]
    public void Lines_show_the_monitored_state_and_a_tap_dials()
    {
        using var monitored = Pbx.Phone("uas_blf.xml", "2003");
        using var echo = Pbx.Phone("uas_echo.xml", "2000");
        var (data, window) = Registered();

        Ui.Click(window, "LINES");
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "Echo")), string.Join(" | ", Ui.Texts(window).Select(t => t.Text)));
        // The three waits run in sequence, so they pass only if the line's state moves from
        // ringing to busy to available.
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "2003   •   Ringing…")));
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "2003   •   Busy")));
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "2003   •   Available")));

        Ui.Click(window, "Echo");
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "Connected  •")));
        // Tapping the "Echo" speed-dial entry must send an INVITE to 2000.
        Assert.True(echo.WaitFor("INVITE sip:2000"));
        Ui.Click(window, "END CALL");
        window.Close();
    }
}
