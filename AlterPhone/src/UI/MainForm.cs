/*
 * Hosts the phone: it builds the window, owns the CallManager, history, upload queue, update
 * service and ringer, and turns their events into what is shown. Manager events can arrive off the
 * UI thread, so handlers go through this.UI before touching controls. SyncCalls and ShowContent
 * recompute the visible view from the tab, the ringing call, the focused call and _padWhileCall,
 * and do not follow a stored screen state. Closing runs in two passes: the first cancels, hides
 * and awaits the manager's shutdown, and the second, gated by _stopped, really closes. Updates
 * found during a call wait until the last call ends.
 */
using System.Diagnostics;
using AlterPhone.Core.History;
using AlterPhone.Core.Models;
using AlterPhone.Core.Recording;
using AlterPhone.Core.Sip;
using AlterPhone.Core.Updates;
using AlterPhone.Platform;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace AlterPhone.UI;

/// <summary>
/// The main window: the Dial and History tabs, the call screen, the incoming call and the accounts on the right.
/// Holds the phone's core (CallManager, history, upload queue, updates) and the tray icon.
/// </summary>
public sealed class MainForm : ThemedForm
{
    /// <summary>
    /// HKCU Run key read by Windows at logon; SetStartup adds or removes the "AlterPhone" value
    /// here.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Message Windows posts when a hotkey registered through RegisterHotKey is pressed; WndProc
    /// matches it and reads the id from WParam.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;

    /// <summary>
    /// Not readonly: OpenSettings swaps in the dialog's result object. Code that must see later
    /// changes reads the field and never keeps its own copy.
    /// </summary>
    private AppSettings _settings;
    private readonly CallManager _manager = new();
    private readonly CallHistory _history = new();
    /// <summary>
    /// Assigned in the constructor rather than inline, because a field initializer cannot refer to
    /// the instance field _settings.
    /// </summary>
    private readonly UploadQueue _uploads;
    private readonly UpdateService _updates = new();
    private readonly RingPlayer _ring = new();

    /// <summary>
    /// A fixed 72-px strip docked right that hosts the account rail; BorderLeft separates it from
    /// the content.
    /// </summary>
    private readonly ThemedPanel _side = new() { Fill = Fill.Surface, Dock = DockStyle.Right, Width = 72, BorderLeft = true };
    private readonly AccountRail _rail = new() { Dock = DockStyle.Fill };
    private readonly ThemedPanel _top = new() { Fill = Fill.Background, Dock = DockStyle.Top, Height = 54 };
    private readonly Segmented _tabs = new();
    private readonly FlatButton _settingsButton = new() { Glyph = Glyph.Settings, Style = ButtonStyle.Ghost, Size = new Size(36, 36) };
    private readonly ThemedPanel _content = new() { Fill = Fill.Background, Dock = DockStyle.Fill };
    private readonly DialView _dial = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Views start hidden; ShowContent picks which one is visible, and SyncCalls calls it from the
    /// constructor.
    /// </summary>
    private readonly CallView _call = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly HistoryView _historyView = new() { Dock = DockStyle.Fill, Visible = false };

    // Incoming call: who is calling, on which account, and the answer buttons.
    private readonly ThemedPanel _incoming = new() { Fill = Fill.Background, Dock = DockStyle.Fill, Visible = false };
    private readonly TextLabel _incomingTitle = new() { Value = "Входящий вызов", Tone = p => p.Muted, Align = StringAlignment.Center, Height = 22 };
    private readonly TextLabel _caller = new() { FontSize = 18f, FontStyle = FontStyle.Bold, Align = StringAlignment.Center, Height = 36 };
    private readonly TextLabel _callerInfo = new() { Tone = p => p.Muted, Align = StringAlignment.Center, Height = 22 };
    /// <summary>
    /// Tint is a lambda, so Theme.P is read when it runs and the colour follows a theme change.
    /// </summary>
    private readonly FlatButton _answer = new() { Glyph = Glyph.Phone, Style = ButtonStyle.Solid, Height = 44, Radius = 22, Tint = () => Theme.P.Green };
    /// <summary>
    /// Only shown when another live call exists; SyncCalls sets Visible and LayoutIncoming skips it
    /// when hidden.
    /// </summary>
    private readonly FlatButton _endAnswer = new() { Caption = "Завершить и ответить", Glyph = Glyph.PhoneOff, Style = ButtonStyle.Soft, Height = 40, Radius = 20 };
    private readonly FlatButton _reject = new() { Caption = "Отклонить", Glyph = Glyph.PhoneOff, Style = ButtonStyle.Solid, Height = 44, Radius = 22, Tint = () => Theme.P.Red };

    /// <summary>
    /// Visible for the whole life of the window, so the app stays reachable while the window is
    /// hidden in the tray.
    /// </summary>
    private readonly NotifyIcon _tray = new() { Text = "AlterPhone" };
    private readonly ToolTip _tip = new();
    /// <summary>Every second: the talk timer on the call screen.</summary>
    private readonly Timer _clock = new() { Interval = 1000 };
    /// <summary>Automatic update check every 6 hours.</summary>
    private readonly Timer _updateTimer = new() { Interval = 6 * 60 * 60 * 1000 };

