/*
 * Renders the in-call screen for one focused call and raises events instead of acting on calls
 * itself. The host calls Bind whenever call state changes: Bind switches the focused call,
 * rebuilds the held-call cards and sets each button's enabled, active, caption and glyph state.
 * Two flags, _showPad and _showTransfer, drive what is visible. SyncPanels applies them to
 * visibility, OnLayout places controls for whichever panel is open, and OnPaint draws the header
 * in the space left above the topmost visible control.
 */
using System.Drawing;
using AlterPhone.Core.Models;
using AlterPhone.Core.Sip;

namespace AlterPhone.UI;

/// <summary>Экран разговора — панель без хрома. Один экран на вызов: хост меняет только
/// текст/цвет/видимость.</summary>
public sealed class CallView : ThemedPanel
{
    /// <summary>
    /// Raised from a held card's Resume button with that card's call, not the focused one.
    /// </summary>
    public event Action<Call>? ResumeRequested;
    public event Action<Call>? HangupRequested;
    /// <summary>
    /// Carries the focused call and the trimmed transfer target.
    /// </summary>
    public event Action<Call, string>? TransferRequested;
    public event Action<char>? DtmfPressed;

    /// <summary>
    /// Builds one of the six vertical action tiles; OnLayout later resizes them to the grid cell,
    /// so the Size here is only initial.
    /// </summary>
    private static FlatButton MakeAction(Glyph glyph, string caption) => new()
    {
        Glyph = glyph, Caption = caption, Vertical = true, Style = ButtonStyle.Soft,
        Size = new Size(96, 72), Radius = 18, GlyphSize = 22, CaptionFont = Theme.Font(8.5f),
    };

    public FlatButton Mute { get; } = MakeAction(Glyph.Mic, "Микрофон");
    public FlatButton Hold { get; } = MakeAction(Glyph.Pause, "Удержать");
    public FlatButton KeypadButton { get; } = MakeAction(Glyph.Keypad, "Кнопки");
    public FlatButton Record { get; } = MakeAction(Glyph.Record, "Запись");
    public FlatButton Transfer { get; } = MakeAction(Glyph.PhoneForward, "Перевод");
    public FlatButton AddCall { get; } = MakeAction(Glyph.Plus, "Ещё вызов");
    public FlatButton Hangup { get; } = new()
    {
        Glyph = Glyph.PhoneOff, Style = ButtonStyle.Solid, Circle = true,
        Size = new Size(66, 66), GlyphSize = 28, Tint = () => Theme.P.Red,
    };
    public Keypad Dtmf { get; } = new() { Compact = true, Visible = false };
    public InputBox TransferTo { get; } = new()
    {
        Glyph = Glyph.PhoneForward, Placeholder = "Номер для перевода", Visible = false,
    };
    public FlatButton TransferGo { get; } = new()
    {
        Caption = "Перевести", Style = ButtonStyle.Solid, Height = 36, Radius = 10, Visible = false,
    };
    public FlatButton TransferCancel { get; } = new()
    {
        Glyph = Glyph.Close, Style = ButtonStyle.Ghost, Size = new Size(36, 36), Visible = false,
    };
    /// <summary>
    /// Lets the host see whether the transfer row is open.
    /// </summary>
    public bool TransferOpen => _showTransfer;

    /// <summary>
    /// Pool of cards kept in step with the held-call list by Bind; cards are reused in order and
    /// only the tail is added or removed.
    /// </summary>
    private readonly List<HeldCallCard> _held = [];
    private Call? _call;
    private bool _showPad, _showTransfer;

    public CallView()
    {
        Fill = Fill.Background;
        Controls.AddRange(new Control[]
        {
            Mute, Hold, KeypadButton, Record, Transfer, AddCall, Hangup, Dtmf,
            TransferTo, TransferGo, TransferCancel,
        });
        // Микрофон/запись — красные когда активны; удержание — янтарное.
        Mute.Tint = () => Theme.P.Red;
        Record.Tint = () => Theme.P.Red;
        Hold.Tint = () => Theme.P.Amber;
        // The keypad and transfer panels are mutually exclusive: opening either one closes the
        // other.
        KeypadButton.Click += (_, _) => { _showPad = !_showPad; _showTransfer = false; SyncPanels(); };
        Transfer.Click += (_, _) =>
        {
            _showTransfer = !_showTransfer;
            _showPad = false;
            SyncPanels();
            // Focus is moved only after SyncPanels has made the box visible.
            if (_showTransfer) TransferTo.Box.Focus();
        };
        TransferCancel.Click += (_, _) => { _showTransfer = false; SyncPanels(); };
        TransferGo.Click += (_, _) => SubmitTransfer();
        // Клавиатура внутри поля перевода: Enter — перевести, Esc — закрыть.
        TransferTo.Box.KeyDown += (_, e) =>
        {
            // SuppressKeyPress stops the Enter or Escape key from also reaching the text box.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; SubmitTransfer(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true;_showTransfer = false;SyncPanels(); }
        };
        Dtmf.KeyPressed += c => DtmfPressed?.Invoke(c);
        TransferTo.Box.Tag = "text";
    }

