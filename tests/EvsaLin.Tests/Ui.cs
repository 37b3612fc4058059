using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace EvsaLin.Tests;

/// <summary>Drives MainWindow as a person would: a fresh data folder, clicks on what is shown, waits.</summary>
public static class Ui
{
    /// <summary>A fresh $HOME (the window keeps its data under it), optionally holding a stored config.</summary>
    public static string NewHome()
    {
        var home = Directory.CreateTempSubdirectory("evsalin-home-").FullName;
        // The window finds its data folder through HOME, so each test gets its own.
        Environment.SetEnvironmentVariable("HOME", home);
        // The returned folder is not created here; NewHomeWithConfig creates it.
        return Path.Combine(home, "Library", "Application Support", "EvsaLin");
    }

    /// <summary>A config as activation stores it, for a fresh data folder.</summary>
    public static string NewHomeWithConfig(string json)
    {
        var data = NewHome();
        Directory.CreateDirectory(data);
        // Stored with SecureStore, so the window reads it the same way it reads a stored config.
        SecureStore.Save(Path.Combine(data, "config.dat"), json);
        return data;
    }

    public static string Log(string data) =>
        File.Exists(Path.Combine(data, "garretix.log")) ? File.ReadAllText(Path.Combine(data, "garretix.log")) : "";

    public static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        Pump();
        return window;
    }

    public static void Pump()
    {
        // Runs queued work, renders one frame so layout and bounds are current, then runs what
        // that frame queued.
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Keeps the UI thread running until the condition holds.</summary>
    public static bool WaitFor(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            Pump();
            if (condition()) return true;
            Thread.Sleep(50);
        }
        return condition();
    }

    public static IEnumerable<TextBlock> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible);

    public static bool Shows(Visual root, string text) =>
        Texts(root).Any(t => t.Text?.Contains(text, StringComparison.Ordinal) == true);

    /// <summary>Clicks the centre of the visible text, as the mouse would.</summary>
    public static void Click(Window window, string text) => Click(window, Texts(window).Last(t => t.Text == text));

    public static void Click(Window window, Visual target)
    {
        // The target must be in the window's visual tree, or TranslatePoint returns null.
        var centre = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Pump();
    }

    public static void Type(Window window, TextBox box, string text, bool enter = false)
    {
        box.Focus();
        // Lets focus settle before typing so the text reaches the box.
        Pump();
        window.KeyTextInput(text);
        if (enter) window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Pump();
    }
}