    /// <summary>
    /// Consumed once by SetVisibleCore, which then clears it so later Show calls work normally.
    /// </summary>
    private bool _startHidden;
    /// <summary>Link from the first start's command line: dialled once the main account registers.</summary>
    private string? _pendingLink;
    /// <summary>Dial is open during a call («Ещё вызов»); «Вернуться к разговору» clears it.</summary>
    private bool _padWhileCall;
    /// <summary>
    /// Missed calls since the history tab was last opened; shown as badge 1 on _tabs and reset to 0
    /// when that tab is selected.
    /// </summary>
    private int _missed;
    /// <summary>
    /// Null means every account; otherwise BindHistory keeps only records with this AccountId.
    /// </summary>
    private Guid? _accountFilter;
    /// <summary>
    /// Set by CheckUpdatesAsync and cleared only when the user skips the version; it is also handed
    /// to SettingsForm.
    /// </summary>
    private UpdateManifest? _pendingUpdate;
    /// <summary>
    /// True when an update was found during a call; SyncCalls clears it and shows the offer once
    /// the call list is empty.
    /// </summary>
    private bool _offerAfterCall;
    /// <summary>
    /// Installer path chosen in SettingsForm or UpdateDialog; it is started only in
    /// OnHandleDestroyed, after full shutdown.
    /// </summary>
    private string? _installer;
    /// <summary>
    /// _exit marks a real exit (tray menu or update) that bypasses close-to-tray; _stopping blocks
    /// a second shutdown while DisposeAsync runs; _stopped lets the final Close pass.
    /// </summary>
    private bool _exit, _stopping, _stopped;

    public MainForm(string? link, bool minimized)
    {
        // Secrets.Protector is already set by Program, so passwords load decrypted.
        _settings = AppSettings.Load();
        // The lambda reads the field, so the queue follows settings replaced later.
        _uploads = new UploadQueue(() => _settings.Recording.Upload);
        _pendingLink = link;
        // The --minimized flag always hides the window. StartMinimized hides it only when no link
        // was passed, so a start with a number to dial opens the window.
        _startHidden = minimized || (_settings.Interface.StartMinimized && link == null);

        Text = "AlterPhone";
        ClientSize = new Size(520, 720);
        MinimumSize = new Size(440, 620);
        StartPosition = FormStartPosition.CenterScreen;
        // Lets the form see key presses before the focused child, so OnKeyPress can route digits
        // to the dial pad or DTMF.
        KeyPreview = true;

        // Tab index 0 is the dial pad and 1 the history; ShowContent, BindHistory and the badge
        // code depend on these positions.
        _tabs.Items.AddRange(["Набор", "История"]);
        _top.Controls.Add(_tabs);
        _top.Controls.Add(_settingsButton);
        _top.Resize += (_, _) =>
        {
            // The tabs stop 56 px short of the right edge to leave room for the settings button:
            // at a width of 448 they span 16–392 and the button sits at x 400.
            _tabs.SetBounds(16, 10, _top.Width - 16 - 56, 34);
            _settingsButton.Location = new Point(_top.Width - 48, 9);
        };
        _tip.SetToolTip(_settingsButton, "Настройки");
        _side.Controls.Add(_rail);
        _incoming.Controls.AddRange([_incomingTitle, _caller, _callerInfo, _answer, _endAnswer, _reject]);
        // Layout runs on every resize and on PerformLayout from SyncCalls, so the buttons re-stack
        // when _endAnswer appears or disappears.
        _incoming.Layout += (_, _) => LayoutIncoming();
        _content.Controls.AddRange([_dial, _call, _historyView, _incoming]);

        // Order matters: WinForms docks from the end of the collection, so the rail takes the full height on the right.
        Controls.Add(_content);
        Controls.Add(_top);
        Controls.Add(_side);

        // Falls back to the system application icon when AppIcon.Value is null.
        _tray.Icon = AppIcon.Value ?? SystemIcons.Application;
        var trayMenu = Menus.Create();
        trayMenu.Item("Открыть AlterPhone", Glyph.Phone, ShowWindow);
        trayMenu.Item("Выход", Glyph.Close, Exit);
        _tray.ContextMenuStrip = trayMenu;
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.Visible = true;

        // Handlers are attached before ApplySettings starts registration, so early AccountsChanged
        // and CallsChanged events are not missed.
        WireWindow();
        WireCalls();
        WireHistory();

        // The handle is made now, so a window started hidden in the tray still gets calls, pipe
        // messages and hotkeys.
        CreateHandle();
        ApplySettings();
        BindHistory();
        SyncCalls();
        AnnounceVersion();
        // The talk timer is rebound only while calls exist; with no calls each tick does nothing.
        _clock.Tick += (_, _) => { if (_manager.Calls.Count > 0) BindCall(); };
        _clock.Start();
        // The returned task is discarded; CheckUpdatesAsync itself catches failures of the check.
        _updateTimer.Tick += (_, _) => _ = CheckUpdatesAsync();
        _updateTimer.Start();
        // One check at startup; later ones come from _updateTimer.
        _ = CheckUpdatesAsync();
    }

    /// <summary>A line from a second start (Program's pipe): empty raises the window, a link is dialled.</summary>
    public void HandleExternalDial(string message)
    {
        ShowWindow();
        // Whitespace-only messages only raise the window; anything else is trimmed and handed to
        // Dial.
        if (message.Trim().Length > 0) Dial(message.Trim());
    }

