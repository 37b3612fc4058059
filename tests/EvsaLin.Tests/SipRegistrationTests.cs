using Xunit;

namespace EvsaLin.Tests;

/// <summary>A SipService as the app runs it, against the stubs' Kamailio, with its log and call states kept.</summary>
internal sealed class Phone : IDisposable
{
    public readonly SipService Sip;
    public readonly List<string> Log = new();
    public readonly List<(SipCallState state, string text)> States = new();

    /// <summary>
    /// Start runs in the constructor, so registration begins as soon as the Phone exists. The
    /// password defaults to pw plus the extension, and edit runs after the defaults and before
    /// Start, so it can replace whole sections.
    /// </summary>
    public Phone(string ext, string? password = null, string transport = "udp", bool enabled = true, Action<AppConfig>? edit = null)
    {
        Sip = new SipService(line => { lock (Log) Log.Add(line); });
        // Subscribed before Start, so no state change is missed.
        Sip.CallStateChanged += (s, t) => { lock (States) States.Add((s, t)); };
        var cfg = new AppConfig
        {
            Account = new AccountInfo
            {
                Server = "127.0.0.1", Port = 5060, Transport = transport, Username = ext, Extension = ext,
                Password = password ?? "pw" + ext, Domain = "127.0.0.1", Enabled = enabled,
            },
            Registration = new RegistrationInfo { Expires = 120, Retry = 30 },
        };
        edit?.Invoke(cfg);
        Sip.Start(cfg, "", "");
    }

    public bool Logged(string text) { lock (Log) return Log.Any(l => l.Contains(text)); }
    /// <summary>
    /// A null text matches any text for that state.
    /// </summary>
    public bool Reached(SipCallState state, string? text = null) { lock (States) return States.Any(s => s.state == state && (text is null || s.text == text)); }

    /// <summary>
    /// Polls every 50 ms until the deadline, then checks once more, so a condition that turns true
    /// at the last moment still counts.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int seconds = 10)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(50))
            if (condition()) return true;
        return condition();
    }

    public Phone Registered()
    {
        // The collected log lines are the failure message.
        Assert.True(WaitFor(() => Sip.IsRegistered), string.Join("\n", Log));
        return this;
    }

    public void Dispose() => Sip.Dispose();
}

public class SipRegistrationTests
{
    [Fact]
    public async Task RegistersThenStopUnregisters()
    {
        using var app = new Phone("1001").Registered();
        Assert.Equal("Registered", app.Sip.RegistrationStatus);
        Assert.True(app.Logged("SIP OUT REGISTER") && app.Logged("SIP IN  200"));

        // Kamailio routes to the registered 1001 ...
        using var other = new Phone("1002").Registered();
        // Not awaited: the call only has to ring on 1001 to prove the server routes to it.
        _ = other.Sip.CallAsync("1001");
        Assert.True(Phone.WaitFor(() => app.Reached(SipCallState.Incoming, "1002")));
        other.Sip.Hangup();

        // ... and no longer once it stopped.
        app.Sip.Stop();
        Assert.True(Phone.WaitFor(() => app.Sip.RegistrationStatus == "Unregistered"));
        Assert.False(await other.Sip.CallAsync("1001"));
        // Once 1001 has unregistered, the caller's Failed state must read "Number not found".
        Assert.True(other.Reached(SipCallState.Failed, "Number not found"), string.Join("\n", other.Log));
    }

    [Fact]
    public void WrongPasswordFailsAndDisabledAccountSendsNothing()
    {
        using var wrong = new Phone("1001", password: "nope");
        Assert.True(Phone.WaitFor(() => wrong.Sip.RegistrationStatus == "Registration failed"), string.Join("\n", wrong.Log));
        Assert.False(wrong.Sip.IsRegistered);

        using var disabled = new Phone("1002", enabled: false);
        // A fixed one-second pause gives a disabled account time to send something, so the check
        // below can show nothing went out.
        Thread.Sleep(1000);
        Assert.Equal("Account disabled", disabled.Sip.RegistrationStatus);
        Assert.False(disabled.Logged("SIP OUT"));
    }

    [Fact]
    public void RegistersOverTcp()
    {
        using var app = new Phone("1001", transport: "tcp").Registered();
        Assert.True(app.Logged("transport=tcp") && app.Logged("SIP IN  200"));
    }
}
