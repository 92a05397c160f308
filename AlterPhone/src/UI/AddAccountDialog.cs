/*
 * Collects SIP accounts either from pasted text, parsed line by line with AccountParser.ParseMany,
 * or from four separate fields that are checked on every keystroke, and on Add puts the resulting
 * Account objects into Result. In text mode every edit runs Reparse, which fills _results, the
 * preview strip and the Add button. In fields mode every edit runs Revalidate, which sets
 * _fromFields only when all fields pass. Commit reads whichever source FieldsMode selects; if no
 * text line parsed, it guesses the fields with AccountParser.Guess and switches mode instead of
 * closing. A login and server that already exist, compared case-insensitively, become an updated
 * clone rather than a new account.
 */
namespace AlterPhone.UI;

using System.Drawing;
using System.Windows.Forms;
using AlterPhone.Core.Models;

/// <summary>
/// Диалог добавления учёток. Два режима: «Строкой» — список
/// login:pass:server[:port] или столбиком логин, пароль, ip:порт; «По
/// полям» — отдельные поля. Если текст не разобрался, диалог сам предложит
/// заполнить поля.
/// </summary>
public sealed class AddAccountDialog : ThemedForm
{
    /// <summary>Новые или обновлённые учётки после закрытия с результатом OK.</summary>
    public List<Account> Result { get; } = new();

    /// <summary>
    /// Only read here: Accounts for spotting existing logins and numbering colours, Network for the
    /// default port and transport; this class adds nothing to settings.Accounts, new and updated
    /// accounts go only into Result.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Index 0 is the text mode and index 1 the fields mode; FieldsMode and Commit rely on that
    /// order.
    /// </summary>
    private readonly Segmented _mode;
    private readonly TextBox _input;
    private readonly ThemedPanel _inputFrame;
    private readonly ParsePreview _preview;
    private readonly ThemedPanel _fields;
    private readonly InputBox _login, _password, _server, _port;
    private readonly FlatButton _showPassword;
    private readonly TextLabel _fieldsResult;
    private readonly FlatButton _add, _cancel;
    private readonly TextLabel _title, _hint;
    private readonly ToolTip _tips;
    /// <summary>
    /// Label and field pairs in display order; LayoutAll stacks them top to bottom and SwitchMode
    /// focuses the first empty one.
    /// </summary>
    private readonly List<(TextLabel Label, InputBox Box)> _rows = new();

    /// <summary>
    /// Last parse of the text box, kept current by TextChanged; Commit reads it instead of parsing
    /// again.
    /// </summary>
    private IReadOnlyList<ParseResult> _results;
    /// <summary>
    /// Non-null only while the last Revalidate found every field valid; Commit in fields mode adds
    /// exactly this account.
    /// </summary>
    private ParsedAccount? _fromFields;

    private bool FieldsMode => _mode.Selected == 1;