    // ------------------------------------------------------------- окно

    private void WireWindow()
    {
        _tabs.SelectedChanged += (_, _) =>
        {
            // Opening the history clears the missed-call count.
            if (_tabs.Selected == 1) { _missed = 0; _tabs.Badges.Remove(1); }
            ShowContent();
        };
        // Opens on the accounts section with no account preselected.
        _settingsButton.Click += (_, _) => OpenSettings(SettingsSection.Accounts, null);

        _rail.AccountClicked += id =>
        {
            // The clicked account becomes the one used for outgoing calls, and the choice is saved
            // at once.
            _settings.ActiveAccountId = id;
            _settings.Save();
            RefreshRail();
            ShowAccountHint();
        };
        _rail.AccountMenu += (id, point) =>
        {
            var account = _settings.Accounts.FirstOrDefault(a => a.Id == id);
            // The account may already have been removed from settings; in that case no menu is
            // shown.
            if (account is null) return;
            var menu = Menus.Create();
            menu.Item("Настройки аккаунта", Glyph.Settings, () => OpenSettings(SettingsSection.Accounts, id));
            menu.Item("Переподключить", Glyph.Refresh, () => _ = _manager.ReconnectAsync(id), account.Enabled);
            menu.Item(account.Enabled ? "Выключить" : "Включить", Glyph.Bolt, () =>
            {
                // Toggles the account object inside _settings in place, then saves and re-applies
                // so the manager registers or drops it.
                account.Enabled = !account.Enabled;
                _settings.Save();
                ApplySettings();
            });
            menu.Show(_rail, point);
        };
        _rail.AddClicked += () =>
        {
            using var dialog = new AddAccountDialog(_settings);
            // Cancelling leaves the settings untouched; only OK merges the new accounts in.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            SettingsForm.MergeAccounts(_settings, dialog.Result);
            _settings.Save();
            ApplySettings();
        };
    }

