/*
 * Drives MainForm's call handling end to end: the window registers as 201 on the local SIP server,
 * and a bare CallManager registered as 202 plays the other phone. Controls and private fields are
 * reached through Phone.Get, and input is delivered with Phone.Do or Phone.Call on the window's
 * thread. Each test waits on CallManager state (Live, Clients, Calls) after every action. The
 * tests cover dialing, in-call buttons and keys, recording with upload, incoming and missed calls,
 * the history badge, tray close and exit, and a start link.
 */
using System.Windows.Forms;
using AlterPhone.Core.History;
using AlterPhone.Core.Models;
using AlterPhone.Core.Sip;
using AlterPhone.UI;

namespace AlterPhone.Tests.Window;

/// <summary>
/// The window's call jobs against kamailio (tests/sip/start-kamailio.sh): the window is 201, the
/// far end the core's CallManager on 202.
/// </summary>
[Collection("Window")]
public class WindowCallTests
{
    /// <summary>
    /// Both the window's account and the far phone's account register on this port.
    /// </summary>
    const int SipPort = 5060;

    static Account Sip(string user) => new() { Username = user, Password = "pass" + user, Server = "127.0.0.1", Port = SipPort };

    /// <summary>The other phone, registered; it answers when <paramref name="answer"/> is set.</summary>
    static async Task<CallManager> Far(bool answer = false)
    {
        var far = new CallManager();
        var s = new AppSettings();
        s.Accounts.Add(Sip("202"));
        // The answer handler is attached before the settings are applied, so an incoming call
        // arriving right after registration is already answered.
        if (answer) far.IncomingCall += (c, _) => far.AnswerAsync(c);
        await far.ApplySettingsAsync(s);
        Phone.Until(() => far.Clients[0].State == RegistrationState.Registered);
        return far;
    }

    /// <summary>
    /// Builds the window with account 201 plus any extra settings, and optionally a start link. It
    /// returns only after the window's own manager reports the account Registered.
    /// </summary>
    static Phone Window(Action<AppSettings>? more = null, string? link = null)
    {
        var phone = new Phone(s => { s.Accounts.Add(Sip("201")); more?.Invoke(s); }, link);
        var manager = phone.Get<CallManager>("_manager");
        Phone.Until(() => manager.Clients[0].State == RegistrationState.Registered);
        return phone;
    }

    /// <summary>
    /// The window's current call, or null when there is none. Tests poll this to follow state
    /// changes.
    /// </summary>
    static Call? Live(Phone phone) => phone.Get<CallManager>("_manager").Calls.FirstOrDefault();

    /// <summary>
    /// Sends a shortcut through the form's ProcessCmdKey on the UI thread. The result tells whether
    /// the window handled the key.
    /// </summary>
    static bool Key(Phone phone, Keys keys) => phone.Do(() => (bool)Phone.Call(phone.Form, "ProcessCmdKey", new Message(), keys)!);

    [Fact]
    public async Task RegisteredGreenDialsHoldsRecordsHangsUpAndLogsWithUpload()
    {
        await using var far = await Far(answer: true);
        // The upload server does not answer, so the queued recording ends as Failed in the history.
        using var phone = Window(s => { s.Recording.Upload.Type = UploadType.Http; s.Recording.Upload.Url = "http://127.0.0.1:9/"; });
        var rail = phone.Get<AccountRail>("_rail");
        // A Green status on the first rail item is what the window shows once the account is
        // registered, so dialing can start.
        Phone.Until(() => phone.Do(() => phone.Get<List<RailItem>>("_items", rail)[0].Status) == Theme.P.Green);

        var dial = phone.Get<DialView>("_dial");
        var view = phone.Get<CallView>("_call");
        // The far phone auto-answers, so clicking Call with 202 reaches Connected without further
        // steps.
        phone.Do(() => { dial.Number.Text = "202"; Phone.Click(dial.CallButton); });
        Phone.Until(() => Live(phone)?.State == CallState.Connected);
        Assert.True(phone.Do(() => view.Visible));
        // The same Hold button toggles: the first click gives OnHold, the second returns the call
        // to Connected.
        phone.Do(() => Phone.Click(view.Hold));
        Phone.Until(() => Live(phone)?.State == CallState.OnHold);
        phone.Do(() => Phone.Click(view.Hold));
        Phone.Until(() => Live(phone)?.State == CallState.Connected);
        phone.Do(() => Phone.Click(view.Record));
        Assert.True(Live(phone)!.IsRecording);
        // A mic test during the call keeps the call's devices.
        var audio = phone.Get<CallManager>("_manager").Audio;
        // The audio device factory is captured before and during the settings mic test.
        // Assert.Same then shows the test did not replace the devices the call is using.
        var devices = phone.Get<Func<AlterPhone.Core.Audio.IAudioDevice>>("_factory", audio);
        // Post rather than Do: the settings dialog runs modally, so a blocking call would not
        // return until it closed.
        phone.Post(() => Phone.Click(phone.Get<FlatButton>("_settingsButton")));
        var settings = phone.Dialog<SettingsForm>();
        phone.Do(() => Phone.Call(settings, "StartMicTest"));
        var during = phone.Get<Func<AlterPhone.Core.Audio.IAudioDevice>>("_factory", audio);
        phone.Do(() => settings.Close());
        Phone.Until(() => settings.IsDisposed);
        Assert.Same(devices, during);
        phone.Do(() => Phone.Click(view.Hangup));

        var history = phone.Get<CallHistory>("_history");
        // History gets the record at hangup. Waiting for the Failed upload status means the
        // record, and the recording file it points to, are final.
        Phone.Until(() => history.Records.FirstOrDefault()?.RecordingStatus == RecordingStatus.Failed);
        var record = history.Records[0];
        Assert.Equal(("202", CallDirection.Outgoing, true), (record.Number, record.Direction, record.Answered));
        Assert.True(File.Exists(record.RecordingPath));
        Assert.True(phone.Do(() => dial.Visible));
    }

