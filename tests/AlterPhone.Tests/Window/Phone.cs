using System.Reflection;
using AlterPhone.Core.Models;
using System.Windows.Forms;
using AlterPhone.UI;

namespace AlterPhone.Tests.Window;

/// <summary>
/// The phone as Program starts it: new MainForm(link, minimized) shown on an STA thread running a
/// message loop, with its data folder (XDG_CONFIG_HOME) in a temp folder. Every phone of the test
/// run shares one such thread: Mono posts all WinForms await continuations to one static control,
/// so windows on further threads would never resume theirs.
/// </summary>
sealed class Phone : IDisposable
{
    static readonly Control Ui = StartUi();

    static Control StartUi()
    {
        Control? ui = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            ui = new Control();
            ui.CreateControl();
            SynchronizationContext.SetSynchronizationContext(new UiContext(ui));
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui!;
    }

    sealed class UiContext(Control ui) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => ui.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object? state) => ui.Invoke(d, state);
        public override SynchronizationContext CreateCopy() => this;
    }

    public readonly string Home = Path.Combine(Path.GetTempPath(), "ap-window-" + Guid.NewGuid().ToString("N"));
    public MainForm Form = null!;
    readonly string? _data = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    /// <param name="setup">Edits the saved settings (and may seed history) before the window starts.</param>
    public Phone(Action<AppSettings>? setup = null, string? link = null, bool minimized = false)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        var s = new AppSettings();
        s.Updates.AutoCheck = false;   // the built-in update address is not loopback
        setup?.Invoke(s);
        s.Save();
        Ui.Invoke(() =>
        {
            Form = new MainForm(link, minimized);
            Form.Show();
        });
    }

    public T Do<T>(Func<T> f) => (T)Form.Invoke(f);
    public void Do(Action a) => Form.Invoke(a);
    /// <summary>Runs on the window's thread without waiting (for what opens a modal dialog).</summary>
    public void Post(Action a) => Form.BeginInvoke(a);

    public T Get<T>(string field, object? owner = null) =>
        (T)(owner ?? Form).GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner ?? Form)!;

    public static object? Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!.Invoke(target, args);

    public static void Click(Control c) => Call(c, "OnClick", EventArgs.Empty);

    /// <summary>An open window of type T, once it shows (a modal dialog runs its own loop).</summary>
    public T Dialog<T>() where T : Form
    {
        T? found = null;
        Until(() => (found = Do(() => Application.OpenForms.OfType<T>().FirstOrDefault())) != null);
        return found!;
    }

    public static void Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("condition not met");
            Thread.Sleep(50);
        }
    }

    /// <summary>Exit as the tray menu does: calls end, accounts unregister, the window closes.</summary>
    public bool Exit()
    {
        if (!Form.IsDisposed) Post(() => Call(Form, "Exit"));
        try { Until(() => Form.IsDisposed); return true; }
        catch (TimeoutException) { return false; }
    }

    public void Dispose()
    {
        try { Exit(); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _data);
        try { Directory.Delete(Home, true); } catch { }
    }
}

/// <summary>
/// The window tests run after the parallel ones, never beside them: Mono keeps one stack of modal
/// windows for all UI threads, so a dialog of another test would end this one's. Their calls go
/// through kamailio, started as for the SIP tests.
/// </summary>
[CollectionDefinition("Window", DisableParallelization = true)]
public class WindowCollection : ICollectionFixture<AlterPhone.Tests.Sip.KamailioFixture> { }