    private void ShowWindow()
    {
        Show();
        // Show alone leaves a minimized window minimized, so its state is restored before Activate
        // brings it forward.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void Exit()
    {
        // Set before Close so OnFormClosing skips the close-to-tray branch and shuts the phone
        // down.
        _exit = true;
        Close();
    }

    /// <summary>Start in the tray: the window is not shown on the first Show from Application.Run.</summary>
    protected override void SetVisibleCore(bool value)
    {
        if (_startHidden && value)
        {
            // Only the first request to show is turned into hide; the flag is cleared so
            // ShowWindow works later.
            _startHidden = false;
            value = false;
        }
        base.SetVisibleCore(value);
    }

    /// <summary>
    /// async void because WinForms cannot await this handler; the handler returns at the first
    /// await, so e.Cancel must be set before it.
    /// </summary>
    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // The second pass, after the calls ended and the accounts unregistered, lets the window close.
        if (_stopped) return;
        // Every pass but the last is cancelled; the window closes only through the Close call in
        // the finally block below.
        e.Cancel = true;
        // With CloseToTray the close button only hides the window: the phone stays online.
        if (!_exit && e.CloseReason == CloseReason.UserClosing && _settings.Interface.CloseToTray)
        {
            Hide();
            return;
        }
        // A repeated close while DisposeAsync is still running stays cancelled and does nothing
        // more.
        if (_stopping) return;
        _stopping = true;
        // Hidden before the await, so the user sees the window go while calls end and accounts
        // unregister.
        Hide();
        try { await _manager.DisposeAsync(); }
        finally
        {
            // Set in finally, so the window still closes if DisposeAsync throws; the re-entered
            // OnFormClosing then returns early without cancelling.
            _stopped = true;
            Close();
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Disposed here, not hidden: on Mono a balloon still open otherwise keeps the loop from ending.
        _tray.Dispose();
        // Stops the ringer in case a call was still ringing at shutdown.
        _ring.Stop();
        _uploads.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        base.OnHandleDestroyed(e);
        // The update installer starts once the window is closed and the phone has disconnected.
        if (_stopped && _installer != null) Process.Start(new ProcessStartInfo { FileName = _installer, UseShellExecute = true });
    }

    protected override void Dispose(bool disposing)
    {
        // Only managed objects are released here; the tray icon and upload queue are already
        // disposed in OnFormClosed.
        if (disposing)
        {
            _tip.Dispose();
            _clock.Dispose();
            _updateTimer.Dispose();
            _ring.Dispose();
        }
        base.Dispose(disposing);
    }

    // ------------------------------------------------------------- настройки

    /// <summary>Theme, always on top, devices, startup, hotkeys and account registration.</summary>
    private void ApplySettings()
    {
        // The theme is applied first, so RefreshRail below reads the new palette through Theme.P.
        Theme.Apply(_settings.Interface.Theme);
        TopMost = _settings.Interface.AlwaysOnTop;
        UseSavedDevices();
        SetStartup(_settings.Interface.StartWithWindows);
        RegisterHotkeys();
        RefreshRail();
        ShowAccountHint();
        // Registration runs in the background; its results come back through AccountsChanged,
        // which refreshes the rail.
        _ = _manager.ApplySettingsAsync(_settings);
    }

    private void UseSavedDevices()
    {
        // The device names are copied into locals, so the factory keeps the devices saved at this
        // moment even if _settings is replaced later.
        var (input, output) = (_settings.Audio.InputDevice, _settings.Audio.OutputDevice);
        // Also called when the settings dialog's mic test stops, which puts the saved devices back
        // in the factory.
        _manager.Audio.SetDeviceFactory(() => new NAudioDevice(input, output));
    }

    /// <summary>Start with Windows: the current user's Run key, minimized to the tray.</summary>
    private static void SetStartup(bool on)
    {
        // CreateSubKey opens the key or creates it if absent.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so a folder with spaces still parses; --minimized starts the app
        // hidden in the tray.
        if (on) key.SetValue("AlterPhone", $"\"{Application.ExecutablePath}\" --minimized");
        else key.DeleteValue("AlterPhone", false);
    }

    private void OpenSettings(SettingsSection section, Guid? account)
    {
        // The form receives the live manager and queue, with the pending update and the section or
        // account to open.
        using var form = new SettingsForm(_settings, _manager, _uploads, _updates, _pendingUpdate, section, account);
        form.MicTestStopped += UseSavedDevices;
        if (form.ShowDialog(this) != DialogResult.OK) return;
        // The dialog's result replaces the whole settings object; any earlier reference to the old
        // object no longer sees changes.
        _settings = form.Result;
        _settings.Save();
        ApplySettings();
        // Rebinds the history, since account titles and colours used by the list may have changed.
        BindHistory();
        if (form.InstallerToRun is { } installer)
        {
            _installer = installer;
            // Starts a full shutdown; the installer runs from OnHandleDestroyed once the phone is
            // disconnected.
            Exit();
        }
    }

    // ------------------------------------------------------------- аккаунты

    private void RefreshRail()
    {
        var p = Theme.P;
        var calls = _manager.Calls;
        var items = _settings.Accounts.Select(a =>
        {
            var client = _manager.Client(a.Id);
            // A disabled account shows grey "выключен" whatever its client reports; an enabled
            // account with no client yet falls through to Muted and "не подключён"; Failed shows
            // the client's own status text in red.
            var (status, text) = !a.Enabled ? (p.Faint, "выключен") : client?.State switch
            {
                RegistrationState.Registered => (p.Green, "в сети"),
                RegistrationState.Connecting => (p.Amber, "подключается…"),
                RegistrationState.Failed => (p.Red, client.StatusText),
                _ => (p.Muted, client?.StatusText ?? "не подключён"),
            };
            // Initials come from the label, or from the username when the label is blank; the last
            // argument marks accounts with a current call.
            return new RailItem(a.Id, Avatar.InitialsOf(string.IsNullOrWhiteSpace(a.Label) ? a.Username : a.Label),
                Theme.AccountColor(a.ColorIndex), status, $"{a.Title} — {text}", calls.Any(c => c.Account.Id == a.Id));
        }).ToList();
        _rail.SetItems(items, _settings.ActiveAccount?.Id);

        // The first start's link waits for the main account to register.
        if (_pendingLink != null && _settings.ActiveAccount is { } main && _manager.Client(main.Id)?.State == RegistrationState.Registered)
        {
            var link = _pendingLink;
            // Cleared before Dial, because dialling leads back here through CallsChanged,
            // SyncCalls and RefreshRail and would otherwise dial the link twice.
            _pendingLink = null;
            Dial(link);
        }
    }

    /// <summary>The account for outgoing calls, in the hint under the number (a dial error replaces it until the next dial).</summary>
    private void ShowAccountHint()
    {
        _dial.Hint.Tone = p => p.Muted;
        // Resets the muted tone as well, so this also clears an error left by ShowError.
        _dial.Hint.Value = _settings.ActiveAccount is { } active ? "Исходящие через " + active.Title : "Добавьте аккаунт кнопкой «+» справа";
    }

    // ------------------------------------------------------------- вызовы

    private void WireCalls()
    {
        // These events can fire off the UI thread, so handlers go through this.UI before touching
        // controls.
        _manager.AccountsChanged += () => this.UI(RefreshRail);
        _manager.CallsChanged += () => this.UI(SyncCalls);
        _manager.IncomingCall += (call, waiting) => this.UI(() =>
        {
            // Ring only for the first call; a second one is heard as the call-waiting beep in the headset.
            if (!waiting) _ring.Start(_settings.Audio.RingDevice, _settings.Audio.RingVolume);
            // Switches to tab 0 so ShowContent, which hides everything else on the history tab,
            // can show the incoming panel.
            _tabs.Selected = 0;
            ShowWindow();
            SyncCalls();
        });
        // Not wrapped in this.UI: OnCallFinished does thread-safe work first and marshals only the
        // notification.
        _manager.CallFinished += OnCallFinished;
        _uploads.StatusChanged += (id, status, text) => _history.Update(id, r =>
        {
            r.RecordingStatus = status;
            // The text is stored as the location only on Uploaded; for other statuses it is
            // ignored.
            if (status == RecordingStatus.Uploaded) r.RecordingLocation = text;
        });

        _dial.CallRequested += () => Dial(_dial.Number.Text);
        _dial.BackToCall.Click += (_, _) => { _padWhileCall = false; ShowContent(); };

        _call.Mute.Click += (_, _) => _manager.ToggleMute();
        _call.Hold.Click += (_, _) => { if (FocusCall is { } c) _manager.ToggleHold(c); };
        _call.Record.Click += (_, _) => { if (FocusCall is { } c) _manager.ToggleRecording(c); };
        _call.Hangup.Click += (_, _) => { if (FocusCall is { } c) _manager.Hangup(c); };
        // Shows the dial pad over the live call; ShowContent keeps the call screen hidden while
        // _padWhileCall is true.
        _call.AddCall.Click += (_, _) => { _padWhileCall = true; ShowContent(); _dial.Number.Focus(); };
        _call.TransferRequested += (c, target) => _ = _manager.TransferAsync(c, target);
        _call.DtmfPressed += key => _ = _manager.SendDtmfAsync(key);
        _call.ResumeRequested += c => _manager.Resume(c);
        _call.HangupRequested += c => _manager.Hangup(c);

        // Plain answer puts any current call on hold; _endAnswer below hangs it up instead.
        _answer.Click += (_, _) => { if (_manager.RingingIncoming is { } c) _ = _manager.AnswerAsync(c, WaitingAction.HoldCurrent); };
        _endAnswer.Click += (_, _) => { if (_manager.RingingIncoming is { } c) _ = _manager.AnswerAsync(c, WaitingAction.HangupCurrent); };
        _reject.Click += (_, _) => { if (_manager.RingingIncoming is { } c) _manager.Reject(c); };
    }

    /// <summary>The call for the call screen: the audible one, else the first that isn't incoming (for example, on hold).</summary>
    private Call? FocusCall => _manager.ActiveCall ?? _manager.Calls.FirstOrDefault(c => c.State != CallState.Incoming);

    private async void Dial(string number)
    {
        // An empty number with RedialOnEmptyCall set takes the number of the first outgoing record
        // in the history; if there is none it stays empty and the next check returns.
        if (number.Trim().Length == 0 && _settings.Behavior.RedialOnEmptyCall)
            number = _history.Records.FirstOrDefault(r => r.Direction == CallDirection.Outgoing)?.Number ?? "";
        if (number.Trim().Length == 0) return;
        // Switches to the dial tab first, so the hint with any error below is visible.
        _tabs.Selected = 0;
        if (_settings.ActiveAccount is not { } account)
        {
            ShowError("Сначала добавьте аккаунт");
            return;
        }
        // Cleared so the call screen replaces the pad once the new call appears.
        _padWhileCall = false;
        _dial.Number.Text = number;
        // Clears a previous error before the new attempt.
        ShowAccountHint();
        try
        {
            var call = await _manager.DialAsync(account.Id, number);
            // A call that comes back already ended and never answered failed to connect; its
            // EndReason goes into the hint.
            if (call is { State: CallState.Ended, Answered: false }) ShowError(call.EndReason);
        }
        catch (Exception ex)
        {
            // Any exception from dialling is shown in the hint rather than escaping this async
            // void method.
            ShowError(ex.Message);
        }
    }

    private void ShowError(string text)
    {
        _dial.Hint.Tone = p => p.Red;
        _dial.Hint.Value = text;
    }

    private void SyncCalls()
    {
        var incoming = _manager.RingingIncoming;
        // No ringing call means the ringer is stopped, whether it was answered, rejected or ended
        // by the caller.
        if (incoming is null) _ring.Stop();
        else
        {
            // Another live call means this is call waiting, which changes the answer button and
            // shows _endAnswer.
            var waiting = _manager.Calls.Any(c => c != incoming && c.IsLive);
            _caller.Value = incoming.DisplayName;
            // The number is shown only when it differs from the display name: a caller shown as
            // its own number gives just "на " and the account title.
            _callerInfo.Value = (incoming.DisplayName == incoming.Number ? "" : incoming.Number + " · ") + "на " + incoming.Account.Title;
            _answer.Caption = waiting ? "Удержать и ответить" : "Ответить";
            _endAnswer.Visible = waiting;
            // Re-runs LayoutIncoming, since _endAnswer visibility may have changed.
            _incoming.PerformLayout();
        }
        if (_manager.Calls.Count == 0)
        {
            // With no calls left there is no call to return to, so the pad-over-call mode ends.
            _padWhileCall = false;
            if (_offerAfterCall)
            {
                _offerAfterCall = false;
                // BeginInvoke defers the modal update dialog until this CallsChanged handler has
                // returned.
                BeginInvoke(OfferUpdate);
            }
        }
        BindCall();
        ShowContent();
        RefreshRail();
    }

    private void BindCall() => _call.Bind(FocusCall, _manager.Calls, _manager.Audio.Muted);

    private void ShowContent()
    {
        var history = _tabs.Selected == 1;
        var ringing = _manager.RingingIncoming != null;
        var inCall = FocusCall != null;
        // The history tab wins over everything; then a ringing call; then the call screen unless
        // the pad is open over it; the dial pad otherwise. For example, in a call with
        // _padWhileCall set, the dial pad shows with BackToCall.
        _incoming.Visible = !history && ringing;
        _call.Visible = !history && !ringing && inCall && !_padWhileCall;
        _dial.Visible = !history && !ringing && !_call.Visible;
        _historyView.Visible = history;
        // Layout is redone only when BackToCall visibility actually changes.
        if (_dial.BackToCall.Visible != inCall)
        {
            _dial.BackToCall.Visible = inCall;
            _dial.PerformLayout();
        }
    }

    private void LayoutIncoming()
    {
        // Labels start about 180 px above the middle: at a height of 720 y starts at 180, and on
        // short panels it never goes above 24.
        int w = _incoming.Width, x = 24, y = Math.Max(24, _incoming.Height / 2 - 180);
        foreach (var label in new[] { _incomingTitle, _caller, _callerInfo })
        {
            label.SetBounds(x, y, w - x * 2, label.Height);
            y += label.Height + 6;
        }
        y += 40;
        // Buttons are at most 260 px wide and centred: at a width of 448, bw is 260 and bx is 94;
        // at 200, bw is 152 and bx is 24.
        int bw = Math.Min(260, w - x * 2), bx = (w - bw) / 2;
        foreach (var button in new[] { _answer, _endAnswer, _reject })
        {
            // Hidden buttons take no space, so the reject button moves up when _endAnswer is
            // hidden.
            if (!button.Visible) continue;
            button.SetBounds(bx, y, bw, button.Height);
            y += button.Height + 12;
        }
    }

    private void OnCallFinished(Call call)
    {
        // Arrives on the SIP thread: history and queue are thread-safe, the window goes through the UI thread.
        var record = call.ToRecord();
        _history.Add(record);
        // A recording is queued only when a file was produced and an upload target is configured.
        if (record.RecordingPath.Length > 0 && _settings.Recording.Upload.Type != UploadType.None)
        {
            _uploads.Enqueue(record.RecordingPath, new RecordingMeta(record.Id, call.Account.Username, call.IsIncoming ? "in" : "out",
                call.Number, record.Name, call.StartedAt, record.DurationSeconds, record.Codec));
        }
        // Calls the user rejected do not count as missed for notifications, even though they are
        // recorded as missed.
        if (record.Direction == CallDirection.Missed && !call.Rejected && _settings.Interface.MissedCallNotifications)
        {
            this.UI(() =>
            {
                // The user is already looking at the history, so no badge and no balloon are
                // shown.
                if (Visible && _tabs.Selected == 1) return;
                _tabs.Badges[1] = ++_missed;
                _tabs.Invalidate();
                _tray.ShowBalloonTip(5000, "Пропущенный вызов", $"{call.DisplayName} · на {call.Account.Title}", ToolTipIcon.Info);
            });
        }
    }

    // ------------------------------------------------------------- история

    private void WireHistory()
    {
        var view = _historyView;
        _history.Changed += () => this.UI(BindHistory);
        view.Filter.SelectedChanged += (_, _) => BindHistory();
        view.Search.Box.TextChanged += (_, _) => BindHistory();
        // Uses the account's current title and colour; for a deleted account the title stored in
        // the record is used, with the muted colour.
        view.List.AccountOf = r => _settings.Accounts.FirstOrDefault(a => a.Id == r.AccountId) is { } a
            ? (a.Title, Theme.AccountColor(a.ColorIndex))
            : (r.AccountTitle, Theme.P.Muted);
        view.List.CallBack += r => Dial(r.Number);
        view.List.ContextRequested += (r, point) =>
        {
            var menu = Menus.Create();
            menu.Item("Позвонить", Glyph.Phone, () => Dial(r.Number));
            menu.Item("Копировать номер", Glyph.Copy, () => Clipboard.SetText(r.Number));
            menu.Item("Добавить в контакты", Glyph.User, () => AddContact(r));
            // The item is enabled only when the recording file still exists on disk; the shell
            // opens it with the default player.
            menu.Item("Открыть запись", Glyph.Play, () => Process.Start(new ProcessStartInfo { FileName = r.RecordingPath, UseShellExecute = true }),
                File.Exists(r.RecordingPath));
            menu.Item("Удалить из истории", Glyph.Trash, () => _history.Remove(r.Id));
            menu.Show(view.List, point);
        };
        view.AccountFilter.Click += (_, _) =>
        {
            var menu = Menus.Create();
            menu.Item("Все аккаунты", Glyph.Users, () => FilterAccount(null));
            foreach (var a in _settings.Accounts)
                menu.Item(a.Title, Glyph.User, () => FilterAccount(a));
            menu.Show(view.AccountFilter, new Point(0, view.AccountFilter.Height));
        };
        view.Export.Click += (_, _) =>
        {
            // The suggested file name carries today's date.
            using var dialog = new SaveFileDialog { FileName = $"alterphone-history-{DateTime.Now:yyyy-MM-dd}.csv", Filter = "CSV|*.csv" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // UTF-8 with BOM, so Excel opens Cyrillic.
            File.WriteAllText(dialog.FileName, _history.ExportCsv(), System.Text.Encoding.UTF8);
        };
        view.Clear.Click += (_, _) =>
        {
            // The whole history is cleared only after the user confirms.
            if (MessageBox.Show(this, "Очистить всю историю звонков?", "AlterPhone", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                _history.Clear();
        };
    }

    private void FilterAccount(Account? account)
    {
        _accountFilter = account?.Id;
        // Marks the filter button as active whenever a single account is chosen.
        _historyView.AccountFilter.Active = account != null;
        _historyView.SetAccountFilterHint(account is null ? "Звонки по аккаунту" : "Только " + account.Title);
        BindHistory();
    }

    private void BindHistory()
    {
        var records = _history.Records;
        var view = _historyView;
        // Day statistics are computed over all records, not over the filtered list.
        view.Stats.Bind(DayStatistics.For(records, DateTime.Today));
        var search = view.Search.Text.Trim();
        // Filter index 0 shows everything, 1 incoming, 2 outgoing, 3 missed. Search matches the
        // number case-sensitively and the name ignoring case.
        var shown = records.Where(r => view.Filter.Selected switch
            {
                1 => r.Direction == CallDirection.Incoming,
                2 => r.Direction == CallDirection.Outgoing,
                3 => r.Direction == CallDirection.Missed,
                _ => true,
            })
            .Where(r => _accountFilter is null || r.AccountId == _accountFilter)
            .Where(r => search.Length == 0 || r.Number.Contains(search) || r.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
        // Distinguishes an empty history from filters that hide every record.
        view.List.EmptyText = records.Count == 0 ? "Звонков пока нет" : "Ничего не найдено";
        view.List.Bind(shown);
    }

    private void AddContact(CallRecord record)
    {
        // The cleaned number is the key in Contacts, so different spellings of one number share
        // one entry.
        var number = NumberRules.Clean(record.Number);
        // Suggests the existing contact name if there is one, else the name from the call record.
        var name = AskName(number, _settings.ContactName(number) ?? record.Name);
        if (name is null) return;
        // Overwrites any earlier name for this number.
        _settings.Contacts[number] = name;
        _settings.Save();
        // Pushes the updated contacts to the manager; the returned task is not awaited.
        _ = _manager.ApplySettingsAsync(_settings);
    }

    /// <summary>A small prompt for the number's name; null means cancel or an empty name.</summary>
    private string? AskName(string number, string name)
    {
        using var form = new ThemedForm
        {
            Text = "Добавить в контакты — AlterPhone", ClientSize = new Size(380, 150), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
        };
        var label = new TextLabel { Value = "Имя для номера " + number };
        var box = new InputBox { Text = name, Placeholder = "Имя" };
        box.Box.Tag = "text";
        var ok = new FlatButton { Caption = "Сохранить", Glyph = Glyph.Check, Style = ButtonStyle.Solid, Radius = 10 };
        var cancel = new FlatButton { Caption = "Отмена", Style = ButtonStyle.Soft, Radius = 10 };
        label.SetBounds(20, 14, 340, 22);
        box.SetBounds(20, 42, 340, 36);
        ok.SetBounds(220, 96, 140, 38);
        cancel.SetBounds(110, 96, 100, 38);
        ok.Click += (_, _) => form.DialogResult = DialogResult.OK;
        // Closing without a result gives DialogResult.Cancel, so AskName returns null.
        cancel.Click += (_, _) => form.Close();
        // Enter confirms; SuppressKeyPress keeps the key from also reaching the text box.
        box.Box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; form.DialogResult = DialogResult.OK; } };
        form.Controls.AddRange([label, box, ok, cancel]);
        // A name that is empty after trimming counts as cancel and returns null.
        return form.ShowDialog(this) == DialogResult.OK && box.Text.Trim().Length > 0 ? box.Text.Trim() : null;
    }

    // ------------------------------------------------------------- клавиши

    /// <summary>
    /// Enter calls or answers, Esc rejects the incoming call, Ctrl+H holds, Ctrl+R records,
    /// Space toggles the microphone (if the settings say so and the focus is not in a text field).
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        var incoming = _manager.RingingIncoming;
        var focus = FocusCall;
        switch (keyData)
        {
            // Case order matters: Enter answers a ringing call before it can dial, and returning
            // true consumes the key.
            case Keys.Enter when incoming != null:
                _ = _manager.AnswerAsync(incoming, WaitingAction.HoldCurrent);
                return true;
            // Dials whatever is in the number field, which can be empty and then triggers redial
            // if enabled.
            case Keys.Enter when _dial.Visible:
                Dial(_dial.Number.Text);
                return true;
            case Keys.Escape when incoming != null:
                _manager.Reject(incoming);
                return true;
            // Hold and recording act on FocusCall, so Ctrl+H works on a call that is already on
            // hold too.
            case Keys.Control | Keys.H when focus != null:
                _manager.ToggleHold(focus);
                return true;
            case Keys.Control | Keys.R when focus != null:
                _manager.ToggleRecording(focus);
                return true;
            // A text box of a hidden view may still hold the focus: only a visible one types.
            case Keys.Space when focus != null && _settings.Behavior.SpaceTogglesMute && ActiveControl is not TextBox { Visible: true }:
                _manager.ToggleMute();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>0–9 * # outside text fields: dialling from the keyboard, or DTMF during a call.</summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // Digits are taken only when no visible text box has focus, so typing in search or the
        // number field is not intercepted.
        if ("0123456789*#".IndexOf(e.KeyChar) >= 0 && ActiveControl is not TextBox { Visible: true })
        {
            // The call screen sends DTMF; the dial pad appends the digit; on other views the key
            // is still marked handled.
            if (_call.Visible) _ = _manager.SendDtmfAsync(e.KeyChar);
            else if (_dial.Visible) _dial.Type(e.KeyChar);
            e.Handled = true;
        }
        base.OnKeyPress(e);
    }

    /// <summary>Global hotkeys GlobalHotkeys.Map on the window; the number in the map is the key's id.</summary>
    private void RegisterHotkeys()
    {
        for (var i = 0; i < GlobalHotkeys.Map.Length; i++)
        {
            // Every id is unregistered first, so turning the option off removes old hotkeys and
            // re-registering does not collide with a previous registration.
            NativeMethods.UnregisterHotKey(Handle, i);
            if (_settings.Behavior.GlobalHotkeys) NativeMethods.RegisterHotKey(Handle, i, GlobalHotkeys.Map[i].Keys);
        }
    }

    protected override void WndProc(ref Message m)
    {
        // The id carried in WParam indexes GlobalHotkeys.Map; out-of-range ids are ignored.
        if (m.Msg == WM_HOTKEY && (int)m.WParam is var id && id >= 0 && id < GlobalHotkeys.Map.Length)
            RunHotkey(GlobalHotkeys.Map[id].Action);
        // The base handler always runs, hotkey or not.
        base.WndProc(ref m);
    }

    private void RunHotkey(HotkeyAction action)
    {
        var incoming = _manager.RingingIncoming;
        switch (action)
        {
            case HotkeyAction.Answer when incoming != null:
                _ = _manager.AnswerAsync(incoming, WaitingAction.HoldCurrent);
                break;
            // Hangup on a ringing call rejects it; only with nothing ringing does it end the
            // focused call.
            case HotkeyAction.Hangup when incoming != null:
                _manager.Reject(incoming);
                break;
            case HotkeyAction.Hangup when FocusCall is { } call:
                _manager.Hangup(call);
                break;
            // Works even with no call; the manager decides what muting does then.
            case HotkeyAction.ToggleMute:
                _manager.ToggleMute();
                break;
            case HotkeyAction.ShowWindow:
                ShowWindow();
                break;
        }
    }

    // ------------------------------------------------------------- обновления

    /// <summary>After an update the window says once which version is now running.</summary>
    private void AnnounceVersion()
    {
        // Compared as major.minor.build strings, so revision differences are not announced.
        var current = UpdateService.CurrentVersion.ToString(3);
        var last = _settings.Updates.LastRunVersion;
        if (last == current) return;
        _settings.Updates.LastRunVersion = current;
        _settings.Save();
        // A first run has no stored version: it is saved silently, without a balloon.
        if (last.Length > 0)
            _tray.ShowBalloonTip(8000, "AlterPhone обновлён", "Теперь работает версия " + current, ToolTipIcon.Info);
    }

    private async Task CheckUpdatesAsync()
    {
        var u = _settings.Updates;
        if (!u.AutoCheck) return;
        // The anonymous install id is created once and kept in the settings.
        if (u.InstallId.Length == 0)
        {
            // The "N" format is 32 hex digits without hyphens; it is saved at once so every later
            // check sends the same id.
            u.InstallId = Guid.NewGuid().ToString("N");
            _settings.Save();
        }
        _updates.InstallId = u.InstallId;
        UpdateCheckResult outcome;
        try
        {
            // The check is cancelled after 30 seconds and lands in the silent catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Task.Run keeps the request off the UI thread; the await resumes on the UI thread,
            // where saving and showing the dialog are allowed.
            outcome = await Task.Run(() => _updates.CheckAsync(UpdateService.CurrentVersion, u.SkippedVersion, cts.Token));
        }
        catch
        {
            // A failed automatic check stays silent: the next is in 6 hours, the manual one is in «О программе».
            return;
        }
        // Writes to the current _settings, which OpenSettings may have replaced while the check
        // was running.
        _settings.Updates.LastCheck = DateTime.Now;
        _settings.Save();
        if (outcome.Available is null) return;
        _pendingUpdate = outcome.Available;
        OfferUpdate();
    }

    /// <summary>Doesn't interrupt a call: offers the update once no calls are left.</summary>
    private void OfferUpdate()
    {
        if (_pendingUpdate is not { } manifest) return;
        // During a call the flag records the postponed offer, and SyncCalls calls this again once
        // no calls are left.
        _offerAfterCall = _manager.Calls.Count > 0;
        if (_offerAfterCall) return;
        using var dialog = new UpdateDialog(_updates, manifest, UpdateService.CurrentVersion);
        dialog.ShowDialog(this);
        if (dialog.Choice == UpdateChoice.Skip)
        {
            // The skipped version is saved, so later checks pass it to CheckAsync as
            // SkippedVersion.
            _settings.Updates.SkippedVersion = manifest.ParsedVersion.ToString(3);
            _settings.Save();
            _pendingUpdate = null;
        }
        else if (dialog.Choice == UpdateChoice.Install && dialog.InstallerPath != null)
        {
            _installer = dialog.InstallerPath;
            // Any other choice keeps _pendingUpdate, so SettingsForm still gets it; Install starts
            // the full shutdown before the installer runs.
            Exit();
        }
    }
}
