/*
 * Builds and runs the settings window. A side list picks a section, and ShowSection tears down the
 * right-hand host and has one Build method fill a fresh PageBuilder for that section. Settings
 * controls write straight into _settings, a clone of the settings passed in, so the caller's
 * object is untouched; Save marks the result OK, and the theme, which is previewed live, is put
 * back on any other close. Handlers that change the shape of a page go through Rebuild, which
 * re-runs ShowSection for the selected section once the current event has returned. The microphone
 * test, ring test, upload test and update check reach into the shared CallManager, UploadQueue and
 * UpdateService, and StopMicTest undoes the mic test on every section switch and on close.
 */
using System.Diagnostics;
using AlterPhone.Core;
using AlterPhone.Core.Models;
using AlterPhone.Core.Network;
using AlterPhone.Core.Recording;
using AlterPhone.Core.Sip;
using AlterPhone.Core.Updates;
using AlterPhone.Platform;
using Timer = System.Windows.Forms.Timer;

namespace AlterPhone.UI;

/// <summary>
/// Отдельное окно настроек: боковой список разделов и страницы справа. Изменения применяются
/// немедленно в текущей копии, а сохраняются кнопкой; отмена возвращает прежнюю тему.
/// </summary>
public sealed class SettingsForm : ThemedForm
{
    /// <summary>
    /// Result is the working clone that every page edits in place. It holds the edits whether or
    /// not the window was saved; only the OK dialog result tells the two cases apart.
    /// </summary>
    public AppSettings Result => _settings;

    /// <summary>Installer to start after the settings window closes (set when an update is installed).</summary>
    public string? InstallerToRun { get; private set; }

    /// <summary>Возможности программы, перечисленные в разделе «О программе».</summary>
    public static readonly string[] Features =
    [
        "Несколько аккаунтов одновременно, переключение справа, добавление строкой login:pass:server",
        "До 4 вызовов: удержание, переключение, второй входящий с тремя вариантами",
        "Слепой перевод, тоновый набор, запись по кнопке и автоматически",
        "Загрузка записей на HTTP, WebDAV, FTP/FTPS, SFTP с очередью и повторами",
        "История со статистикой дня, графиком по часам, поиском, фильтрами и экспортом",
        "Свой порт и транспорт (UDP/TCP/TLS) для каждого аккаунта, SRTP, диапазон RTP",
        "Маршрут через outbound-прокси или другой IP; заготовка под SOCKS5 и Outline",
        "Автообновление: проверка сервера, загрузка с проверкой SHA-256 и тихая установка",
    ];

    /// <summary>
    /// A private clone made in the constructor. The pages mutate it directly, and SaveAndClose
    /// normalizes it just before the form closes with OK.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly CallManager _manager;
    private readonly UploadQueue _uploads;
    /// <summary>
    /// Taken from the caller's settings, not the clone, so that closing without saving can undo the
    /// live Theme.Apply done by the Interface page.
    /// </summary>
    private readonly ThemeMode _originalTheme;
    /// <summary>
    /// The account whose details the Accounts page shows. It may hold an Id that is no longer in
    /// the list, in which case BuildAccounts falls back to the first account and corrects it.
    /// </summary>
    private Guid? _accountId;
    /// <summary>
    /// True between StartMicTest and StopMicTest. Both methods check it first, so Acquire and
    /// Release stay paired even if either is called twice.
    /// </summary>
    private bool _micTest;
    /// <summary>
    /// Engine gain from before the test, restored by StopMicTest. The test itself runs at the
    /// slider value.
    /// </summary>
    private float _micGainBeforeTest;
    /// <summary>
    /// The microphone slider on the Audio page, which the meter timer feeds with the live level. It
    /// is cleared on every section change because the page, and this control with it, is disposed.
    /// </summary>
    private LevelSlider? _micMeter;
    private readonly UpdateService _updates;
    /// <summary>
    /// A known newer version, either passed in or found by the check button. It decides whether the
    /// Update button shows, and it is cleared when the user skips that version.
    /// </summary>
    private UpdateManifest? _pendingUpdate;

    /// <summary>
    /// The constructor docks the list Fill inside _side, which overrides this Left dock and width.
    /// </summary>
    private readonly NavList _nav = new() { Dock = DockStyle.Left, Width = 220 };
    private readonly ThemedPanel _side = new() { Fill = Fill.Surface, Dock = DockStyle.Left, Width = 220 };
    /// <summary>
    /// Holds exactly one page table at a time. AutoScroll lets long pages scroll, and ShowSection
    /// resets the scroll to the top after each rebuild.
    /// </summary>
    private readonly ThemedPanel _host = new()
    {
        Fill = Fill.Background,
        Dock = DockStyle.Fill,
        AutoScroll = true,
        Padding = new Padding(28, 22, 18, 0),
    };
    /// <summary>
    /// Holds Save and Cancel, which are placed by hand from its Resize handler rather than docked.
    /// </summary>
    private readonly ThemedPanel _footer = new() { Fill = Fill.Background, Dock = DockStyle.Bottom, Height = 64, BorderTop = true };
    private readonly FlatButton _save = new() { Caption = "Сохранить", Glyph = Glyph.Check, Style = ButtonStyle.Solid, Height = 38, Width = 150, Radius = 10 };
    private readonly FlatButton _cancel = new() { Caption = "Отмена", Style = ButtonStyle.Soft, Height = 38, Width = 110, Radius = 10 };
    /// <summary>
    /// Ticks every 50 ms, about 20 times a second, to drive the microphone level meter. It runs
    /// only during a mic test.
    /// </summary>
    private readonly Timer _meterTimer = new() { Interval = 50 };
    /// <summary>
    /// Plays the ring sound for the ring test button. It is stopped on close and disposed with the
    /// form.
    /// </summary>
    private readonly RingPlayer _ringTest = new();