    /// <summary>
    /// Blank or whitespace-only input and having no focused call both make this a no-op, so the row
    /// stays open. On success the box is cleared and the row closes.
    /// </summary>
    private void SubmitTransfer()
    {
        if (_call is null || TransferTo.Text.Trim().Length == 0) return;
        TransferRequested?.Invoke(_call, TransferTo.Text.Trim());
        TransferTo.Text = "";
        _showTransfer = false;
        SyncPanels();
    }

    /// <summary>
    /// Hiding the keypad leaves the transfer state untouched; showing it closes the transfer row.
    /// </summary>
    public void ShowKeypad(bool show) { _showPad = show; if (show) _showTransfer = false; SyncPanels(); }

    /// <summary>
    /// Applies the two flags to visibility and active highlights, then relayouts.
    /// </summary>
    private void SyncPanels()
    {
        Dtmf.Visible = _showPad;
        TransferTo.Visible = TransferGo.Visible = TransferCancel.Visible = _showTransfer;
        KeypadButton.Active = _showPad;
        Transfer.Active = _showTransfer;
        // Пока открыта клавиатура, кнопки действий прячутся — место под панелью.
        foreach (var b in new[] { Mute, Hold, Record, AddCall })
            b.Visible = !_showPad;

        // The keypad button stays visible in both modes because it doubles as the close button
        // while the pad is open.
        KeypadButton.Visible = true;
        Transfer.Visible = !_showPad;
        PerformLayout();
        Invalidate();
    }

    /// <summary>Привязывает экран к вызову. <paramref name="others"/> — остальные вызовы этого движка:
    /// их карточки ниже, а «удержать» здесь относится именно к focus (у каждого вызова свои кнопки).</summary>
    public void Bind(Call? focus, IReadOnlyList<Call> others, bool muted)
    {
        // The panels are reset only when the focused call changes, so repeated Bind calls for the
        // same call keep the keypad or transfer row open.
        if (!ReferenceEquals(_call, focus))
        {
            _showPad = false;
            _showTransfer = false;
            _call = focus;
            SyncPanels();
        }

        // Held cards are every other call except the focused one and incoming calls, in the order
        // given.
        var held = others.Where(c => !ReferenceEquals(c, focus) && c.State != CallState.Incoming).ToList();
        while (_held.Count < held.Count)
        {
            var card = new HeldCallCard();
            // The handlers read card.Call at click time, so rebinding a reused card redirects its
            // buttons without resubscribing.
            card.Resume.Click += (_, _) => { if (card.Call is not null) ResumeRequested?.Invoke(card.Call); };
            card.End.Click += (_, _) => { if (card.Call is not null) HangupRequested?.Invoke(card.Call); };
            _held.Add(card);
            Controls.Add(card);
        }
        while (_held.Count > held.Count)
        {
            var last = _held[^1];
            _held.RemoveAt(_held.Count - 1);
            Controls.Remove(last);
            // Removed cards are disposed, which also releases their tooltip and theme
            // subscription.
            last.Dispose();
        }
        for (var i = 0; i < held.Count; i++) _held[i].Bind(held[i]);

        // Hold, record and transfer need a call that is connected or on hold; dialing and ringing
        // states leave them disabled.
        var engaged = focus?.State is CallState.Connected or CallState.OnHold;

        Mute.Active = muted;
        Mute.Glyph = muted ? Glyph.MicOff : Glyph.Mic;
        Mute.Caption = muted ? "Микрофон выкл" : "Микрофон";
        Hold.Enabled = engaged;
        Hold.Active = focus?.State == CallState.OnHold;
        Hold.Caption = Hold.Active ? "Вернуть" : "Удержать";
        Hold.Glyph = Hold.Active ? Glyph.Play : Glyph.Pause;
        Record.Enabled = engaged;
        Record.Active = focus?.IsRecording ?? false;
        Record.Caption = Record.Active ? "Идёт запись" : "Запись";
        Transfer.Enabled = engaged;
        // Клавиатура нужна на соединённом вызове; «Ещё вызов» — пока незавершённых линий меньше четырёх.
        KeypadButton.Enabled = focus?.State == CallState.Connected;
        // Counts every non-ended call in others against CallManager.MaxCalls, so incoming calls
        // also use up a slot.
        AddCall.Enabled = focus is not null
            && others.Count(c => c.State != CallState.Ended) < CallManager.MaxCalls;

        // Closes the pad if the call stops being connected while it is open, for example when it
        // is put on hold.
        if (!KeypadButton.Enabled && _showPad) ShowKeypad(false);
        PerformLayout();
        Invalidate();
    }