    public AddAccountDialog(AppSettings settings, string initial = "")
    {
        _settings = settings;
        Text = "Добавить аккаунт — AlterPhone";
        ClientSize = new Size(520, 540);
        MinimumSize = new Size(440, 480);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MaximizeBox = MinimizeBox = false;
        KeyPreview = true;
        _results = Array.Empty<ParseResult>();

        _mode = new Segmented { Height = 34 };
        _mode.Items.AddRange(new[] { "Строкой", "По полям" });

        _input = new TextBox
        {
            Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.None,
            BorderStyle = BorderStyle.None, WordWrap = false,
            Font = new Font(FontFamily.GenericMonospace, 10.5f),
        };
        _inputFrame = new ThemedPanel { Fill = Fill.Card, Radius = 12, Padding = new Padding(12, 10, 6, 10) };
        _preview = new ParsePreview();

        _fields = new ThemedPanel { Fill = Fill.Transparent, Visible = false };
        _login = new InputBox { Placeholder = "Например, 101" };
        _password = new InputBox { Placeholder = "Пароль SIP-аккаунта" };
        _password.Box.UseSystemPasswordChar = true;
        _server = new InputBox { Placeholder = "IP или домен, можно с :портом" };
        _port = new InputBox { Placeholder = $"{settings.Network.DefaultPort} — по умолчанию" };
        _showPassword = new FlatButton { Glyph = Glyph.Eye, Style = ButtonStyle.Ghost, Size = new Size(34, 34), Radius = 10, GlyphSize = 16 };
        _tips = new ToolTip();
        _tips.SetToolTip(_showPassword, "Показать пароль");
        foreach (var (label, box) in new[]
        {
            ("Логин", _login), ("Пароль", _password), ("Сервер", _server), ("Порт", _port),
        })
        {
            var l = new TextLabel { Value = label, Tone = p => p.Text, FontSize = 9.5f, Height = 20 };
            _rows.Add((l, box));
            box.Box.Tag = "text";
            // Every field edit revalidates, including the edits made by FillFields and
            // MovePortOutOfServer; Revalidate ignores them in text mode.
            box.Box.TextChanged += (_, _) => Revalidate();
            _fields.Controls.Add(l);
            _fields.Controls.Add(box);
        }
        _fields.Controls.Add(_showPassword);
        _fieldsResult = new TextLabel { FontSize = 9.5f, Height = 44, Wrap = true, VAlign = StringAlignment.Near };
        _fields.Controls.Add(_fieldsResult);

        _server.Box.Leave += (_, _) => MovePortOutOfServer();
        // Blocks typed non-digits but lets control keys such as Backspace through; pasted text is
        // not filtered, so Revalidate still checks the number.
        _port.Box.KeyPress += (_, e) => e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar);
        _showPassword.Click += (_, _) =>
        {
            // Each click flips masking, and Active is lit while the password is visible.
            _password.Box.UseSystemPasswordChar = !_password.Box.UseSystemPasswordChar;
            _showPassword.Active = !_password.Box.UseSystemPasswordChar;
        };

        _add = new FlatButton { Caption = "Добавить", Style = ButtonStyle.Solid, Height = 38, Radius = 10, Glyph = Glyph.Plus };
        _cancel = new FlatButton { Caption = "Отмена", Style = ButtonStyle.Soft, Height = 38, Radius = 10 };
        _title = new TextLabel { Value = "Добавить аккаунт", FontSize = 15f, FontStyle = FontStyle.Bold, Height = 30 };
        _hint = new TextLabel { Tone = p => p.Muted, FontSize = 9f, Height = 36, Wrap = true, VAlign = StringAlignment.Near };

        _inputFrame.Controls.Add(_input);
        _input.Dock = DockStyle.Fill;
        _input.Text = initial;

        Controls.AddRange(new Control[] { _title, _hint, _mode, _inputFrame, _preview, _fields, _add, _cancel });

