using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using torsaFen;
using torsaFen.Forms;
using Xunit;

// The window, the link and the descriptions are shared by the whole program, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The stand-in autopilot and the program's window beside it, each test on its own port and hardware id.
/// </summary>
public sealed class UavSession : IDisposable
{
    /// <summary>
    /// Incremented before use, so the first session takes port 14601.
    /// </summary>
    static int lastPort = 14600;
    public readonly Process Vehicle;
    public readonly MainView View;

    public UavSession(string vehicleOptions = "")
    {
        int port = Interlocked.Increment(ref lastPort);
        string vehicle = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vehicle.exe");
        // The current tick count passed as --id gives each session its own hardware id.
        Vehicle = Process.Start(new ProcessStartInfo("mono", vehicle + " " + port + " --id " + DateTime.Now.Ticks + " " + vehicleOptions)
        {
            UseShellExecute = false,
            RedirectStandardInput = true
        });
        MainView view = null;
        var shown = new ManualResetEventSlim();
        // The window needs an STA thread with its own message loop; the constructor returns only
        // once the window has been shown, so OnUi can invoke on it.
        var ui = new Thread(() =>
        {
            view = new MainView(port);
            view.Shown += (s, e) => shown.Set();
            Application.Run(view);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        shown.Wait();
        View = view;
    }

    public T OnUi<T>(Func<T> read)
    {
        return (T)View.Invoke(read);
    }

    public string Messages
    {
        get { return OnUi(() => View.Controls.Find("DockMessages", true)[0].Text); }
    }

    public SafetyDifferencesDialog Dialog
    {
        // Only a visible dialog counts; null when none is open.
        get { return OnUi(() => Application.OpenForms.OfType<SafetyDifferencesDialog>().FirstOrDefault(d => d.Visible)); }
    }

    public static void WaitFor(Func<bool> done)
    {
        // Polls every 100 ms and fails the test after 40 s.
        DateTime end = DateTime.Now.AddSeconds(40);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Clicks the button with this text inside root.
    /// </summary>
    public void Click(Control root, string text)
    {
        OnUi(() =>
        {
            Controls(root).OfType<Button>().Single(b => b.Text == text).PerformClick();
            return 0;
        });
    }

    public static Control[] Controls(Control root)
    {
        // Depth-first, with each control after its descendants; root itself is left out.
        return root.Controls.Cast<Control>().SelectMany(c => Controls(c).Concat(new[] { c })).ToArray();
    }

    public void Dispose()
    {
        OnUi(() =>
        {
            // Copied first because closing forms changes OpenForms; the most recently opened forms
            // close first.
            foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToList())
                form.Close();
            return 0;
        });
        Vehicle.Kill();
    }
}