    /// <summary>
    /// section chooses the page opened on Load, and accountId the account preselected on the
    /// Accounts page. Without accountId, the clone's active account is used.
    /// </summary>
    public SettingsForm(AppSettings settings, CallManager manager, UploadQueue uploads, UpdateService updates, UpdateManifest? pendingUpdate,
        SettingsSection section = SettingsSection.Accounts, Guid? accountId = null)
    {
        // The clone isolates edits: pages change this copy, and the caller's object stays as it
        // was.
        _settings = settings.Clone();
        _manager = manager;
        _uploads = uploads;
        _updates = updates;
        _pendingUpdate = pendingUpdate;
        _originalTheme = settings.Interface.Theme;
        _accountId = accountId ?? _settings.ActiveAccount?.Id;

        Text = "Настройки — AlterPhone";
        ClientSize = new Size(900, 640);
        MinimumSize = new Size(760, 520);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        // Lets the form's KeyDown see Esc and Ctrl+S before the focused child control does.
        KeyPreview = true;

        _side.Controls.Add(_nav);
        _nav.Dock = DockStyle.Fill;
        _footer.Controls.Add(_save);
        _footer.Controls.Add(_cancel);
        // Save is pinned 24 px from the right edge and Cancel sits 10 px to its left. Both are 13
        // px from the top, which centers the 38 px buttons in the 64 px footer ((64 - 38) / 2 =
        // 13).
        _footer.Resize += (_, _) =>
        {
            _save.Location = new Point(_footer.Width - 24 - _save.Width, 13);
            _cancel.Location = new Point(_save.Left - 10 - _cancel.Width, 13);
        };

        // Because _host is added first, it is docked last and fills whatever the footer (bottom)
        // and side panel (left) leave.
        Controls.Add(_host);   // порядок важен: WinForms расставляет доки с конца коллекции
        Controls.Add(_footer);
        Controls.Add(_side);

        // Every selection in the list rebuilds the right side through ShowSection.
        _nav.SelectedChanged += ShowSection;
        _save.Click += (_, _) => SaveAndClose();
        _cancel.Click += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            // Esc closes without saving; the FormClosed handler then restores the original theme.
            if (e.KeyCode == Keys.Escape) Close();
            if (e.KeyCode == Keys.S && e.Control) SaveAndClose();
        };
        // Only copies the engine's current mic level into the slider. The guard covers a slider
        // that a page change has disposed between ticks.
        _meterTimer.Tick += (_, _) =>
        {
            if (_micMeter != null && !_micMeter.IsDisposed)
                _micMeter.Level = _manager.Audio.MicLevel;
        };
        // Runs on every close path. The mic test and ring test are stopped so no device stays
        // held, and any close other than Save reverts a theme previewed on the Interface page.
        FormClosed += (_, _) =>
        {
            StopMicTest();
            _ringTest.Stop();
            if (DialogResult != DialogResult.OK)
                Theme.Apply(_originalTheme);
        };
        // The first page is picked through the list on Load, not built directly in the
        // constructor.
        Load += (_, _) => _nav.Select(section);
    }

    /// <summary>
    /// Normalize runs only here, so pages show the values as typed. DialogResult is set before
    /// Close so that the FormClosed handler sees OK and keeps the new theme.
    /// </summary>
    private void SaveAndClose()
    {
        _settings.Normalize();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// A running mic test is stopped first, because its meter slider is about to be disposed. Then
    /// every old control is removed and disposed before the new page table is added.
    /// </summary>
    private void ShowSection(SettingsSection section)
    {
        StopMicTest();
        _micMeter = null;
        _host.SuspendLayout();
        // ToList takes a copy so that removing controls does not disturb the loop. Disposing each
        // old control also fires handlers such as the one in Multiline that unhooks the theme
        // event.
        foreach (Control c in _host.Controls.Cast<Control>().ToList())
        {
            _host.Controls.Remove(c);
            c.Dispose();
        }

        // Each section gets a fresh PageBuilder, whose Table is added to the host below.
        var page = new PageBuilder();
        switch (section)
        {
            case SettingsSection.Accounts: BuildAccounts(page); break;
            case SettingsSection.Audio: BuildAudio(page); break;
            case SettingsSection.Codecs: BuildCodecs(page); break;
            case SettingsSection.Network: BuildNetwork(page); break;
            case SettingsSection.Recording: BuildRecording(page); break;
            case SettingsSection.Interface: BuildInterface(page); break;
            case SettingsSection.Behavior: BuildBehavior(page); break;
            // Any section value not listed above, About included, builds the About page.
            default: BuildAbout(page); break;
        }

        _host.Controls.Add(page.Table);
        // The theme is styled over the whole host after the page is added, so the new controls
        // pick up the current palette.
        Theme.Style(_host);
        _host.ResumeLayout(true);
        // Scrolls back to the top so a switched or rebuilt page does not open at the old offset.
        _host.AutoScrollPosition = Point.Empty;
    }

    /// <summary>
    /// BeginInvoke defers the rebuild until the current handler has returned. Otherwise the control
    /// that raised the event would be disposed in the middle of its own event.
    /// </summary>
    private void Rebuild() => BeginInvoke(() => ShowSection(_nav.Selected));

    // ------------------------------------------------------------- аккаунты

    /// <summary>Строка списка: статус тянем из живого клиента, а не копируем — иначе он устаревает.</summary>
    private AccountCard DescribeCard(Account a)
    {
        // No client yet for this account yields null, which the card shows as connecting after
        // save.
        var client = _manager.Client(a.Id);
        Palette p = Theme.P;
        string status;
        Color tone;
        // The checks run in a fixed order: a disabled account wins over any live state, then a
        // missing client, then the registration state. For example, an enabled account whose
        // client has Failed shows the client's own StatusText in red.
        if (!a.Enabled) { status = "выключен"; tone = p.Faint; }
        else if (client is null) { tone = p.Muted; status = "подключится после сохранения"; }
        else
        {
            (status, tone) = client.State switch
            {
                RegistrationState.Registered => ("в сети", p.Green),
                RegistrationState.Failed => (client.StatusText, p.Red),
                RegistrationState.Connecting => ("подключается…", p.Amber),
                _ => (client.StatusText, p.Muted),
            };
        }

        // Port and transport fall back to the network defaults when the account sets none, so the
        // subtitle shows what will be used, for example 1001@host:5060 · UDP.
        SipTransport transport = a.EffectiveTransport(_settings);
        // Any route mode other than Direct appends the same marker; the card does not name the
        // mode itself.
        string route = a.Route.Mode == RouteMode.Direct ? "" : " · через прокладку";
        // Initials come from the label, or from the username when the label is blank. The star
        // flag is set only for the account whose Id equals ActiveAccountId.
        return new AccountCard(
            a.Id, Avatar.InitialsOf(string.IsNullOrWhiteSpace(a.Label) ? a.Username : a.Label),
            Theme.AccountColor(a.ColorIndex), a.Title,
            $"{a.Username}@{a.Server}:{a.EffectivePort(_settings)} · {transport.ToString().ToUpperInvariant()}{route}",
            status, tone, _settings.ActiveAccountId is Guid mainId && a.Id == mainId, a.Enabled);
    }

    /// <summary>
    /// Builds the account list and, for the selected account, its connection, display and route
    /// fields. Each field writes into that Account object inside the clone.
    /// </summary>
    private void BuildAccounts(PageBuilder page)
    {
        page.Header("Аккаунты", "Все включённые аккаунты подключаются одновременно и принимают звонки. Звезда — основной аккаунт для исходящих.");

        // If _accountId matches nothing (deleted or never set), the first account is shown and
        // _accountId is brought in line. With no accounts, both stay null.
        var account = _settings.Accounts.FirstOrDefault(a => a.Id == _accountId) ?? _settings.Accounts.FirstOrDefault();
        _accountId = account?.Id;

        // Множество аккаунтов — список карточек вместо выпадающего списка.
        var cards = new AccountCards();
        cards.Bind(_settings.Accounts.Select(DescribeCard).ToList(), _accountId);
        // Accounts from the add dialog are merged into the clone by Id, and the page is then
        // rebuilt so that both the list and the form show them.
        cards.AddClicked += () =>
        {
            using var dialog = new AddAccountDialog(_settings);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            MergeAccounts(_settings, dialog.Result);
            // The last account from the dialog ends up selected.
            _accountId = dialog.Result.LastOrDefault()?.Id ?? _accountId;
            Rebuild();
        };
        cards.ActionClicked += (id, action) =>
        {
            // Actions carry only an Id, so the account is looked up again; an Id that is no longer
            // in the list is ignored.
            Account? target = _settings.Accounts.FirstOrDefault(a => a.Id == id);
            if (target is null) return;
            int index = _settings.Accounts.IndexOf(target);
            switch (action)
            {
                case AccountCardAction.Select:
                    if (_accountId == id) return;   // повторный клик по выбранной — дизайн запрещает
                    _accountId = id;
                    break;
                case AccountCardAction.MakeMain:
                    _settings.ActiveAccountId = id;
                    break;
                // The when guards send moving the top account up, or the bottom one down, to
                // default, which returns without a rebuild.
                case AccountCardAction.MoveUp when index > 0:
                    _settings.Accounts.RemoveAt(index);
                    _settings.Accounts.Insert(index - 1, target);
                    break;
                case AccountCardAction.MoveDown when index < _settings.Accounts.Count - 1:
                    _settings.Accounts.RemoveAt(index);
                    _settings.Accounts.Insert(index + 1, target);
                    break;
                case AccountCardAction.Delete:
                    if (MessageBox.Show(this, $"Удалить аккаунт {target.Title}?\nИстория его звонков останется.",
                            "AlterPhone", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    _settings.Accounts.Remove(target);
                    // Deleting the main account passes the star to whichever account is now first,
                    // or to null when the list is empty.
                    if (_settings.ActiveAccountId == id) _settings.ActiveAccountId = _settings.Accounts.FirstOrDefault()?.Id;
                    // The selection moves to the account that took the deleted one's place, or to
                    // the new last one. Deleting index 2 of 3 leaves two accounts, and Math.Min(2,
                    // 1) = 1 selects the new last.
                    if (_accountId == id)
                        _accountId = _settings.Accounts.ElementAtOrDefault(Math.Min(index, _settings.Accounts.Count - 1))?.Id;
                    break;
                default:
                    return;
            }
            Rebuild();
        };
        page.Custom(cards, 6);

        // With no accounts, only the list and a hint are shown, because the remaining sections
        // edit a specific account.
        if (account is null)
        {
            page.Note("Аккаунтов пока нет. Нажмите «Добавить аккаунт» и вставьте строку login:pass:server — или заполните поля по очереди.", tone: p => p.Text);
            return;
        }

        page.Header($"Подключение · {account.Title}");
        page.Toggle("Аккаунт включён", account.Enabled, v => account.Enabled = v,
            "Выключенный аккаунт не подключается и не принимает звонки");
        page.Text("Логин (номер)", account.Username, v => account.Username = v.Trim());
        page.Text("Пароль", account.Password, v => account.Password = v, secret: true);
        // portBox is declared before the server box so the server box's Leave handler can
        // capture it. That handler runs only after focus leaves, by which time portBox is set.
        InputBox? portBox = null;
        var serverBox = page.Text("Сервер", account.Server, v => account.Server = v.Trim(), "IP или домен, можно с :портом");
        // Вставка адреса с :портом удобна, но порт в строку хоста класть нельзя.
        serverBox.Box.Leave += (_, _) =>
        {
            // On leaving the server box, a trailing :port is split off, so that "pbx.host:5080"
            // becomes host "pbx.host" and port 5080. The colon must not be the first character and
            // the number must be in 1–65535; otherwise the text is left alone.
            string value = serverBox.Text.Trim();
            int colon = value.LastIndexOf(':');
            if (colon > 0 && int.TryParse(value[(colon + 1)..], out int port) && port is > 0 and <= 65535 && portBox is not null)
            {
                serverBox.Text = value[..colon];
                portBox.Text = port.ToString();
            }
        };
        // Read once per page build. Returning to this page after changing the default on the
        // Network page rebuilds it with the new value.
        int defaultPort = _settings.Network.DefaultPort;
        portBox = page.Text("Порт", account.Port?.ToString() ?? "", v =>
            {
                // A port equal to the shared default, out of range or not a number is stored as
                // null, so the account keeps following the default. With default 5060, typing 5060
                // stores null and typing 5080 stores 5080.
                account.Port = int.TryParse(v.Trim(), out int p) && p > 0 && p <= 65535 && p != defaultPort ? p : null;
            },
            $"{defaultPort} — общий для всех аккаунтов");
        // Only digits and control keys such as Backspace reach the port box.
        portBox.Box.KeyPress += (_, e) => e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar);
        // Index 0 means following the network default. Indices 1–3 become the transport value
        // index - 1, which relies on UDP, TCP and TLS matching the enum order, just as the Network
        // page does.
        string[] transports = ["Как у всех (" + _settings.Network.DefaultTransport.ToString().ToUpperInvariant() + ")", "UDP", "TCP", "TLS"];
        page.Choice("Транспорт", transports, account.Transport is null ? 0 : (int)account.Transport.Value + 1,
            i => account.Transport = i <= 0 ? null : (SipTransport)(i - 1));
        page.Text("Логин авторизации", account.AuthUsername, v => account.AuthUsername = v.Trim(), "Если у оператора он отличается от номера");
        page.Note($"Пустой порт — общий порт {defaultPort} (меняется в «Сеть и транспорт»). Изменения применятся после «Сохранить».");

        page.Header("Отображение");
        page.Text("Название", account.Label, v => account.Label = v, hint: account.Username + "@" + account.Server);
        page.Text("Имя для собеседника", account.DisplayName, v => account.DisplayName = v, "Отображаемое имя (Caller ID)");
        var colorPicker = new ColorDots(account.ColorIndex);
        colorPicker.Picked += i =>
        {
            account.ColorIndex = i;
            // Цвет есть и в карточке списка — без перестройки он обновился бы только в открытой форме.
            cards.Bind(_settings.Accounts.Select(DescribeCard).ToList(), _accountId);
        };
        page.Field("Цвет", colorPicker);

        // Each route mode shows its own fields below. The list index is cast straight to
        // RouteMode, so the order of modes must match the enum.
        page.Header("Маршрут (прокладка)", "Позволяет пустить SIP этого аккаунта через другой IP: outbound-прокси, конкретный сетевой интерфейс, SOCKS5 или Outline VPN.");
        string[] modes = ["Напрямую", "Через outbound-прокси (SIP)", "С другого IP / интерфейса", "SOCKS5-прокси", "Outline VPN (ss://)"];
        page.Choice("Режим", modes, (int)account.Route.Mode, i =>
        {
            // Picking the current mode again, or getting a negative index, does nothing. A real
            // change rebuilds the page to swap the mode's fields.
            if (i < 0 || i == (int)account.Route.Mode) return;
            account.Route.Mode = (RouteMode)i;
            Rebuild();
        });
        // Aliases the account's RouteSettings, so the field handlers below write into the clone.
        RouteSettings route = account.Route;
        switch (route.Mode)
        {
            case RouteMode.OutboundProxy:
                page.Text("Прокси", route.OutboundProxy, v => route.OutboundProxy = v.Trim(), "10.0.0.1:5060 или sip:proxy.example.ru;transport=tcp");
                page.Note("Все запросы уходят на прокси, а в заголовках остаётся домен аккаунта.");
                break;
            case RouteMode.BindInterface:
                // Lists the local interface addresses; options and addresses are kept as parallel
                // lists by index.
                var addresses = RoutePlanner.LocalAddresses();
                var options = addresses.Select(a => $"{a.Address} — {a.Name}").ToList();
                int selected = addresses.FindIndex(a => a.Address.ToString() == route.BindAddress);
                // A saved address that is not present is kept as a first entry marked missing,
                // with IPAddress.None at the same index in addresses. With no saved address and no
                // match, selected stays -1.
                if (selected < 0 && route.BindAddress.Length > 0)
                {
                    options.Insert(0, route.BindAddress + " — нет в системе");
                    selected = 0;
                    addresses.Insert(0, (System.Net.IPAddress.None, ""));
                }
                page.Choice("Локальный IP", options, selected, i =>
                {
                    // Choosing the placeholder entry writes nothing, so a saved address that is
                    // missing survives until another one is picked.
                    if (i >= 0 && addresses[i].Address != System.Net.IPAddress.None)
                        route.BindAddress = addresses[i].Address.ToString();
                });
                page.Note("SIP и голос пойдут с выбранного адреса — например, через второй провайдер или VPN-адаптер.");
                break;
            case RouteMode.Socks5:
                page.Text("SOCKS5 хост", route.SocksHost, v => route.SocksHost = v.Trim(), "127.0.0.1");
                page.Number("SOCKS5 порт", route.SocksPort, 1, 65535, v => route.SocksPort = v);
                page.Text("Логин", route.SocksUsername, v => route.SocksUsername = v);
                // The password is shown decrypted and re-protected through Secrets on every edit,
                // so only the protected form is stored in the route settings.
                page.Text("Пароль", Secrets.Unprotect(route.SocksProtectedPassword), v => route.SocksProtectedPassword = Secrets.Protect(v), secret: true);
                page.Note("Параметры сохраняются и проверяются. Сам туннель подключается модулем-провайдером (заготовка ITunnelProvider); пока его нет, аккаунт покажет понятную ошибку вместо тихого обхода прокси.", tone: p => p.Amber);
                break;
            case RouteMode.Outline:
                // Declared before the key box so that the key box's handler can update the note
                // created after it. The null check covers a call made before the note exists.
                TextLabel? status = null;
                // The stored key is protected and is decrypted only for display and for parsing.
                string outlineKey = Secrets.Unprotect(route.OutlineProtectedKey);
                page.Text("Ключ доступа", outlineKey, v =>
                {
                    route.OutlineProtectedKey = Secrets.Protect(v.Trim());
                    if (status is not null) status.Value = DescribeOutline(v.Trim());
                }, "ss://…");
                status = page.Note(DescribeOutline(outlineKey), tone: p => p.Muted, lines: 1);
                page.Note("Ключ Outline (Shadowsocks) разбирается и проверяется. Подключение туннеля — через модуль-провайдер, интерфейс для него уже в ядре.", tone: p => p.Amber);
                break;
        }
        // Reconnect passes only the account Id to the manager; none of the unsaved values on this
        // page is handed along.
        FlatButton reconnect = PageBuilder.Button("Переподключить", Glyph.Refresh, ButtonStyle.Soft);
        reconnect.Click += async (_, _) => await _manager.ReconnectAsync(account.Id);
        page.Buttons(reconnect);
    }

    /// <summary>
    /// Merges AddAccountDialog results: an account whose Id already exists replaces the entry in
    /// place; otherwise it is appended. Only fills in the main account when none is set; an
    /// existing choice is kept.
    /// </summary>
    internal static void MergeAccounts(AppSettings s, List<Account> added)
    {
        foreach (Account a in added)
        {
            // Duplicates inside added follow the same rule: the first entry with a new Id is
            // appended, and a later entry with that Id replaces it.
            int existing = s.Accounts.FindIndex(x => x.Id == a.Id);
            if (existing >= 0) s.Accounts[existing] = a; else s.Accounts.Add(a);
        }
        s.ActiveAccountId ??= s.Accounts.FirstOrDefault()?.Id;
    }

    /// <summary>
    /// Turns an Outline key into a one-line status. It gives a prompt when the key is blank, the
    /// parsed host, port, method and optional name when TryParse succeeds, or TryParse's error text
    /// otherwise.
    /// </summary>
    private static string DescribeOutline(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "Вставьте ключ из приложения Outline Manager.";
        return OutlineKey.TryParse(key, out OutlineKey parsed, out string error)
            ? $"Ключ распознан: сервер {parsed.Host}:{parsed.Port}, шифр {parsed.Method}{(parsed.Name.Length > 0 ? ", «" + parsed.Name + "»" : "")}"
            : "Ошибка ключа: " + error;
    }

    // ------------------------------------------------------------- звук

    private void BuildAudio(PageBuilder page)
    {
        // Builds device pickers, volume sliders, the mic and ring tests, and the audio processing
        // toggles, all writing into the clone's audio settings.
        page.Header("Устройства", "Можно выбрать отдельное устройство для звонка — например, звонок в колонки, а разговор в гарнитуру.");
        var inputs = SoundDevices.Inputs();
        var outputs = SoundDevices.Outputs();
        // Maps a saved device name to a list index, where 0 is the default-device entry. An empty
        // name gives 0, a name at position 2 of the device list gives 3, and a name no longer
        // present gives -1 + 1 = 0, i.e. the default.
        int Sel(List<string> list, string name) => name.Length == 0 ? 0 : Math.Max(0, list.FindIndex(n => n == name) + 1);
        // Index 0 stores an empty name, meaning the default device; other indices are shifted back
        // by one into the device list.
        page.Choice("Микрофон", [SoundDevices.DefaultLabel, .. inputs], Sel(inputs, _settings.Audio.InputDevice),
            i => _settings.Audio.InputDevice = i <= 0 ? "" : inputs[i - 1]);
        page.Choice("Динамик", [SoundDevices.DefaultLabel, .. outputs], Sel(outputs, _settings.Audio.OutputDevice),
            i => _settings.Audio.OutputDevice = i <= 0 ? "" : outputs[i - 1]);
        page.Choice("Звонок", [SoundDevices.DefaultLabel, .. outputs], Sel(outputs, _settings.Audio.RingDevice),
            i => _settings.Audio.RingDevice = i <= 0 ? "" : outputs[i - 1]);
        // The empty-input warning is added only when no microphone is listed; the pickers are
        // still shown with just the default entry.
        if (inputs.Count == 0)
            page.Note("Микрофоны не найдены — проверьте подключение и разрешения Windows (Параметры → Конфиденциальность → Микрофон).", tone: p => p.Amber);

        page.Header("Громкость");
        // A maximum of 150 allows boosting above 100 %; the ring slider keeps the control's own
        // maximum. Maximum is set before Value, which is clamped to it.
        var speaker = new LevelSlider { Glyph = Glyph.Speaker, MutedGlyph = Glyph.SpeakerOff, Maximum = 150, Value = _settings.Audio.SpeakerVolume };
        speaker.ValueChanged += (_, _) => _settings.Audio.SpeakerVolume = speaker.Value;
        page.Field("Динамик", speaker);
        var mic = new LevelSlider { Glyph = Glyph.Mic, MutedGlyph = Glyph.MicOff, Maximum = 150, Value = _settings.Audio.MicVolume };
        mic.ValueChanged += (_, _) =>
        {
            _settings.Audio.MicVolume = mic.Value;
            // While a test runs, the engine gain follows the slider live as a fraction, so 120
            // becomes 1.2.
            if (_micTest) _manager.Audio.MicGain = mic.Value / 100f;
        };
        page.Field("Микрофон", mic);
        // The mic slider also serves as the level meter that the timer updates during a test.
        _micMeter = mic;
        var ring = new LevelSlider { Glyph = Glyph.Bolt, MutedGlyph = Glyph.Bolt, Value = _settings.Audio.RingVolume };
        ring.ValueChanged += (_, _) => _settings.Audio.RingVolume = ring.Value;
        page.Field("Звонок", ring);

        FlatButton testMic = PageBuilder.Button("Проверить микрофон", Glyph.Mic, ButtonStyle.Soft);
        // Toggles the test, then redraws the button from the resulting _micTest, so its caption
        // and highlight follow the real state.
        testMic.Click += (_, _) =>
        {
            if (_micTest) StopMicTest(); else StartMicTest();
            testMic.Active = _micTest;
            testMic.Caption = _micTest ? "Остановить проверку" : "Проверить микрофон";
        };
        FlatButton testRing = PageBuilder.Button("Проверить звонок", Glyph.Play, ButtonStyle.Soft);
        testRing.Click += (_, _) =>
        {
            // The ring test uses the chosen ring device and volume from the clone, so unsaved
            // choices can be heard.
            if (_ringTest.Playing) _ringTest.Stop();
            else _ringTest.Start(_settings.Audio.RingDevice, _settings.Audio.RingVolume);
            testRing.Active = _ringTest.Playing;
        };
        page.Buttons(testMic, testRing);
        page.Note("Во время проверки шкала под ползунком микрофона показывает уровень сигнала. Говорите обычным голосом — шкала должна доходить до середины.");

        page.Header("Обработка");
        page.Toggle("Шумовой порог", _settings.Audio.NoiseGate, v => _settings.Audio.NoiseGate = v, "Приглушает фоновый шум в паузах между словами");
        page.Toggle("Сигнал второго вызова", _settings.Audio.CallWaitingBeep, v => _settings.Audio.CallWaitingBeep = v,
            "Короткий двойной сигнал в наушнике, если во время разговора звонят ещё");
    }

    /// <summary>
    /// Starts a live microphone test against the engine shared with calls.
    /// </summary>
    private void StartMicTest()
    {
        // A second start is ignored so that Acquire is never called twice.
        if (_micTest) return;
        // The factory uses the unsaved device choices from this window. It is set, and the audio
        // engine reopened, only when there are no calls, so a test never swaps devices under a
        // live conversation. Acquire is paired with the Release in StopMicTest, which puts the
        // gain back; the owner restores the saved devices on MicTestStopped.
        if (_manager.Calls.Count == 0)
        {
            _manager.Audio.SetDeviceFactory(() => new NAudioDevice(_settings.Audio.InputDevice, _settings.Audio.OutputDevice));
            _manager.Audio.Reopen();
        }
        // The previous gain is saved before switching to the slider value; for example, slider 80
        // gives 0.8.
        _micGainBeforeTest = _manager.Audio.MicGain;
        _manager.Audio.MicGain = _settings.Audio.MicVolume / 100f;
        _manager.Audio.Acquire();
        _micTest = true;
        // The meter starts only once the engine is acquired, so the first tick already reads a
        // live level.
        _meterTimer.Start();
    }

    private void StopMicTest()
    {
        // Returns at once when no test is running; ShowSection and FormClosed call this
        // unconditionally.
        if (!_micTest) return;
        _micTest = false;
        _meterTimer.Stop();
        // Pairs with the Acquire in StartMicTest, and the gain is put back right after.
        _manager.Audio.Release();
        _manager.Audio.MicGain = _micGainBeforeTest;
        // Zeroes the meter only if the slider still exists; after a page change it has already
        // been disposed.
        if (_micMeter is { IsDisposed: false }) _micMeter.Level = 0;
        // Raised on every real stop, including section changes and closing, so the owner can put
        // its saved devices back.
        MicTestStopped?.Invoke();
    }

    /// <summary>Вызывается, когда проверка микрофона останавливается.</summary>
    public event Action? MicTestStopped;

    // ----------------------------------------------------------- кодеки

    private void BuildCodecs(PageBuilder page)
    {
        // Builds one card per codec, in priority order, each with an enable switch and up/down
        // arrows.
        page.Header("Кодеки", "Порядок — это приоритет: первым предлагается верхний. Сервер выбирает первый общий кодек.");
        // The top row's up arrow and the bottom row's down arrow are disabled, so MoveCodec is
        // only reached with a valid neighbor from the UI.
        for (int c = 0; c < _settings.Codecs.Count; c++)
        {
            CodecSetting codec = _settings.Codecs[c];
            // Copies the loop variable so that each row's handlers move their own position rather
            // than the final value of c.
            int index = c;
            var row = new ThemedPanel { Fill = Fill.Card, Radius = 12, Height = 56 };
            var toggle = new ToggleSwitch
            {
                Label = codec.Name == "G722" ? "G.722" : codec.Name == "OPUS" ? "Opus" : codec.Name,
                Hint = CodecSetting.Describe(codec.Name), Checked = codec.Enabled, Height = 40,
            };
            // The switch writes into the CodecSetting object itself, so it needs no index.
            toggle.CheckedChanged += (_, _) => codec.Enabled = toggle.Checked;
            var up = new FlatButton { Glyph = Glyph.ChevronUp, Style = ButtonStyle.Ghost, Size = new Size(34, 34), Enabled = c > 0 };
            var down = new FlatButton { Glyph = Glyph.ChevronDown, Style = ButtonStyle.Ghost, Size = new Size(34, 34), Enabled = c < _settings.Codecs.Count - 1 };
            up.Click += (_, _) => MoveCodec(index, -1);
            down.Click += (_, _) => MoveCodec(index, +1);
            row.Controls.AddRange([toggle, up, down]);
            // The switch spans the row width minus 110 px; the two 34 px buttons sit at Width - 82
            // and Width - 44 on the right.
            row.Resize += (_, _) =>
            {
                toggle.SetBounds(14, 8, row.Width - 110, 40);
                down.Location = new Point(row.Width - 44, 11);
                up.Location = new Point(row.Width - 82, 11);
            };
            page.Custom(row, 2);
        }
        page.Note("G.729 поддерживается не всеми АТС. Opus требует поддержки на сервере (Asterisk: модуль codec_opus).");
    }

    /// <summary>
    /// Swaps a codec with its neighbor and rebuilds so that order and arrow states are redrawn.
    /// Moving past either end is ignored; index 1 with delta -1 exchanges entries 1 and 0.
    /// </summary>
    private void MoveCodec(int index, int delta)
    {
        int target = index + delta;
        if (target < 0 || target >= _settings.Codecs.Count) return;
        (_settings.Codecs[index], _settings.Codecs[target]) = (_settings.Codecs[target], _settings.Codecs[index]);
        Rebuild();
    }

    // -------------------------------------------------------------- сеть

    private void BuildNetwork(PageBuilder page)
    {
        // Aliases the clone's network settings; these are the defaults for accounts that set no
        // port or transport of their own.
        NetworkSettings n = _settings.Network;
        page.Header("SIP", "Эти значения действуют для всех аккаунтов, у которых не задано своё.");
        page.Number("Порт по умолчанию", n.DefaultPort, 1, 65535, v => n.DefaultPort = v);
        // Math.Max keeps a -1 no-selection index from becoming an invalid transport value; the
        // same is done for SRTP below.
        page.Choice("Транспорт по умолчанию", ["UDP", "TCP", "TLS"], (int)n.DefaultTransport, i => n.DefaultTransport = (SipTransport)Math.Max(0, i));
        page.Number("Перерегистрация, сек", n.RegisterExpiry, 30, 3600, v => n.RegisterExpiry = v);
        // The range allows 0, which the note below describes as picking a free port.
        page.Number("Локальный SIP-порт", n.LocalSipPort, 0, 65535, v => n.LocalSipPort = v);
        page.Note("0 — выбрать свободный порт автоматически (рекомендуется, если включено несколько аккаунтов).");
        page.Text("Публичный IP (NAT)", n.PublicIp, v => n.PublicIp = v.Trim(), "Определяется автоматически");

        page.Header("Голос (RTP)");
        // Start and end are stored as entered, each within 0–65535; the note explains 0–0 as any
        // free port.
        page.Number("Порты RTP с", n.RtpPortStart, 0, 65535, v => n.RtpPortStart = v);
        page.Number("Порты RTP по", n.RtpPortEnd, 0, 65535, v => n.RtpPortEnd = v);
        page.Note("0–0 — любой свободный порт. Задайте диапазон, если нужно открыть его на файрволе (например, 10000–10100).");
        page.Choice("Шифрование SRTP", ["Выключено", "Если сервер поддерживает", "Обязательно"], (int)n.Srtp, i => n.Srtp = (SrtpMode)Math.Max(0, i));

        page.Header("Надёжность");
        page.Toggle("Переподключаться при смене сети", n.ReRegisterOnNetworkChange, v => n.ReRegisterOnNetworkChange = v,
            "Wi-Fi ↔ кабель, VPN, сон ноутбука — аккаунты перерегистрируются сами");
        page.Toggle("Вести SIP-лог", n.SipLog, v => n.SipLog = v, "Пишет все SIP-сообщения в папку Logs — пригодится для разбора проблем с АТС");
        FlatButton logs = PageBuilder.Button("Открыть папку логов", Glyph.Folder, ButtonStyle.Soft);
        // OpenFolder creates the logs folder first if it does not exist yet.
        logs.Click += (_, _) => OpenFolder(AppPaths.LogsDir);
        page.Buttons(logs);
    }

    // ----------------------------------------------------------- запись

    private void BuildRecording(PageBuilder page)
    {
        // Builds the local recording options and the upload target, whose fields depend on the
        // chosen upload type.
        RecordingSettings r = _settings.Recording;
        page.Header("Запись разговоров", "Записи сохраняются в WAV (16 кГц). Запись можно включить и вручную кнопкой во время разговора.");
        page.Toggle("Записывать автоматически", r.AutoRecord, v => r.AutoRecord = v);
        page.Toggle("Входящие", r.RecordIncoming, v => r.RecordIncoming = v);
        page.Toggle("Исходящие", r.RecordOutgoing, v => r.RecordOutgoing = v);
        page.Toggle("Стерео", r.Stereo, v => r.Stereo = v, "Вы — левый канал, собеседник — правый; удобно для речевой аналитики");

        // The hint shows the folder actually used when the box is left empty.
        InputBox folder = page.Text("Папка", r.Folder, v => r.Folder = v.Trim(), hint: r.EffectiveFolder);
        FlatButton browse = PageBuilder.Button("Выбрать…", Glyph.Folder, ButtonStyle.Soft);
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = r.EffectiveFolder, ShowNewFolderButton = true };
            // The picked path is put into the folder box; the dialog itself writes nothing into r.
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
        };
        FlatButton open = PageBuilder.Button("Открыть", Glyph.Folder, ButtonStyle.Soft);
        open.Click += (_, _) => OpenFolder(r.EffectiveFolder);
        page.Buttons(browse, open);

        page.Text("Имя файла", r.FileNameTemplate, v => r.FileNameTemplate = v, "{date}_{time}_{account}_{direction}_{number}");
        page.Note("Подстановки: {date} {time} {account} {direction} {number}");

        UploadSettings u = r.Upload;
        page.Header("Загрузка на сервер", "После звонка запись ставится в очередь и отправляется на сервер; при сбоях — повтор с паузами, очередь переживает перезапуск.");
        // The list index is cast straight to UploadType, so the order of entries must match the
        // enum.
        page.Choice("Сервер", ["Не загружать", "HTTP(S) POST (multipart)", "WebDAV (Nextcloud, ownCloud…)", "FTP / FTPS", "SFTP (SSH)"],
            (int)u.Type, i =>
            {
                if (i < 0 || i == (int)u.Type) return;
                u.Type = (UploadType)i;
                // The port follows the protocol only while it is unset or still a standard
                // default. Switching from FTP (21) to SFTP gives 22, and to HTTP or WebDAV gives
                // 0, while a custom port such as 2121 is kept.
                if (u.Port == 0 || u.Port is 21 or 22)
                    u.Port = u.Type == UploadType.Sftp ? 22 : u.Type == UploadType.Ftp ? 21 : 0;
                // Rebuilds because each upload type shows a different set of fields.
                Rebuild();
            });
        switch (u.Type)
        {
            case UploadType.Http:
                page.Text("URL", u.Url, v => u.Url = v.Trim(), "https://rec.example.ru/api/upload");
                page.Text("Токен (Bearer)", u.Token, v => u.Token = v.Trim(), "Необязательно");
                page.Text("Логин", u.Username, v => u.Username = v, "Или Basic-авторизация");
                page.Text("Пароль", u.Password, v => u.Password = v, secret: true);
                page.Note("Отправляется поле file (WAV) + поля call_id, account, direction, number, name, started_at, duration, codec и meta (JSON).");
                break;
            case UploadType.WebDav:
                page.Text("URL", u.Url, v => u.Url = v.Trim(), "https://cloud.example.ru/remote.php/dav/files/user");
                page.Text("Логин", u.Username, v => u.Username = v);
                page.Text("Пароль", u.Password, v => u.Password = v, secret: true);
                page.Text("Папка", u.RemoteDirectory, v => u.RemoteDirectory = v, "/recordings/{yyyy}/{MM}/{dd}");
                break;
            case UploadType.Ftp:
            case UploadType.Sftp:
                page.Text("Хост", u.Host, v => u.Host = v.Trim(), "rec.example.ru");
                // An unset port shows the protocol default (22 for SFTP, 21 for FTP) without
                // storing it; only an edit writes a value.
                page.Number("Порт", u.Port == 0 ? (u.Type == UploadType.Sftp ? 22 : 21) : u.Port, 1, 65535, v => u.Port = v);
                page.Text("Логин", u.Username, v => u.Username = v);
                page.Text("Пароль", u.Password, v => u.Password = v, secret: true);
                if (u.Type == UploadType.Sftp)
                    page.Text("Приватный ключ", u.PrivateKeyPath, v => u.PrivateKeyPath = v.Trim(), "Путь к ключу OpenSSH (необязательно)");
                else
                    page.Toggle("FTPS (явный TLS)", u.FtpsExplicit, v => u.FtpsExplicit = v);
                page.Text("Папка", u.RemoteDirectory, v => u.RemoteDirectory = v, "/recordings/{yyyy}/{MM}/{dd}");
                break;
        }
        // The test, retry and queue status appear only when some upload target is chosen.
        if (u.Type != UploadType.None)
        {
            page.Note("В пути папки: {yyyy} {MM} {dd} {account} {direction}");
            page.Toggle("Удалять локальную копию после загрузки", u.DeleteLocalAfterUpload, v => u.DeleteLocalAfterUpload = v);
            FlatButton test = PageBuilder.Button("Проверить соединение", Glyph.Bolt, ButtonStyle.Solid);
            FlatButton retry = PageBuilder.Button("Повторить отправку", Glyph.Refresh, ButtonStyle.Soft);
            // Shows the queue length at build time, and later the outcome of a test or retry.
            var result = new TextLabel { Tone = p => p.Muted, FontSize = 9f, Height = 40, Wrap = true, VAlign = StringAlignment.Near, Value = $"В очереди: {_uploads.Pending}" };
            // Builds a fresh uploader from the current, unsaved upload settings and runs its test
            // off the UI thread with a 20-second limit. The button stays disabled until the
            // finally block.
            test.Click += async (_, _) =>
            {
                test.Enabled = false;
                result.Tone = p => p.Muted;
                result.Value = "Проверяю…";
                try
                {
                    // A missing uploader for the chosen type becomes an exception, so it reaches
                    // the same error display.
                    IRecordingUploader uploader = UploaderFactory.Create(u) ?? throw new InvalidOperationException("Не выбран тип сервера");
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    string report = await Task.Run(() => uploader.TestAsync(cts.Token));
                    result.Tone = p => p.Green;
                    result.Value = "Готово: " + report;
                }
                catch (Exception ex)
                {
                    result.Tone = p => p.Red;
                    // GetBaseException shows the innermost cause rather than a wrapping exception.
                    result.Value = "Ошибка: " + ex.GetBaseException().Message;
                }
                finally
                {
                    test.Enabled = true;
                }
            };
            // Asks the shared queue to retry now and reports its pending count right after the
            // call.
            retry.Click += (_, _) => { _uploads.RetryNow(); result.Value = $"Повтор запущен. В очереди: {_uploads.Pending}"; };
            page.Buttons(test, retry);
            page.Custom(result);
        }
    }

    // --------------------------------------------------------- интерфейс

    private void BuildInterface(PageBuilder page)
    {
        // Builds the theme switch and window options, all written into the clone's interface
        // settings.
        InterfaceSettings i = _settings.Interface;
        page.Header("Оформление");
        var theme = new Segmented { Height = 34 };
        theme.Items.AddRange(["Тёмная", "Светлая"]);
        theme.Selected = (int)i.Theme;
        // The theme is applied live as soon as it changes, and the FormClosed handler reverts it
        // if the window is not saved. The selected index is cast straight to ThemeMode, so the
        // item order must match the enum.
        theme.SelectedChanged += (_, _) => { i.Theme = (ThemeMode)theme.Selected; Theme.Apply(i.Theme); };
        // The holder is what the field lays out; the segmented control inside it is given a fixed
        // width of 260 px.
        var holder = new Panel { Height = 36, BackColor = Color.Transparent };
        theme.Width = 260;
        holder.Controls.Add(theme);
        page.Field("Тема", holder);

        page.Header("Окно");
        page.Toggle("Сворачивать в трей при закрытии", i.CloseToTray, v => i.CloseToTray = v, "Телефон продолжит принимать звонки в фоне");
        page.Toggle("Поверх всех окон", i.AlwaysOnTop, v => i.AlwaysOnTop = v);
        page.Toggle("Запускать вместе с Windows", i.StartWithWindows, v => i.StartWithWindows = v);
        page.Toggle("Запускать свёрнутым в трей", i.StartMinimized, v => i.StartMinimized = v);
        page.Toggle("Уведомления о пропущенных", i.MissedCallNotifications, v => i.MissedCallNotifications = v, "Всплывающее уведомление и счётчик на вкладке «История»");
    }

    // ------------------------------------------------------- поведение

    private void BuildBehavior(PageBuilder page)
    {
        // Builds call behavior, key options, number rewrite rules and the contact list, writing
        // into the clone.
        BehaviorSettings b = _settings.Behavior;
        page.Header("Вызовы");
        page.Toggle("Не беспокоить", b.DoNotDisturb, v => b.DoNotDisturb = v, "Входящие отклоняются и попадают в историю как пропущенные");
        page.Toggle("Автоответ", b.AutoAnswer, v => b.AutoAnswer = v, "Для операторов и домофонов: отвечать на входящий сам");
        page.Number("Задержка автоответа, сек", b.AutoAnswerDelaySeconds, 0, 60, v => b.AutoAnswerDelaySeconds = v);
        page.Toggle("Кнопка вызова с пустым номером — повтор", b.RedialOnEmptyCall, v => b.RedialOnEmptyCall = v, "Подставляет последний набранный номер");

        page.Header("Клавиши");
        page.Toggle("Пробел — выключить/включить микрофон", b.SpaceTogglesMute, v => b.SpaceTogglesMute = v, "Работает во время разговора, когда окно AlterPhone активно");
        page.Toggle("Глобальные горячие клавиши", b.GlobalHotkeys, v => b.GlobalHotkeys = v, "Работают, даже когда окно свёрнуто");
        // One line per global hotkey, with the note sized to the number of entries.
        page.Note(string.Join("\n", GlobalHotkeys.Map.Select(m => m.Help)), lines: GlobalHotkeys.Map.Length);
        page.Note("В окне: Enter — позвонить/ответить, Esc — отклонить входящий, Ctrl+H — удержание, Ctrl+R — запись, 0–9 * # — набор или тоновые сигналы.", lines: 2);

        page.Header("Номера");
        // Rules are re-parsed on every edit: lines are trimmed, and any line without => is
        // dropped, so "+7=>8" is stored while a half-typed "+7" is not.
        page.Field("Замена префиксов", Multiline(string.Join(Environment.NewLine, b.NumberRewrites),
            v => b.NumberRewrites = v.Split('\n').Select(l => l.Trim()).Where(l => l.Contains("=>")).ToList(), 90));
        page.Note("По одному правилу в строке, например +7=>8 или 00=>+. Применяется перед набором.");
        // Contacts are rebuilt from scratch on each edit. Each line is split at its first '=',
        // lines with no '=' or an empty number are dropped, and numbers go through
        // NumberRules.Clean. When two lines clean to the same number, the later line's name wins.
        page.Field("Контакты", Multiline(string.Join(Environment.NewLine, _settings.Contacts.Select(kv => $"{kv.Key} = {kv.Value}")),
            v => _settings.Contacts = v.Split('\n').Select(l => l.Split('=', 2)).Where(p => p.Length == 2 && p[0].Trim().Length > 0)
                .GroupBy(p => NumberRules.Clean(p[0])).ToDictionary(g => g.Key, g => g.Last()[1].Trim()), 120));
        page.Note("Формат: номер = имя. Имена показываются при звонках и в истории; добавить можно и из истории (правый клик).");
    }

    /// <summary>
    /// Wraps a multiline TextBox in a card and reports its text with carriage returns stripped, so
    /// callers can split lines on '\n' alone.
    /// </summary>
    private static ThemedPanel Multiline(string value, Action<string> set, int height)
    {
        var panel = new ThemedPanel { Fill = Fill.Card, Radius = 10, Height = height, Padding = new Padding(10, 8, 4, 8) };
        var box = new TextBox
        {
            Multiline = true, AcceptsReturn = true, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill, Text = value, Font = Theme.Font(9.5f), Tag = "text",
            BackColor = Theme.P.Surface, ForeColor = Theme.P.Text,
        };
        box.TextChanged += (_, _) => set(box.Text.Replace("\r", ""));
        panel.Controls.Add(box);
        // Only the background follows a theme change here; it is read from Theme.P each time the
        // event fires.
        Action restyle = () => box.BackColor = Theme.P.Surface;
        Theme.Changed += restyle;
        // Theme.Changed is static: the handler goes with the box, so it keeps no disposed page alive.
        box.Disposed += (_, _) => Theme.Changed -= restyle;
        return panel;
    }

    // ------------------------------------------------------------- о программе

    private void BuildAbout(PageBuilder page)
    {
        // The title is fixed text; the version line below is read from the assembly.
        var title = new TextLabel { Value = "AlterPhone v1 by cymenia", FontSize = 20f, FontStyle = FontStyle.Bold, Height = 40 };
        page.Custom(title);
        // Only major.minor.build are shown, and a missing version leaves that part of the text
        // empty.
        Version? version = typeof(SettingsForm).Assembly.GetName().Version;
        page.Note($"Версия {version?.ToString(3)} · SIP-софтфон для Windows на SIPSorcery", tone: p => p.Muted, lines: 1);
        page.Note("Данные (настройки, история, записи, логи) хранятся в профиле пользователя. Пароли шифруются средствами Windows (DPAPI).", lines: 2);

        FlatButton data = PageBuilder.Button("Папка данных", Glyph.Folder, ButtonStyle.Soft);
        data.Click += (_, _) => OpenFolder(AppPaths.DataDir);
        FlatButton export = PageBuilder.Button("Экспорт настроек", Glyph.Download, ButtonStyle.Soft);
        // Writes a clone with every account password and the upload password emptied; the working
        // settings are not changed.
        export.Click += (_, _) =>
        {
            using var dialog = new SaveFileDialog { FileName = "alterphone-settings.json", Filter = "JSON|*.json" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            AppSettings copy = _settings.Clone();
            foreach (Account a in copy.Accounts) a.ProtectedPassword = "";
            copy.Recording.Upload.ProtectedPassword = "";
            File.WriteAllText(dialog.FileName, copy.ToJson());
        };
        FlatButton import = PageBuilder.Button("Импорт", Glyph.Upload, ButtonStyle.Soft);
        import.Click += (_, _) =>
        {
            // Reads a whole settings file, and a failure to read or parse it only shows a warning.
            using var dialog = new OpenFileDialog { Filter = "JSON|*.json" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                var loaded = AppSettings.FromJson(File.ReadAllText(dialog.FileName));
                foreach (Account a in loaded.Accounts)
                {
                    // A blank imported password is filled from a matching account, matched by Id
                    // or by the same username and server, so importing an exported file keeps the
                    // current passwords.
                    Account? existing = _settings.Accounts.FirstOrDefault(x => x.Id == a.Id || (x.Username == a.Username && x.Server == a.Server));
                    if (string.IsNullOrEmpty(a.ProtectedPassword) && existing != null) a.ProtectedPassword = existing.ProtectedPassword;
                }
                // Only accounts, network, codecs, behavior, interface and contacts are replaced;
                // recording and update settings keep their current values. Nothing takes effect
                // until Save.
                _settings.Accounts = loaded.Accounts;
                _settings.Network = loaded.Network;
                _settings.Codecs = loaded.Codecs;
                _settings.Behavior = loaded.Behavior;
                _settings.Interface = loaded.Interface;
                _settings.Contacts = loaded.Contacts;
                MessageBox.Show(this, "Настройки загружены. Нажмите «Сохранить», чтобы применить.", "AlterPhone");
            }
            catch (Exception ex) { MessageBox.Show(this, "Не удалось прочитать файл: " + ex.Message, "AlterPhone", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        page.Buttons(data, export, import);

        BuildUpdates(page);

        page.Header("Возможности");
        page.Note(string.Join("\n", Features.Select(f => "•  " + f)), tone: p => p.Text, lines: Features.Length);
        page.Note("Иконки: Lucide (ISC). SIP/RTP: SIPSorcery (BSD). Звук: NAudio (MIT).", lines: 1);
    }

    // ------------------------------------------------------- обновления

    private void BuildUpdates(PageBuilder page)
    {
        // Builds the update section inside the About page, reading and writing the clone's update
        // settings.
        UpdateSettings u = _settings.Updates;
        page.Header("Обновления");
        if (_pendingUpdate != null)
            page.Note("Доступна версия " + _pendingUpdate.ParsedVersion.ToString(3) + " — нажмите «Обновить».", tone: p => p.Accent, lines: 1);
        page.Toggle("Проверять обновления автоматически", u.AutoCheck, v => u.AutoCheck = v, "При запуске и раз в 6 часов. Во время разговора не отвлекает — предложит после");
        page.Note("Обновления приходят только с официального сервера updatesoftfone.cymenia.example и проверяются по контрольной сумме.");

        FlatButton check = PageBuilder.Button("Проверить сейчас", Glyph.Refresh, ButtonStyle.Solid);
        FlatButton install = PageBuilder.Button("Обновить", Glyph.Download, ButtonStyle.Solid);
        install.Visible = _pendingUpdate != null;
        var result = new TextLabel { Tone = p => p.Muted, FontSize = 9f, Height = 22 };
        // LastCheck is shown as day.month.year hours:minutes, and a skipped version is appended
        // after it.
        result.Value = u.LastCheck is { } at ? $"Последняя проверка: {at:dd.MM.yyyy HH:mm}" : "Проверок ещё не было";
        if (!string.IsNullOrEmpty(u.SkippedVersion)) result.Value += " · пропущена версия " + u.SkippedVersion;

        // The button acts only while a pending update is still known.
        install.Click += (_, _) => { if (_pendingUpdate != null) OfferInstall(_pendingUpdate); };
        // Runs the check off the UI thread with a 30-second limit against the current version,
        // then updates the label, the install button and the pending update, and offers a found
        // update right away.
        check.Click += async (_, _) =>
        {
            check.Enabled = false;
            result.Tone = p => p.Muted;
            result.Value = "Проверяю…";
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                UpdateCheckResult outcome = await Task.Run(() => _updates.CheckAsync(UpdateService.CurrentVersion, null, cts.Token));
                // LastCheck is recorded before the disposed check, so a check that finishes after
                // the window closed is still written into the clone.
                u.LastCheck = DateTime.Now;
                // If the window closed during the await, its controls are gone and nothing else is
                // touched.
                if (IsDisposed) return;
                _pendingUpdate = outcome.Available;
                install.Visible = outcome.HasUpdate;
                result.Tone = p => p.Green;
                result.Value = outcome.Available is { } fresh
                    ? "Доступна версия " + fresh.ParsedVersion.ToString(3)
                    : "У вас последняя версия — " + outcome.Current.ToString(3);
                if (outcome.Available is { } available) OfferInstall(available);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                result.Tone = p => p.Red;
                result.Value = "Ошибка: " + ex.GetBaseException().Message;
            }
            finally
            {
                if (!IsDisposed) check.Enabled = true;
            }
        };
        page.Buttons(check, install);
        page.Custom(result);
    }

    /// <summary>
    /// Shows the update dialog and acts on its choice. Skip records the version in the clone, drops
    /// the pending update and rebuilds; Install with an installer path stores it in InstallerToRun
    /// and then saves and closes. Any other choice changes nothing.
    /// </summary>
    private void OfferInstall(UpdateManifest manifest)
    {
        using var dialog = new UpdateDialog(_updates, manifest, UpdateService.CurrentVersion);
        dialog.ShowDialog(this);
        if (dialog.Choice == UpdateChoice.Skip)
        {
            // Stored as major.minor.build, the same form in which the status line shows it.
            _settings.Updates.SkippedVersion = manifest.ParsedVersion.ToString(3);
            _pendingUpdate = null;
            Rebuild();
            return;
        }
        if (dialog.Choice == UpdateChoice.Install && dialog.InstallerPath != null)
        {
            InstallerToRun = dialog.InstallerPath;
            // Closing with OK lets the caller read InstallerToRun together with the saved
            // settings.
            SaveAndClose();
        }
    }

    /// <summary>
    /// Creates the folder if needed so the shell has something to open; an exception from either
    /// step is caught and ignored.
    /// </summary>
    private static void OpenFolder(string path)
    {
        try { Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// The timer and ring player are fields, not child controls, so they are disposed here
    /// explicitly.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _meterTimer.Dispose();
            _ringTest.Dispose();
        }
        base.Dispose(disposing);
    }
}