        _mode.SelectedChanged += (_, _) => SwitchMode();
        _input.TextChanged += (_, _) => Reparse();
        _add.Click += (_, _) => Commit();
        _cancel.Click += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            // Ctrl+Enter commits in either mode; plain Enter commits only in fields mode, while in
            // text mode it reaches the multiline box as a new line. KeyPreview lets the form see
            // the key first, and SuppressKeyPress stops the Enter that committed from also typing
            // a line break.
            if (e.KeyCode == Keys.Enter && (e.Control || (FieldsMode && !e.Shift)))
            {
                e.SuppressKeyPress = true;
                Commit();
            }
            else if (e.KeyCode == Keys.Escape) Close();
        };
        Resize += (_, _) => LayoutAll();
        // The caret goes to the end so typing continues any initial text; a selection made at
        // load (pasted accounts) stays, so the first keystroke replaces it.
        Shown += (_, _) => { _input.Focus(); if (_input.SelectionLength == 0) _input.SelectionStart = _input.Text.Length; };
        // SwitchMode sets visibility, hint and layout for the starting mode; Reparse then covers
        // the initial text and returns at once in fields mode.
        SwitchMode();
        Reparse();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        _input.BackColor = Theme.P.Surface;
        _input.ForeColor = Theme.P.Text;
        // Если в буфере учётки — подставим их и сразу покажем разбор.
        if (_input.Text.Length == 0 && Clipboard.ContainsText())
        {
            var clip = Clipboard.GetText();
            // Clipboard text is used only when the box is empty, at least one line parses and it
            // is under 10000 characters; setting Text fires TextChanged, so the preview fills at
            // once, and SelectAll lets the first keystroke replace it.
            if (AccountParser.ParseMany(clip).Any(r => r.Ok) && clip.Length < 10000)
            {
                _input.Text = clip.Trim();
                _input.SelectAll();
            }
        }
    }

    private void SwitchMode()
    {
        var fieldsMode = FieldsMode;
        // Text mode shows the input and its preview, fields mode only the field panel.
        _inputFrame.Visible = _preview.Visible = !fieldsMode;
        _fields.Visible = fieldsMode;
        _hint.Value = fieldsMode
            ? $"Заполните поля по очереди. Порт можно не указывать — будет {_settings.Network.DefaultPort}, или написать сервер вместе с портом: 10.0.0.5:5080."
            : $"Вставьте login:pass:server[:port] — по одному на строку — или столбиком: логин, пароль, ip:порт. Порт по умолчанию {_settings.Network.DefaultPort}.";
        LayoutAll();
        if (fieldsMode)
        {
            Revalidate();
            (_rows.FirstOrDefault(r => r.Box.Text.Length == 0).Box ?? _login).Box.Focus();
        }
        else
        {
            Reparse();
            _input.Focus();
        }
    }

    private void LayoutAll()
    {
        const int m = 22, marginY = 18;
        var w = ClientSize.Width - m * 2;
        _title.SetBounds(m, marginY, w, 30);
        _hint.SetBounds(m, 52, w, 38);
        _mode.SetBounds(m, 96, 240, 34);

        const int contentTop = 142;
        var buttonY = ClientSize.Height - marginY - 38;
        _add.SetBounds(ClientSize.Width - m - 190, buttonY, 190, 38);
        _cancel.SetBounds(_add.Left - 10 - 110, buttonY, 110, 38);

        // Предпросмотр разбора — полоска над кнопками.
        var previewH = Math.Min(150, Math.Max(64, (buttonY - contentTop - 24) / 2));
        _preview.SetBounds(m, buttonY - 14 - previewH, w, previewH);

        _inputFrame.SetBounds(m, contentTop, w, _preview.Top - 10 - contentTop);
        _fields.SetBounds(m, contentTop, w, buttonY - 10 - contentTop);

        var y = 4;
        const int labelW = 90;
        foreach (var (label, box) in _rows)
        {
            label.SetBounds(0, y + 8, labelW, 20);
            // The password row loses 42 pixels for the 34-pixel eye button and its gap; at width
            // 520, w is 476, the password box is 342 wide and the button spans 438..472. The port
            // box is capped at 180.
            var width = w - labelW - (box == _password ? 42 : 0) - 2;
            box.SetBounds(labelW, y, box == _port ? Math.Min(180, width) : width, 36);
            if (box == _password) _showPassword.SetBounds(labelW + width + 6, y + 1, 34, 34);
            y += 48;
        }
        _fieldsResult.SetBounds(labelW, y + 2, w - labelW, 44);
    }

    private void Reparse()
    {
        // Fields mode skips parsing; SwitchMode calls Reparse on the way back so the preview
        // catches up.
        if (FieldsMode) return;
        _results = AccountParser.ParseMany(_input.Text);
        var ok = _results.Count(r => r.Ok);
        var known = KnownAccounts();
        // Parsed lines show the effective login, server, port and transport, with a note when that
        // login and server already exist; failed lines are cut to 40 characters plus an ellipsis
        // and carry the parser's error.
        _preview.Bind(_results.Select(r => r.Ok
            ? (true, Describe(r.Account!), known.Contains(Key(r.Account!)) ? "уже добавлен — обновится пароль" : "")
            : (false, r.Line.Length > 40 ? r.Line[..40] + "…" : r.Line, r.Error ?? "")).ToList());

        // Нечего добавить, и строки не разобрались — предлагаем поля вместо тупика.
        var toFields = ok == 0 && _results.Count > 0;
        _add.Enabled = ok > 0 || toFields;
        _add.Glyph = toFields ? Glyph.ChevronRight : Glyph.Plus;
        _add.Caption = toFields ? "Заполнить по полям" : ok > 1 ? $"Добавить ({ok})" : "Добавить";
        _add.Invalidate();
    }

    private void FillFields(string text)
    {
        // A guess with no port leaves the port field empty, so the default applies.
        var guess = AccountParser.Guess(text);
        _login.Text = guess.Username;
        _password.Text = guess.Password;
        _server.Text = guess.Server;
        _port.Text = guess.Port?.ToString() ?? "";
    }

    private void MovePortOutOfServer()
    {
        var raw = _server.Text.Trim();
        var i = raw.LastIndexOf(':');
        // Splits at the last colon, so "pbx:5080" becomes server "pbx" and port 5080. Nothing
        // moves when the colon is first, the suffix is not 1..65535, or a port is already typed.
        if (i <= 0 || !int.TryParse(raw[(i + 1)..], out var port) || port is <= 0 or > 65535
            || _port.Text.Trim().Length != 0) return;
        _server.Text = raw[..i];
        _port.Text = port.ToString();
    }

    private void Revalidate()
    {
        if (!FieldsMode) return;
        _fromFields = null;
        var login = _login.Text.Trim();
        var password = _password.Text;
        var server = _server.Text.Trim();
        var portText = _port.Text.Trim();

        string? error = null;
        int? port = null;
        if (login.Length == 0) error = "Укажите логин (номер)";
        else if (login.Contains(' ')) error = "В логине не должно быть пробелов";
        else if (password.Length == 0) error = "Укажите пароль";
        else if (server.Length == 0) error = "Укажите сервер — IP или домен";
        else if (!AccountParser.TrySplitHostPort(server, out server, out port)) error = "Сервер не похож на IP или домен";
        else if (portText.Length > 0 && (!int.TryParse(portText, out var p) || p is <= 0 or > 65535)) error = "Порт — число от 1 до 65535";
        else if (portText.Length > 0) port = int.Parse(portText);

        if (error is not null)
        {
            // The message stays muted while login, password and server are all empty, as on a
            // fresh form, and turns amber once anything is typed.
            _fieldsResult.Tone = p => login.Length + password.Length + server.Length == 0 ? p.Muted : p.Amber;
            _fieldsResult.Value = error;
        }
        else
        {
            // Transport stays null, and a null port means the default port, as Describe shows.
            var parsed = new ParsedAccount(login, password, server, port, null);
            _fromFields = parsed;
            var known = KnownAccounts().Contains(Key(parsed));
            _fieldsResult.Tone = p => p.Green;
            _fieldsResult.Value = "Готово к добавлению: " + Describe(parsed)
                + (known ? "\nУже добавлен — обновится пароль и порт" : "");
        }
        // Caption and glyph are reset because Reparse may have left the "Заполнить по полям"
        // variant from text mode.
        _add.Enabled = _fromFields is not null;
        _add.Glyph = Glyph.Plus;
        _add.Caption = "Добавить";
        _add.Invalidate();
    }

    /// <summary>
    /// Lowercased login and server, the same key as Key, so matching ignores case just as Commit
    /// does.
    /// </summary>
    private HashSet<(string, string)> KnownAccounts() =>
        _settings.Accounts.Select(a => (a.Username.ToLowerInvariant(), a.Server.ToLowerInvariant())).ToHashSet();

    private static (string, string) Key(ParsedAccount a) => (a.Username.ToLowerInvariant(), a.Server.ToLowerInvariant());

    private string Describe(ParsedAccount a)
    {
        // Missing port and transport fall back to the network defaults, so the description shows
        // what the account will actually use.
        var port = a.Port ?? _settings.Network.DefaultPort;
        var transport = (a.Transport ?? _settings.Network.DefaultTransport).ToString().ToUpperInvariant();
        return $"{a.Username} @ {a.Server}:{port} · {transport}";
    }

    private void Commit()
    {
        List<ParsedAccount> toAdd;
        if (FieldsMode)
        {
            if (_fromFields is null) return;
            toAdd = new List<ParsedAccount> { _fromFields };
        }
        else
        {
            // A login@server given on several lines is one account; its last line wins.
            toAdd = _results.Where(r => r.Ok).Select(r => r.Account!).GroupBy(Key).Select(g => g.Last()).ToList();
            // The text had entries but none parsed: the dialog stays open with guessed fields in
            // fields mode; empty text does nothing.
            if (toAdd.Count == 0)
            {
                // Строки не разобрались — поля вместо тупика.
                if (_results.Count == 0) return;
                FillFields(_input.Text);
                _mode.Selected = 1;
                return;
            }
        }

        // New accounts take colour indexes after the existing ones, so with 3 accounts two new
        // ones get 3 and 4; updated clones keep theirs.
        var nextColor = _settings.Accounts.Count;
        foreach (var parsed in toAdd)
        {
            var existing = _settings.Accounts.FirstOrDefault(a =>
                string.Equals(a.Username, parsed.Username, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Server, parsed.Server, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // Те же логин и сервер — это обновление, а не дубль.
                var updated = existing.Clone();
                updated.Password = parsed.Password;
                // A port equal to the default is stored as null so the account keeps following the
                // default; with a default of 5060, 5060 becomes null and 5080 stays 5080. An
                // absent port or transport leaves the existing value, while the password is always
                // replaced.
                if (parsed.Port is not null)
                    updated.Port = parsed.Port == _settings.Network.DefaultPort ? null : parsed.Port;
                if (parsed.Transport is not null)
                    updated.Transport = parsed.Transport == _settings.Network.DefaultTransport ? null : parsed.Transport;
                Result.Add(updated);
                continue;
            }
            var account = AccountParser.ToAccount(parsed, _settings);
            account.ColorIndex = nextColor++;
            Result.Add(account);
        }
        // Only this path sets OK; Cancel, Escape and the title-bar close leave the default result,
        // and Result should then be ignored.
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        // The ToolTip is not in Controls, so it is disposed here.
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Смотровая лента разбора: как строки распознались.</summary>
    private sealed class ParsePreview : ThemedControl
    {
        /// <summary>
        /// Replaces the whole list and repaints; one item per parse result, in input order.
        /// </summary>
        public void Bind(List<(bool Ok, string Text, string Note)> items)
        {
            _items = items;
            Invalidate();
        }

        private List<(bool Ok, string Text, string Note)> _items = new();

        protected override void Render(Graphics g)
        {
            var p = Theme.P;
            if (_items.Count == 0)
            {
                // With nothing to show, a sample line hints at the expected format.
                Theme.Text(g, "Пример: 101:Secr3t:pbx.example.ru:5060", Theme.Font(9f), p.Faint,
                    new RectangleF(4, 0, Width - 8, 24), StringAlignment.Near, StringAlignment.Center, true);
                return;
            }
            var ok = _items.Count(i => i.Ok);
            // The header reads all parsed, none parsed with a pointer to the fields button, or "ok
            // of total".
            var head = ok == _items.Count ? $"Распознано: {ok}"
                : ok == 0 ? "Не удалось разобрать — нажмите «Заполнить по полям»"
                : $"Распознано: {ok} из {_items.Count}";
            Theme.Text(g, head, Theme.Font(8.5f, FontStyle.Bold), ok == 0 ? p.Amber : p.Muted,
                new RectangleF(2, 0, Width, 20), StringAlignment.Near, StringAlignment.Center, true);

            float y = 24;
            foreach (var (good, text, note) in _items)
            {
                // Rows are 26 pixels apart with no scrolling; a row that would pass the bottom
                // edge and all rows after it are not drawn.
                if (y + 24 > Height) break;
                var color = good ? p.Green : p.Red;
                var dot = new RectangleF(2, y + 3, 18, 18);
                using (var b = new SolidBrush(Theme.Alpha(color, 40))) g.FillEllipse(b, dot);
                Icons.Draw(g, good ? Glyph.Check : Glyph.Close, RectangleF.Inflate(dot, -4, -4), color, 3);
                var font = Theme.Font(9f);
                // The text box is as wide as the text, capped at the control width, so the note
                // starts right after it; notes are amber on parsed lines and red on failed ones.
                var width = Math.Min(g.MeasureString(text, font).Width + 4, Width - 30);
                Theme.Text(g, text, font, p.Text, new RectangleF(28, y, width, 24), StringAlignment.Near, StringAlignment.Center, true);
                if (note.Length > 0)
                    Theme.Text(g, note, Theme.Font(8.5f), good ? p.Amber : p.Red,
                        new RectangleF(28 + width + 6, y, Width - width - 36, 24), StringAlignment.Near, StringAlignment.Center, true);
                y += 26;
            }
        }
    }
}