    /// <summary>
    /// Stacks held cards from the top, anchors Hangup 88 px above the bottom edge, and places
    /// either the keypad or a 3×2 action grid above Hangup. Example at width 360: panelW = min(320,
    /// 312) = 312 and colW = (312 − 16) / 3 = 98.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        var w = Width;
        const int inset = 20;
        const int gap = 8;

        // Удержанные собеседники — карточками сверху.
        var y = 12;
        foreach (var card in _held)
        {
            card.SetBounds(inset, y, w - inset * 2, 50);
            y += 56;
        }
        // Records where the header starts, below the last card, for OnPaint and the keypad height
        // limit.
        _headerTop = y + 6;

        var bottom = Height - 66 - 22;
        Hangup.Location = new Point((w - 66) / 2, bottom);

        var panelW = Math.Min(w - inset * 2, 312);
        var colW = (panelW - gap * 2) / 3;
        const int rowH = 70;
        var rowsH = rowH * 2 + 10;
        // The two 70 px rows plus a 10 px gap take 150 px, ending 22 px above Hangup.
        var top = bottom - 22 - rowsH;
        var left = (w - panelW) / 2;

        if (_showPad)
        {
            // The pad is 210 px tall when there is room, shrinks so it leaves 170 px of header
            // space, and never goes below 150. At 210 px its width is min(312, 262) = 262.
            var padH = Math.Min(rowsH + 60, bottom - 22 - (_headerTop + 170));
            padH = Math.Max(150, padH);
            // Не разъезжаемся вширь на широком окне: держим пропорцию и ставим по центру колонки.
            var padW = Math.Min(panelW, (int)(padH * 1.25));
            Dtmf.SetBounds((w - padW) / 2, bottom - 22 - padH, padW, padH);
            // In pad mode the keypad button moves beside Hangup and turns into a close icon.
            KeypadButton.SetBounds(w - inset - 46, bottom + 12, 46, 42);
            KeypadButton.Caption = "";
            KeypadButton.Glyph = Glyph.Close;
        }
        else
        {
            KeypadButton.Caption = "Кнопки";
            KeypadButton.Glyph = Glyph.Keypad;
            var actions = new[] { Mute, Hold, KeypadButton, Record, Transfer, AddCall };
            for (var i = 0; i < actions.Length; i++)
                actions[i].SetBounds(left + i % 3 * (colW + gap), top + i / 3 * (rowH + 10), colW, rowH);
        }

