/*
 * Exercises MainForm features through a window built the way the program starts it. These cover
 * account rail editing, redial from history, the history tab and filters, settings save, mic gain,
 * the Windows Run key, minimized start with a global hotkey, the single-instance pipe and the
 * update flow. Settings and history are seeded in the setup action before the window is built, and
 * saved settings are read back with AppSettings.Load. SaveSettings opens the settings dialog with
 * Post, because the dialog is modal and would block Do. The update test serves a manifest and
 * installer from a local HttpListener, checked first with a mismatched hash and then with the real
 * one.
 */
using System.Net;
using System.Security.Cryptography;
using AlterPhone.Core.History;
using AlterPhone.Core.Models;
using AlterPhone.Core.Sip;
using System.Threading;
using System.Windows.Forms;
using AlterPhone.UI;
using Microsoft.Win32;

namespace AlterPhone.Tests.Window;

/// <summary>The jobs MainForm adds, through the window as Program creates it.</summary>
[Collection("Window")]
public class WindowTests
{
    /// <summary>A switched-off account: it never registers.</summary>
    static readonly Action<AppSettings> Offline = s => s.Accounts.Add(new Account { Username = "101", Server = "127.0.0.1", Enabled = false });

    /// <summary>
    /// Click point for rail slot i. Slots are 58 px tall and start 8 px down, and the y-coordinate
    /// is the slot's middle: slot 0 gives y 37, slot 1 gives y 95.
    /// </summary>
    static MouseEventArgs RailSlot(int i) => new(MouseButtons.Left, 1, 36, 8 + i * 58 + 29, 0);

    [Fact]
    public void RailAddsPastedAccountsAndPicksTheOutgoingOne()
    {
        using var phone = new Phone();
        var rail = phone.Get<AccountRail>("_rail");
        // With no accounts yet, clicking slot 0 opens the add-account dialog.
        phone.Post(() => Phone.Call(rail, "OnMouseClick", RailSlot(0)));
        var dialog = phone.Dialog<AddAccountDialog>();
        phone.Do(() =>
        {
            // Two lines give two accounts. Committing both must save them, make the first one the
            // active outgoing account and start a client for each.
            phone.Get<TextBox>("_input", dialog).Text = "101:secret:127.0.0.1:9\n102:secret:127.0.0.1:9";
            Phone.Call(dialog, "Commit");
        });
        Phone.Until(() => AppSettings.Load().Accounts.Count == 2);
        var saved = AppSettings.Load();
        Assert.Equal(saved.Accounts[0].Id, saved.ActiveAccountId);
        Assert.Equal(2, phone.Do(() => phone.Get<CallManager>("_manager").Clients.Count));

        // Clicking the second slot switches the saved outgoing account to the second one.
        phone.Do(() => Phone.Call(rail, "OnMouseClick", RailSlot(1)));
        Assert.Equal(saved.Accounts[1].Id, AppSettings.Load().ActiveAccountId);
    }

    [Fact]
    public void EmptyNumberRedialsAndTheErrorShowsInTheHint()
    {
        using var phone = new Phone(s =>
        {
            Offline(s);
            // History is written in the setup action, before the window loads it, so 555 is the
            // last outgoing number.
            new CallHistory().Add(new CallRecord { Number = "555", Direction = CallDirection.Outgoing, StartedAt = DateTime.Now });
        });
        var dial = phone.Get<DialView>("_dial");
        // With an empty number, Call refills the last outgoing number. Because the account is
        // offline, the attempt fails and the error appears in the hint.
        phone.Do(() => Phone.Click(dial.CallButton));
        Phone.Until(() => phone.Do(() => dial.Hint.Value).StartsWith("Аккаунт"));
        Assert.Equal("555", phone.Do(() => dial.Number.Text));
    }

