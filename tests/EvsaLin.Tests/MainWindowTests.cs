/*
 * Covers MainWindow features that need no working registrar: activation, recents, audio devices,
 * the connection check, language, do-not-disturb, and re-registration on an address change. Each
 * test creates a fresh home through Ui.NewHome or Ui.NewHomeWithConfig, opens the window, clicks
 * captions, then checks on-screen text, the log, or the ui.json settings file in that home. The
 * last test changes loopback addresses with the `ip` command, so it needs the rights to do that.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;

namespace EvsaLin.Tests;

/// <summary>The jobs that need no server, through MainWindow as the program builds it.</summary>
public class MainWindowTests
{
    // Nothing answers SIP on port 5099, so these windows stay unregistered.
    const string Config = """
        {"config_version":1,"account":{"server":"127.0.0.1","port":5099,"extension":"1001","password":"pw1001",
         "display_name":"Front Desk","domain":"127.0.0.1"}}
        """;

    [AvaloniaFact]
    public void Start_without_config_asks_for_activation_and_checks_the_code()
    {
        // With no config written, the window opens on activation.
        Ui.NewHome();
        var window = Ui.Open();
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "Activate your phone")));
        Assert.True(Ui.Shows(window, "CHECK PORTS AND FIREWALL"));

        // The activation code box is found as the only TextBox limited to 6 characters.
        var code = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.MaxLength == 6);
        // "12a" is too short and contains a letter.
        Ui.Type(window, code, "12a");
        Ui.Click(window, "ACTIVATE");
        // Checked without waiting, so validation runs on the click itself.
        Assert.True(Ui.Shows(window, "Enter a valid 6-digit code."));
        window.Close();
    }

    [AvaloniaFact]
    public void Recents_shows_a_finished_call_and_calls_it_again()
    {
        var data = Ui.NewHomeWithConfig(Config);
        // Written before Ui.Open so the window loads it; 65 seconds is expected to show as 1:05.
        LocalSettings.Load(Path.Combine(data, "ui.json")).AddRecent("2000", "out", 65);
        var window = Ui.Open();

        Ui.Click(window, "RECENTS");
        Assert.True(Ui.Shows(window, "2000"));
        Assert.True(Ui.Shows(window, "1:05"));
        Ui.Click(window, "CALL");
        Assert.True(Ui.WaitFor(() => Ui.Log(data).Contains("SIP calling sip:2000@127.0.0.1")));
        window.Close();
    }

    [AvaloniaFact]
    public void Audio_tab_lists_the_sdl_devices_and_keeps_the_choice()
    {
        var data = Ui.NewHomeWithConfig(Config);
        var window = Ui.Open();

        Ui.Click(window, "AUDIO");
        var boxes = window.GetVisualDescendants().OfType<ComboBox>().ToList();
        var speakers = SipService.PlaybackDevices();
        Assert.NotEmpty(speakers);
        // Both the list and its order must match SipService.PlaybackDevices.
        Assert.Equal(speakers, boxes[0].Items.Cast<string>());
        boxes[0].SelectedItem = null; // SDL's disk driver lists one device, which the tab has selected already
        boxes[0].SelectedItem = speakers[^1];
        // Lets the UI process the selection, so the choice is saved before ui.json is read.
        Ui.Pump();
        Assert.Contains($"\"speaker_name\": \"{speakers[^1]}\"", File.ReadAllText(Path.Combine(data, "ui.json")));
        Assert.True(Ui.Shows(window, "SDL"));

        // Coming back to the tab keeps the choice and leaves SIP as it is.
        var starts = Ui.Log(data).Split("SIP registering").Length;
        Ui.Click(window, "DIALER");
        Ui.Click(window, "AUDIO");
        Assert.Equal(speakers[^1], boxes[0].SelectedItem);
        Assert.Contains($"\"speaker_name\": \"{speakers[^1]}\"", File.ReadAllText(Path.Combine(data, "ui.json")));
        // Switching back to AUDIO must not restart SIP.
        Assert.Equal(starts, Ui.Log(data).Split("SIP registering").Length);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Connection_check_probes_each_target_and_copies_the_report()
    {
        Ui.NewHomeWithConfig(Config);
        var window = Ui.Open();

        Ui.Click(window, "DEVICE");
        Ui.Click(window, "CHECK PORTS AND FIREWALL");
        // The probe list appears before the probes finish, so no wait is used.
        Assert.True(Ui.Shows(window, "SIP   127.0.0.1:5060   UDP"));
        // Allows up to 60 seconds for all the probes to fail or time out.
        Assert.True(Ui.WaitFor(() => Ui.Shows(window, "required check(s) failed."), 60));
        Assert.True(Ui.Shows(window, "Name could not be resolved"));

        Ui.Click(window, "COPY REPORT FOR IT");
        // GetTextAsync is why this test is async.
        Assert.Contains("127.0.0.1:5060", await window.Clipboard!.GetTextAsync());
        Ui.Click(window, "CLOSE");
        Assert.False(Ui.Shows(window, "Connection check"));
        window.Close();
    }

    [AvaloniaFact]
    public void Language_switch_changes_the_captions_and_is_kept()
    {
        var data = Ui.NewHomeWithConfig(Config);
        var window = Ui.Open();

        Ui.Click(window, "עב");
        // The Hebrew dialer caption replaces "DIALER".
        Assert.True(Ui.Shows(window, "חיוג"));
        Assert.False(Ui.Shows(window, "DIALER"));
        Assert.Contains("\"language\": \"he\"", File.ReadAllText(Path.Combine(data, "ui.json")));
        Ui.Click(window, "EN");
        Assert.True(Ui.Shows(window, "DIALER"));
        window.Close();
    }

    [AvaloniaFact]
    public void Do_not_disturb_is_kept_and_shown_in_the_pill()
    {
        var data = Ui.NewHomeWithConfig(Config);
        var window = Ui.Open();

        // Relies on the do-not-disturb switch being the window's only ToggleSwitch.
        var dnd = window.GetVisualDescendants().OfType<ToggleSwitch>().Single();
        Ui.Click(window, dnd);
        Assert.True(dnd.IsChecked);
        Assert.True(Ui.Shows(window, "Do not disturb"));
        Assert.Contains("\"dnd\": true", File.ReadAllText(Path.Combine(data, "ui.json")));
        window.Close();
    }

    [AvaloniaFact]
    public void Address_change_re_registers_and_reports()
    {
        var data = Ui.NewHomeWithConfig(Config);
        var window = Ui.Open();
        // The first registration must be logged before the address changes; otherwise the count
        // checked below would not show a second attempt.
        Assert.True(Ui.WaitFor(() => Ui.Log(data).Contains("SIP registering")));

        // The using releases the Process handle at once, without waiting for `ip` to exit.
        using (Process.Start("ip", "addr add 127.0.0.77/8 dev lo")!) { }
        try
        {
            Assert.True(Ui.WaitFor(() => Ui.Log(data).Contains("NETWORK address changed")));
            // More than two parts means at least two "SIP registering" lines.
            Assert.True(Ui.WaitFor(() => Ui.Log(data).Split("SIP registering").Length > 2));
        }
        finally
        {
            // In finally, so the extra loopback address is removed even when an assertion fails.
            using (Process.Start("ip", "addr del 127.0.0.77/8 dev lo")!) { }
            window.Close();
        }
    }
}