        if (_showTransfer)
        {
            // Строка ввода над рядами кнопок, кнопки — сразу справа от неё.
            var fy = top - 46;
            // The input takes what remains of panelW after the 110 px button, the 36 px cancel
            // button and two 6 px gaps. At a panelW of 312 this is 154 px.
            TransferTo.SetBounds(left, fy, panelW - 36 - 110 - 12, 36);
            TransferGo.SetBounds(TransferTo.Right + 6, fy, 110, 36);
            TransferCancel.SetBounds(TransferGo.Right + 6, fy, 36, 36);
        }
    }

    private int _headerTop;

    /// <summary>
    /// Draws the avatar, name, number, status line and info chips from _headerTop down to the
    /// topmost visible control. Parts are dropped as space runs out.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var call = _call;
        if (call is null) return;
        var g = e.Graphics;
        Theme.Smooth(g);
        var t = Theme.P;
        var w = Width;
        // In pad mode Mute is hidden but keeps its last bounds. The pad is checked before Mute, so
        // the header ends above whichever panel is actually shown.
        var bottom = (_showTransfer ? TransferTo.Top : _showPad ? Dtmf.Top : Mute.Top) - 8;
        var y = _headerTop;

        var avail = bottom - y;
        // For example, 220 px of space gives a 64 px avatar with 15 px initials. Space of 190 px
        // or less drops the avatar.
        var avatarSize = avail > 250 ? 92 : avail > 190 ? 64 : 0;
        if (avatarSize > 0)
        {
            var ring = new RectangleF((w - avatarSize) / 2f, y, avatarSize, avatarSize);
            // The colour is derived from the number's hash, so a given number keeps the same
            // colour while the process runs.
            var avatarColor = Theme.AccountColor(Math.Abs(call.Number.GetHashCode()));
            if (call.State == CallState.Connected)
            {
                using var halo = new SolidBrush(Theme.Alpha(t.Green, 26));
                g.FillEllipse(halo, RectangleF.Inflate(ring, 10, 10));
            }
            Avatar.Draw(g, ring, Avatar.InitialsOf(call.DisplayName), avatarColor, null, t.Background,
                avatarSize > 70 ? 22 : 15);
            y += avatarSize + 14;
        }

        Theme.Text(g, call.DisplayName, Theme.Font(16, FontStyle.Bold), t.Text,
            new RectangleF(16, y, w - 32, 30), StringAlignment.Center, ellipsis: true);
        y += 30;
        // The number line is skipped when it only repeats the display name, ignoring case.
        if (!string.Equals(call.DisplayName, call.Number, StringComparison.OrdinalIgnoreCase))
        {
            Theme.Text(g, call.Number, Theme.Font(10), t.Muted,
                new RectangleF(16, y, w - 32, 20), StringAlignment.Center, ellipsis: true);
            y += 22;
        }

        // A connected call shows its duration in green, with any status text appended. A held call
        // shows amber text with its duration. Any other state shows the status text, or a
        // placeholder when the status is empty.
        var (statusText, statusColor) = call.State switch
        {
            CallState.Connected => (NumberRules.FormatDuration(call.Duration), t.Green),
            CallState.OnHold => ("На удержании · " + NumberRules.FormatDuration(call.Duration), t.Amber),
            _ => (string.IsNullOrEmpty(call.Status) ? "Вызов…" : call.Status, t.Accent),
        };
        if (call.State == CallState.Connected && !string.IsNullOrEmpty(call.Status))
            statusText += " · " + call.Status;
        Theme.Text(g, statusText, Theme.Font(12, call.State == CallState.Connected ? FontStyle.Bold : FontStyle.Regular),
            statusColor, new RectangleF(16, y + 2, w - 32, 24), StringAlignment.Center, ellipsis: true);
        y += 32;

        // Аккаунт этого вызова, кодек и состояние линии. Высота фиксирована.
        if (y + 26 > bottom) return;
        var pieces = new List<(string, Color, Glyph)>
        {
            (call.Account.Username, t.Muted, Glyph.User),
        };
        if (call.Codec.Length > 0) pieces.Add((call.Codec.ToUpperInvariant(), t.Muted, Glyph.Music));
        if (call.IsRecording) pieces.Add(("REC", t.Red, Glyph.Record));
        if (call.RemoteHold) pieces.Add(("вас удерживают", t.Amber, Glyph.Pause));

        var font = Theme.Font(8.5f);
        // Each chip is its text width plus 34 px for the icon and padding. The chips, 6 px gaps
        // and the optional quality badge are centred together as one row.
        var widths = pieces.Select(p => g.MeasureString(p.Item1, font).Width + 34).ToList();
        // На соединённом вызове справа ещё индикатор качества — под него резервируется место.
        var qualityW = call.State == CallState.Connected ? 40f : 0;
        var total = widths.Sum() + (pieces.Count - 1) * 6 + (qualityW > 0 ? qualityW + 6 : 0);
        var x = (w - total) / 2f;
        for (var i = 0; i < pieces.Count; i++)
        {
            var r = new RectangleF(x, y, widths[i], 24);
            Theme.FillRound(g, t.SurfaceAlt, r, 12);
            Icons.Draw(g, pieces[i].Item3, new RectangleF(r.X + 9, r.Y + 6, 12, 12), pieces[i].Item2, 2.2f);
            Theme.Text(g, pieces[i].Item1, font, pieces[i].Item2,
                new RectangleF(r.X + 25, r.Y, r.Width - 28, r.Height), ellipsis: true);
            x += widths[i] + 6;
        }

        if (qualityW > 0)
        {
            // Индикатор качества связи: три полоски.
            var r = new RectangleF(x, y, qualityW, 24);
            Theme.FillRound(g, t.SurfaceAlt, r, 12);
            var q = call.Quality;
            // Quality 3 or more lights all three bars green, 2 lights two amber and 1 lights one
            // red. Zero or a negative value lights none.
            var qc = q >= 3 ? t.Green : q == 2 ? t.Amber : q == 1 ? t.Red : t.Faint;
            for (var i = 0; i < 3; i++)
            {
                // Bar heights are 5, 8.5 and 12 px, bottom-aligned 6 px above the badge's lower
                // edge.
                var h = 5 + i * 3.5f;
                using var bar = new SolidBrush(i < Math.Max(q, 0) ? qc : t.Border);
                g.FillRectangle(bar, r.X + 11 + i * 7, r.Bottom - 6 - h, 4.5f, h);
            }
        }
    }
}