    [Fact]
    public void HistoryTabShowsTodayAndNarrowsTheList()
    {
        var other = Guid.NewGuid();
        using var phone = new Phone(s =>
        {
            var history = new CallHistory();
            history.Add(new CallRecord { Number = "201", Direction = CallDirection.Incoming, Answered = true, DurationSeconds = 30, StartedAt = DateTime.Now });
            history.Add(new CallRecord { Number = "202", Direction = CallDirection.Missed, StartedAt = DateTime.Now });
            history.Add(new CallRecord { Number = "203", Direction = CallDirection.Outgoing, AccountId = other, StartedAt = DateTime.Now.AddDays(-1) });
        });
        var view = phone.Get<HistoryView>("_historyView");
        int Rows() => phone.Do(() => phone.Get<System.Collections.ICollection>("_rows", view.List).Count);
        phone.Do(() => phone.Get<Segmented>("_tabs").Selected = 1);
        Assert.True(phone.Do(() => view.Visible));
        // The day statistics count only today's two calls. Call 203 is from yesterday.
        Assert.Equal(2, phone.Get<DayStatistics>("_stats", view.Stats).Total);
        Assert.Equal(5, Rows());   // two day headers, three calls

        CallRecord? called = null;
        // Down selects 203: yesterday's call, listed first. Once it is filtered out, Enter calls
        // nobody; nor does a double click in the scrollbar strip of a list that overflows.
        phone.Do(() => { view.List.CallBack += r => called = r; Phone.Call(view.List, "OnKeyDown", new KeyEventArgs(Keys.Down)); });
        phone.Do(() => view.Filter.Selected = 3);
        // The filter leaves 203 out, and two rows remain.
        Assert.Equal(2, Rows());
        phone.Do(() => Phone.Call(view.List, "OnKeyDown", new KeyEventArgs(Keys.Enter)));
        Assert.Null(called);
        phone.Do(() =>
        {
            // Layout is suspended so the list keeps its 60 px height while the double click lands
            // 4 px from its right edge, in the scrollbar strip.
            view.SuspendLayout();
            view.List.Height = 60;
            Phone.Call(view.List, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, view.List.Width - 4, 40, 0));
            view.ResumeLayout();
        });
        Assert.Null(called);
        phone.Do(() => { view.Filter.Selected = 0; view.Search.Text = "203"; });
        // Searching "203" leaves one day header and one call.
        Assert.Equal(2, Rows());
        // Only 203 belongs to the other account, so filtering by it again leaves one header and
        // one row.
        phone.Do(() => { view.Search.Text = ""; Phone.Call(phone.Form, "FilterAccount", new Account { Id = other }); });
        Assert.Equal(2, Rows());
    }

    /// <summary>Opens the settings with the gear button, edits the window's copy and saves it.</summary>
    static void SaveSettings(Phone phone, Action<AppSettings> edit)
    {
        phone.Post(() => Phone.Click(phone.Get<FlatButton>("_settingsButton")));
        var form = phone.Dialog<SettingsForm>();
        // The edits go into the dialog's Result copy before saving. The window's own settings
        // object stays untouched until it adopts that result.
        phone.Do(() => { edit(form.Result); Phone.Call(form, "SaveAndClose"); });
        // Checked on the window's thread: once it holds the result, the settings are applied.
        Phone.Until(() => phone.Do(() => phone.Get<AppSettings>("_settings") == form.Result));
    }

    [Fact]
    public void SettingsSaveAppliesThemeAndAlwaysOnTop()
    {
        using var phone = new Phone();
        SaveSettings(phone, s => { s.Interface.Theme = ThemeMode.Light; s.Interface.AlwaysOnTop = true; });
        Assert.False(Theme.P.Dark);
        Assert.True(phone.Do(() => phone.Form.TopMost));
        Assert.Equal(Theme.P.Background, phone.Do(() => phone.Form.BackColor));
        Assert.Equal(ThemeMode.Light, AppSettings.Load().Interface.Theme);
    }

    [Fact]
    public void MicTestWithUnsavedVolumeEndsWithTheSavedGain()
    {
        // Gain follows volume / 100. The saved 130 gives 1.3, and the unsaved 30 used during the
        // mic test gives 0.3.
        using var phone = new Phone(s => s.Audio.MicVolume = 130);
        var audio = phone.Get<CallManager>("_manager").Audio;
        phone.Post(() => Phone.Click(phone.Get<FlatButton>("_settingsButton")));
        var form = phone.Dialog<SettingsForm>();
        // The sound page shows a saved volume above 100 %. The dialog is closed before the asserts.
        phone.Do(() => Phone.Call(form, "ShowSection", SettingsSection.Audio));
        var shown = phone.Get<LevelSlider>("_micMeter", form).Value;
        phone.Do(() => { form.Result.Audio.MicVolume = 30; Phone.Call(form, "StartMicTest"); });
        var testGain = audio.MicGain;
        phone.Do(() => form.Close());
        Phone.Until(() => form.IsDisposed);
        // The slider shows the saved 130. The mic test runs at the unsaved 0.3, and closing the
        // dialog without saving restores the saved 1.3.
        Assert.Equal((130, 0.3f, 1.3f), (shown, testGain, audio.MicGain));
    }

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunKey()
    {
        using var phone = new Phone();
        string? Run() => (string?)Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("AlterPhone");
        SaveSettings(phone, s => s.Interface.StartWithWindows = true);
        // The Run value quotes the executable path and adds --minimized. Saving with the option
        // off removes the value entirely.
        Assert.EndsWith(".exe\" --minimized", Run());
        SaveSettings(phone, s => s.Interface.StartWithWindows = false);
        Assert.Null(Run());
    }

    [Fact]
    public void MinimizedStartsHiddenAndAGlobalHotkeyShowsTheWindow()
    {
        using var phone = new Phone(minimized: true);
        Assert.False(phone.Do(() => phone.Form.Visible));
        var show = Array.FindIndex(AlterPhone.Platform.GlobalHotkeys.Map, m => m.Action == AlterPhone.Platform.HotkeyAction.ShowWindow);
        phone.Do(() =>
        {
            // The message carries the ShowWindow entry's index in GlobalHotkeys.Map as its wParam,
            // and is delivered through WndProc as a registered hotkey would be.
            var m = Message.Create(phone.Form.Handle, 0x0312, (IntPtr)show, IntPtr.Zero);
            Phone.Call(phone.Form, "WndProc", m);
        });
        Assert.True(phone.Do(() => phone.Form.Visible));
    }

    [Fact]
    public void PipeLineRaisesTheWindowOrDialsTheLink()
    {
        using var phone = new Phone(Offline, minimized: true);
        var program = typeof(MainForm).Assembly.GetType("AlterPhone.Program")!;
        void Send(string line) => program.GetMethod("ForwardToRunningInstance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [line]);
        // Program's private pipe server is started against this form, and ForwardToRunningInstance
        // acts as a second instance sending one line.
        program.GetMethod("StartPipeServer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [phone.Form]);
        // An empty line only raises the hidden window. A sip: link is placed in the dial field.
        Send("");
        Phone.Until(() => phone.Do(() => phone.Form.Visible));
        Send("sip:102");
        var dial = phone.Get<DialView>("_dial");
        Phone.Until(() => phone.Do(() => dial.Number.Text) == "sip:102");
    }

    [Fact]
    public async Task UpdateFoundIsOfferedAWrongHashRefusedAndTheRightInstallerHandedBack()
    {
        var installer = new byte[] { 1, 2, 3, 4, 5 };
        // The manifest starts with a fixed hash that differs from the installer's digest. The
        // server lambda captures sha, so after it is reassigned below, later manifest requests
        // carry the real digest.
        var sha = new string('0', 64);
        // Binding to port 0 makes the system pick a free port, which is released and then used for
        // the HTTP listener.
        var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(() =>
        {
            while (server.IsListening)
            {
                var c = server.GetContext();
                // Paths ending in .json get the manifest naming version 9.0.0 and setup.exe. Every
                // other path gets the installer bytes.
                var body = c.Request.Url.AbsolutePath.EndsWith(".json")
                    ? System.Text.Encoding.UTF8.GetBytes($"{{\"version\":\"9.0.0\",\"url\":\"setup.exe\",\"sha256\":\"{sha}\"}}")
                    : installer;
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("ALTERPHONE_UPDATE_URL", $"http://127.0.0.1:{port}/latest.json");
        // Mono cannot start the downloaded installer; the window reports that on its thread.
        ThreadExceptionEventHandler ignore = (_, _) => { };
        Application.ThreadException += ignore;
        try
        {
            // Automatic checking on start finds the update and opens UpdateDialog. The first
            // install must be refused on the checksum.
            using var phone = new Phone(s => s.Updates.AutoCheck = true);
            var dialog = phone.Dialog<UpdateDialog>();
            await phone.Do(() => dialog.InstallAsync());
            Assert.Contains("Контрольная сумма", phone.Get<TextLabel>("_status", dialog).Value);
            phone.Do(() => dialog.Close());
            var saved = AppSettings.Load().Updates;
            // The check is recorded: a last-check time and a 32-character install id are saved.
            Assert.NotNull(saved.LastCheck);
            Assert.Equal(32, saved.InstallId.Length);

            // Lowercase hex SHA-256 of the installer, the same form the manifest uses.
            sha = BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", "").ToLowerInvariant();
            phone.Post(() => Phone.Call(phone.Form, "CheckUpdatesAsync"));
            UpdateDialog? again = null;
            Phone.Until(() => (again = phone.Do(() => Application.OpenForms.OfType<UpdateDialog>().FirstOrDefault())) != null);
            await phone.Do(() => again!.InstallAsync());
            // With a matching hash the installer is downloaded. Exit must succeed, and the form
            // keeps the downloaded file's path in _installer.
            Assert.True(phone.Exit());
            var path = phone.Get<string>("_installer");
            Assert.Equal(installer, File.ReadAllBytes(path));
            File.Delete(path);
        }
        finally
        {
            // The handler, environment variable and listener are restored even when an assert
            // fails, so later tests do not inherit them.
            Application.ThreadException -= ignore;
            Environment.SetEnvironmentVariable("ALTERPHONE_UPDATE_URL", null);
            server.Stop();
        }
    }
}