    [Fact]
    public async Task IncomingShowsTheCallerAndWindowKeysAnswerHoldRecordMuteSendDtmfAndReject()
    {
        await using var far = await Far();
        using var phone = Window();
        var incoming = phone.Get<Panel>("_incoming");
        // The far phone dials the window. Only the window's incoming panel answers, through the
        // Enter key below.
        _ = far.DialAsync(far.Clients[0].Account.Id, "201");
        Phone.Until(() => phone.Do(() => incoming.Visible));
        Assert.Equal("202", phone.Get<TextLabel>("_caller").Value);
        // The caller info line names the local extension the call came in on.
        Assert.Contains("на 201", phone.Get<TextLabel>("_callerInfo").Value);

        Assert.True(Key(phone, Keys.Enter));
        Phone.Until(() => Live(phone)?.State == CallState.Connected);
        Key(phone, Keys.Control | Keys.H);
        Assert.Equal(CallState.OnHold, Live(phone)!.State);
        Key(phone, Keys.Control | Keys.H);
        Key(phone, Keys.Control | Keys.R);
        Assert.True(Live(phone)!.IsRecording);
        Key(phone, Keys.Space);
        Assert.True(phone.Get<CallManager>("_manager").Audio.Muted);
        // Typed digits go through the form's OnKeyPress and are sent as DTMF. DtmfSent accumulates
        // them in order, so one digit reads "5".
        phone.Do(() => Phone.Call(phone.Form, "OnKeyPress", new KeyPressEventArgs('5')));
        Phone.Until(() => Live(phone)!.DtmfSent == "5");
        // A 0 held on the in-call pad is still a tone.
        var pad = phone.Get<CallView>("_call").Dtmf;
        // With the pad sized 240×320, the point (120, 280) falls on the 0 key. Holding it for 800
        // ms before release must still send a plain 0, so DtmfSent becomes "50".
        var zero = new MouseEventArgs(MouseButtons.Left, 1, 120, 280, 0);
        phone.Do(() => { pad.Size = new System.Drawing.Size(240, 320); Phone.Call(pad, "OnMouseDown", zero); });
        Thread.Sleep(800);
        phone.Do(() => Phone.Call(pad, "OnMouseUp", zero));
        Phone.Until(() => Live(phone)!.DtmfSent == "50");
        far.HangupAll();
        Phone.Until(() => Live(phone) == null);

        _ = far.DialAsync(far.Clients[0].Account.Id, "201");
        Phone.Until(() => phone.Do(() => incoming.Visible));
        // Escape on an incoming call rejects it. History still files it as Missed, but no badge is
        // raised because the call was turned down here.
        Key(phone, Keys.Escape);
        Phone.Until(() => Live(phone) == null);
        Assert.True(phone.Get<CallHistory>("_history").Records[0].Direction == CallDirection.Missed);
        Assert.False(phone.Get<Segmented>("_tabs").Badges.ContainsKey(1));   // rejected here, not missed
    }

    [Fact]
    public async Task MissedCallRaisesTheHistoryBadgeUntilTheHistoryIsOpened()
    {
        await using var far = await Far();
        using var phone = Window();
        var tabs = phone.Get<Segmented>("_tabs");
        _ = far.DialAsync(far.Clients[0].Account.Id, "201");
        Phone.Until(() => Live(phone) != null);
        // Hanging up from the far side before the window answers makes this a missed call, which
        // raises the count on tab 1 (history).
        far.HangupAll();
        Phone.Until(() => phone.Do(() => tabs.Badges.TryGetValue(1, out var n) ? n : 0) == 1);
        phone.Do(() => tabs.Selected = 1);
        // Selecting the history tab clears its badge entry entirely, rather than setting it to
        // zero.
        Assert.False(tabs.Badges.ContainsKey(1));
    }

    [Fact]
    public async Task ClosedToTrayStaysRegisteredAndExitFromTheTrayEndsCallsAndUnregisters()
    {
        await using var far = await Far(answer: true);
        using var phone = Window();
        var manager = phone.Get<CallManager>("_manager");
        // Closing the form only hides it, and the account stays registered.
        phone.Do(() => phone.Form.Close());
        Assert.False(phone.Do(() => phone.Form.Visible));
        Assert.Equal(RegistrationState.Registered, manager.Clients[0].State);
        var menu = phone.Get<NotifyIcon>("_tray").ContextMenuStrip;
        // The first tray menu item brings the window back.
        phone.Do(() => menu.Items[0].PerformClick());
        Assert.True(phone.Do(() => phone.Form.Visible));

        _ = manager.DialAsync(manager.Clients[0].Account.Id, "202");
        Phone.Until(() => far.Calls.FirstOrDefault()?.State == CallState.Connected);
        // The second tray menu item exits. Exit must succeed, end the connected call at the far
        // side and unregister the account.
        phone.Do(() => menu.Items[1].PerformClick());
        Assert.True(phone.Exit());
        Phone.Until(() => far.Calls.Count == 0);
        Assert.NotEqual(RegistrationState.Registered, manager.Clients[0].State);
    }

    [Fact]
    public async Task StartLinkIsDialledOnceTheAccountRegisters()
    {
        await using var far = await Far();
        Call? got = null;
        far.IncomingCall += (c, _) => got = c;
        // The start link is dialed only once 201 is registered. The far phone sees the call coming
        // from 201.
        using var phone = Window(link: "sip:202");
        Phone.Until(() => got != null);
        Assert.Equal("201", got!.Number);
        far.HangupAll();
    }
}
