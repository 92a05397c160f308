/*
 * Owner-drawn themed controls: a flat button, a toggle switch, a level slider with a segmented
 * meter, a text input with an icon and placeholder, a segmented selector, a text label, and avatar
 * drawing helpers. The controls take their colors from Theme.P while painting and draw through the
 * Theme fill, stroke and text helpers and the vector glyphs from Icons. Setters that change what
 * is shown call Invalidate, so the next paint shows the new state. Checked, Value and Selected
 * raise their change event only when the stored value actually changes.
 */
using System.ComponentModel;

namespace AlterPhone.UI;


/// <summary>Кнопка в едином стиле. Glyph рисуется векторно (Icons.cs), без зависимости от шрифтов эмодзи.</summary>
public class FlatButton : ThemedControl
{
    private Glyph _glyph;
    private bool _active;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Glyph Glyph { get => _glyph; set { _glyph = value; Invalidate(); } }
    /// <summary>
    /// Unlike Glyph, Caption and Badge, these auto-properties do not invalidate, so a change shows
    /// at the next repaint.
    /// </summary>
    public ButtonStyle Style { get; set; } = ButtonStyle.Soft;
    public int Radius { get; set; } = 12;
    public bool Circle { get; set; }
    public float GlyphSize { get; set; } = 18;
    public float GlyphRotation { get; set; }
    public bool Vertical { get; set; }
    /// <summary>
    /// When set, Tint is called on every paint and replaces the accent as the button's base color.
    /// </summary>
    public Func<Color>? Tint { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Active { get => _active; set { if (_active == value) { return; } _active = value; Invalidate(); } }

    private string _caption = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Caption { get => _caption; set { _caption = value; Invalidate(); } }

    public string SubCaption { get; set; } = "";
    public Font? CaptionFont { get; set; }

    private int _badge;
    /// <summary>Красный счётчик в углу; скрыт, когда равен нулю.</summary>
    public int Badge { get => _badge; set { _badge = value; Invalidate(); } }

    public FlatButton()
    {
        Cursor = Cursors.Hand;
        Size = new Size(40, 40);
        TabStop = false;
    }

    protected override void Render(Graphics g)
    {
        var p = Theme.P;
        var tint = Tint?.Invoke() ?? p.Accent;
        // The half-pixel inset and the extra pixel taken off the size keep a 1 px outline inside
        // the bounds: the right edge sits at Width - 1.
        var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        float radius = Circle ? Math.Min(Width, Height) / 2f : Radius;
        // Circle mode swaps in a centered square with a radius of half the shorter side. For
        // example, 40×30 gives d = 28.5 at (5.75, 0.75) and radius 15.
        if (Circle) { float d = Math.Min(Width, Height) - 1.5f; r = new RectangleF((Width - d) / 2f, (Height - d) / 2f, d, d); }

        Color fill, fg;
        switch (Style)
        {
            case ButtonStyle.Solid:
                // Solid mixes the tint toward black while pressed and toward white on hover. Its
                // text uses the palette's on-accent color.
                fill = Pressed ? Theme.Mix(tint, Color.Black, 0.18f)
                     : Hover ? Theme.Mix(tint, Color.White, 0.12f) : tint;
                fg = p.OnAccent;
                break;
            case ButtonStyle.Outline:
                fill = Hover ? p.SurfaceHover : Color.Transparent;
                fg = Active ? tint : p.Text;
                break;
            case ButtonStyle.Ghost:
                // Priority is Active, then Pressed, then Hover. The active wash uses a stronger
                // alpha on dark palettes.
                fill = Active ? Theme.Alpha(tint, p.Dark ? 48 : 36) : Pressed ? p.SurfaceHover : Hover ? p.SurfaceAlt : Color.Transparent;
                fg = Active ? tint : Hover ? p.Text : p.Muted;
                break;
            // ButtonStyle.Soft, the default, lands here along with any other value.
            default:
                fill = Active ? Theme.Alpha(tint, p.Dark ? 60 : 44) : Pressed ? p.SurfaceHover : Hover ? Theme.Mix(p.SurfaceAlt, p.SurfaceHover, 0.6f) : p.SurfaceAlt;
                fg = Active ? tint : p.Text;
                break;
        }
        // When disabled, Solid fades its tint toward the background, the other styles keep their
        // fill, and the foreground is always faint.
        if (!Enabled) { fill = Style == ButtonStyle.Solid ? Theme.Mix(tint, p.Background, 0.65f) : fill; fg = p.Faint; }

        if (fill.A > 0) { Theme.FillRound(g, fill, r, radius); }
        if (Style == ButtonStyle.Outline) { Theme.StrokeRound(g, Active ? tint : p.Border, r, radius, Active ? 1.5f : 1f); }
        // The focus ring is drawn only when Windows asks for focus cues.
        if (Focused && ShowFocusCues) { Theme.StrokeRound(g, Theme.Alpha(p.Accent, 160), r, radius, 1.5f); }

        var cap = CaptionFont ?? Theme.Font(9.5f);
        bool hasCaption = Caption.Length > 0;
        if (Vertical)
        {
            // иконка + подпись под ней: режим вкладки
            float top = (Height - GlyphSize - (hasCaption ? 20 : 0)) / 2f;
            Icons.Draw(g, Glyph, new RectangleF((Width - GlyphSize) / 2f, top, GlyphSize, GlyphSize), fg, 2.0f, GlyphRotation);
            if (hasCaption) { Theme.Text(g, Caption, cap, Style == ButtonStyle.Solid ? fg : (Enabled ? p.Muted : p.Faint), new RectangleF(2, top + GlyphSize + 3, Width - 4, 18), StringAlignment.Center); }
        }
        else if (!hasCaption)
        {
            Icons.Draw(g, Glyph, new RectangleF((Width - GlyphSize) / 2f, (Height - GlyphSize) / 2f, GlyphSize, GlyphSize), fg, 2.0f, GlyphRotation);
        }
        else
        {
            // иконка + подпись, вся группа по центру кнопки
            var s = g.MeasureString(Caption, cap);
            // Without a glyph the group is just the text. Otherwise 8 px separates icon and text.
            float iconBox = Glyph == Glyph.None ? 0 : GlyphSize + 8;
            float total = iconBox + s.Width;
            // The left edge never goes below 10 px, so wide captions start at 10 and run into the
            // text rectangle, which stops 6 px short of the right side. For example, Width 120,
            // GlyphSize 18 and a 60 px caption give total 86, x = 17, and text at 43.
            float x = Math.Max(10, (Width - total) / 2f);
            if (Glyph != Glyph.None) { Icons.Draw(g, Glyph, new RectangleF(x, (Height - GlyphSize) / 2f, GlyphSize, GlyphSize), fg, 2.0f, GlyphRotation); }
            Theme.Text(g, Caption, cap, fg, new RectangleF(x + iconBox, 0, Width - x - iconBox - 6, Height), StringAlignment.Near);
        }

        if (Badge > 0)
        {
            // Counts over 99 show as 99+. The pill is at least 17 px wide, grows with the text,
            // and is pinned 1 px from the top-right corner.
            var text = Badge > 99 ? "99+" : Badge.ToString();
            var f = Theme.Font(7.5f, FontStyle.Bold);
            float bw = Math.Max(17, g.MeasureString(text, f).Width + 6);
            var pill = new RectangleF(Width - bw - 1, 1, bw, 17);
            Theme.FillRound(g, p.Red, pill, 8.5f);
            Theme.Text(g, text, f, Color.White, pill, StringAlignment.Center);
        }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        base.OnEnabledChanged(e);
    }
}

/// <summary>Выключатель «вкл/выкл» с подписью.</summary>
public sealed class ToggleSwitch : ThemedControl
{
    private bool _checked;
    private string _text = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Checked { get => _checked; set { if (_checked == value) { return; } _checked = value; Invalidate(); CheckedChanged?.Invoke(this, EventArgs.Empty); } }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Label { get => _text; set { _text = value; Invalidate(); } }
    /// <summary>Расшифровка под подписью, меньшим шрифтом.</summary>
    public string Hint { get; set; } = "";
    public event EventHandler? CheckedChanged;

    public ToggleSwitch()
    {
        Cursor = Cursors.Hand;
        Height = 30;
        TabStop = true;
    }

    /// <summary>
    /// Each click flips the state through the Checked setter, so the event and repaint follow.
    /// </summary>
    protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space) { Checked = !Checked; }
        base.OnKeyDown(e);
    }

    protected override void Render(Graphics g)
    {
        var p = Theme.P;
        // A 36×20 track is centered vertically. The 16 px knob keeps a 2 px margin: with track X =
        // 1 it sits at 3 when off and 19 when on.
        var track = new RectangleF(1, (Height - 20) / 2f, 36, 20);
        Theme.FillRound(g, Checked ? (Enabled ? p.Accent : p.Faint) : p.SurfaceHover, track, 10);
        float kx = Checked ? track.Right - 18 : track.X + 2;
        using (var b = new SolidBrush(Color.White)) { g.FillEllipse(b, kx, track.Y + 2, 16, 16); }
        if (Focused) { Theme.StrokeRound(g, Theme.Alpha(p.Accent, 140), RectangleF.Inflate(track, 2, 2), 12, 1.2f); }

        float x = track.Right + 12;
        // Without a hint, the label is centered over the full height.
        if (Hint.Length == 0)
        {
            Theme.Text(g, Label, Theme.Font(9.5f), Enabled ? p.Text : p.Faint, new RectangleF(x, 0, Width - x, Height));
            return;
        }
        // подпись + расшифровка: выключатель в один ряд, объяснение под ним меньшим шрифтом
        Theme.Text(g, Label, Theme.Font(9.5f), Enabled ? p.Text : p.Faint,
            new RectangleF(x, 0, Width - x, Height / 2f + 2), StringAlignment.Near, StringAlignment.Far);
        Theme.Text(g, Hint, Theme.Font(8.25f), p.Muted,
            new RectangleF(x, Height / 2f + 1, Width - x, Height / 2f - 1), StringAlignment.Near, StringAlignment.Near);
    }
}

/// <summary>Шкала уровня с индикатором громкости.</summary>
public sealed class LevelSlider : ThemedControl
{
    private int _value = 100;
    private float _level;
    private bool _dragging;
    private bool _muted;

    public event EventHandler? ValueChanged;
    /// <summary>Клик по иконке громкости.</summary>
    public event EventHandler? GlyphClicked;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Value { get => _value; set { value = Math.Clamp(value, 0, Maximum); if (_value == value) { return; } _value = value; Invalidate(); ValueChanged?.Invoke(this, EventArgs.Empty); } }
    public int Maximum { get; set; } = 100;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public float Level { get => _level; set { value = Math.Clamp(value, 0, 1); if (Math.Abs(_level - value) < 0.005f) { return; } _level = value; Invalidate(); } }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Muted { get => _muted; set { if (_muted == value) { return; } _muted = value; Invalidate(); } }
    /// <summary>Иконка громкости; MutedGlyph — для выключенного состояния.</summary>
    public Glyph Glyph { get; set; } = Glyph.Speaker;
    public Glyph MutedGlyph { get; set; } = Glyph.SpeakerOff;

    public LevelSlider()
    {
        Height = 34;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// The glyph hit area is a 26 px square at the left. Clicks there are treated as glyph clicks,
    /// not drags.
    /// </summary>
    private RectangleF GlyphRect => new(2, (Height - 26) / 2f, 26, 26);
    /// <summary>
    /// The track starts at x = 40 and leaves 44 px on the right for the percentage text. For
    /// example, Width 300 gives a width of 216, and Height 34 gives y = 10.
    /// </summary>
    private RectangleF Track => new(40, Height / 2f - 7, Width - 40 - 44, 6);

    protected override void Render(Graphics g)
    {
        var p = Theme.P;
        var glyphRect = GlyphRect;
        // Muted shows a red backdrop. Otherwise the hover backdrop appears only while the cursor
        // is over the glyph, which is why OnMouseMove repaints.
        if (Muted) { Theme.FillRound(g, Theme.Alpha(p.Red, 50), glyphRect, 8); }
        else if (Hover && glyphRect.Contains(PointToClient(Control.MousePosition))) { Theme.FillRound(g, p.SurfaceAlt, glyphRect, 8); }
        Icons.Draw(g, Muted ? MutedGlyph : Glyph, RectangleF.Inflate(glyphRect, -5, -5), Muted ? p.Red : p.Muted, 2.0f);

        var tr = Track;
        Theme.FillRound(g, p.SurfaceHover, tr, 3);
        // For example, Value 50 of 100 on a track at 40 with width 216 puts the knob at 148.
        float pos = tr.X + tr.Width * _value / Maximum;
        Theme.FillRound(g, Muted ? p.Faint : p.Accent, new RectangleF(tr.X, tr.Y, pos - tr.X, tr.Height), 3);
        using (var b = new SolidBrush(p.Dark ? Color.White : p.Surface))
        {
            g.FillEllipse(b, pos - 7, tr.Y + tr.Height / 2f - 7, 14, 14);
        }
        using (var pen = new Pen(Muted ? p.Faint : p.Accent, 2)) { g.DrawEllipse(pen, pos - 7, tr.Y + tr.Height / 2f - 7, 14, 14); }

        // индикатор уровня — ровно ширина дорожки, тот же левый край
        var bar = new RectangleF(tr.X, tr.Bottom + 7, tr.Width, 4);
        // There are 24 segments with 23 gaps of 2 px, spanning exactly the track. A width of 216
        // gives segments about 7.08 px wide.
        float seg = (bar.Width - 23 * 2) / 24;
        // For example, Level 0.5 lights 12 segments. Segments 0–15 are green, 16–20 amber and
        // 21–23 red. Muted lights none.
        int lit = Muted ? 0 : (int)Math.Round(_level * 24);
        for (int i = 0; i < 24; i++)
        {
            float f = i / 24f;
            using var sb = new SolidBrush(i < lit ? (f < 0.65f ? p.Green : f < 0.85f ? p.Amber : p.Red) : p.SurfaceAlt);
            g.FillRectangle(sb, bar.X + i * (seg + 2), bar.Y, seg, bar.Height);
        }
        // The right 42 px show the percentage, or the muted word in red.
        Theme.Text(g, Muted ? "выкл" : $"{_value}%", Theme.Font(8.5f), Muted ? p.Red : p.Muted,
            new RectangleF(Width - 42, 0, 42, Height - 4), StringAlignment.Far);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) { return; }
        // A glyph click only raises GlyphClicked, with no drag. Changing Muted is up to the
        // handler.
        if (GlyphRect.Contains(e.Location)) { GlyphClicked?.Invoke(this, EventArgs.Empty); return; }
        // Dragging starts anywhere from 8 px left of the track rightward, including over the text.
        // SetFromX clamps the position onto the track.
        if (e.X >= Track.X - 8) { _dragging = true; SetFromX(e.X); }
    }
    /// <summary>
    /// While not dragging, every move repaints so the glyph hover backdrop follows the cursor.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (_dragging) { SetFromX(e.X); } else { Invalidate(); } }
    protected override void OnMouseUp(MouseEventArgs e) { _dragging = false; base.OnMouseUp(e); }
    /// <summary>
    /// Each wheel event steps 5 whatever its delta, and the Value setter clamps the result.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { Value += e.Delta > 0 ? 5 : -5; base.OnMouseWheel(e); }

    private void SetFromX(int x)
    {
        var t = Track;
        // For example, x = 148 on a track from 40 to 256 gives f = 0.5, so Value becomes 50 of
        // 100.
        float f = Math.Clamp((x - t.X) / t.Width, 0, 1);
        Value = (int)Math.Round(f * Maximum);
    }
}

/// <summary>Поле ввода с иконкой-префиксом.</summary>
public sealed class InputBox : ThemedPanel
{
    public TextBox Box { get; }
    public Glyph Glyph { get; set; }
    /// <summary>net48 has no PlaceholderText: a label over the empty, unfocused box shows the hint.</summary>
    private readonly Label _hint = new() { Cursor = Cursors.IBeam, TextAlign = ContentAlignment.MiddleLeft };
    public string Placeholder { get => _hint.Text; set => _hint.Text = value; }

    public InputBox()
    {
        Box = new TextBox { BorderStyle = BorderStyle.None };
        Fill = Fill.Transparent;
        Height = 36;
        Radius = 10;
        Padding = new Padding(12, 0, 10, 0);
        Box.Font = Theme.Font(10f);
        // The hint label is added after the box and brought to front so it covers the box while
        // visible.
        Controls.Add(Box);
        _hint.Font = Box.Font;
        Controls.Add(_hint);
        _hint.BringToFront();
        _hint.Click += (_, _) => Box.Focus();
        // The hint hides while the box has focus. It shows again only when the box is empty and
        // unfocused. Each handler invalidates so the focus border repaints.
        Box.GotFocus += (_, _) => { _hint.Visible = false; Invalidate(); };
        Box.LostFocus += (_, _) => { _hint.Visible = Box.TextLength == 0; Invalidate(); };
        Box.TextChanged += (_, _) => { _hint.Visible = Box.TextLength == 0 && !Box.Focused; Invalidate(); };
        // Dispose removes this handler from the static Theme.Changed event. Otherwise the event
        // would keep referencing the control.
        Theme.Changed += Restyle;
        Restyle();
        Click += (_, _) => Box.Focus();
    }

    private void Restyle()
    {
        Box.BackColor = Theme.P.SurfaceAlt;
        Box.ForeColor = Theme.P.Text;
        _hint.BackColor = Theme.P.SurfaceAlt;
        _hint.ForeColor = Theme.P.Faint;
        Invalidate();
    }

    /// <summary>
    /// Text reads and writes the inner TextBox, not the panel.
    /// </summary>
    public override string Text { get => Box.Text; set => Box.Text = value; }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // The text starts 24 px further right when a glyph is drawn in the padding.
        int left = Padding.Left + (Glyph == Glyph.None ? 0 : 24);
        // Mono drops the password char on any Multiline set, so only a change is written.
        if (Box.Multiline) Box.Multiline = false;
        // The box is centered vertically plus 1 px. For example, Height 36 with a preferred height
        // of 20 gives y = 9.
        Box.SetBounds(left, (Height - Box.PreferredHeight) / 2 + 1, Width - left - Padding.Right, Box.PreferredHeight);
        // Taller than the box, so the hint line is never clipped away; the 2 px keep the border clear.
        _hint.SetBounds(Box.Left, 2, Box.Width, Height - 4);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        var g = e.Graphics;
        Theme.Smooth(g);
        var p = Theme.P;
        var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        Theme.FillRound(g, p.SurfaceAlt, r, Radius);
        // The border turns accent and thicker while the box is focused.
        Theme.StrokeRound(g, Box.Focused ? p.Accent : p.Border, r, Radius, Box.Focused ? 1.4f : 1f);
        if (Glyph != Glyph.None)
        {
            Icons.Draw(g, Glyph, new RectangleF(Padding.Left - 1, (Height - 16) / 2f, 16, 16), p.Muted, 2.0f);
        }
    }

    protected override void Dispose(bool disposing)
    {
        Theme.Changed -= Restyle;
        base.Dispose(disposing);
    }
}

/// <summary>Сегментированный переключатель.</summary>
public sealed class Segmented : ThemedControl
{
    private int _selected;
    private int _hover = -1;

    /// <summary>
    /// Editing Items or Badges does not repaint by itself.
    /// </summary>
    public List<string> Items { get; } = new();
    /// <summary>Красные счётчики поверх вкладок (индекс → количество).</summary>
    public Dictionary<int, int> Badges { get; } = new();
    public event EventHandler? SelectedChanged;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Selected
    {
        get => _selected;
        set
        {
            // SelectedChanged fires only on a real change. An index matching no item highlights
            // nothing.
            if (_selected == value) { return; }
            _selected = value;
            Invalidate();
            SelectedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public Segmented()
    {
        Height = 34;
        Cursor = Cursors.Hand;
    }

    private RectangleF ItemRect(int i)
    {
        // Items share the width equally inside a 3 px margin, and Max(1, …) keeps an empty list
        // from dividing by zero. For example, Width 306 with 3 items gives w = 100, and item 1
        // starts at 103.
        float w = (Width - 6f) / Math.Max(1, Items.Count);
        return new RectangleF(3 + i * w, 3, w, Height - 6);
    }

    protected override void Render(Graphics g)
    {
        var p = Theme.P;
        Theme.FillRound(g, p.SurfaceAlt, new RectangleF(0, 0, Width - 1, Height - 1), (Height - 1) / 2f);
        for (int i = 0; i < Items.Count; i++)
        {
            var r = ItemRect(i);
            // The selected item gets a raised pill. On light palettes it is also outlined.
            if (i == _selected)
            {
                Theme.FillRound(g, p.Dark ? p.SurfaceHover : p.Surface, r, r.Height / 2f);
                if (!p.Dark) { Theme.StrokeRound(g, p.Border, r, r.Height / 2f, 1f); }
            }
            var f = Theme.Font(9.0f, i == _selected ? FontStyle.Bold : FontStyle.Regular);
            var col = i == _selected ? p.Text : (i == _hover ? p.Text : p.Muted);
            Theme.Text(g, Items[i], f, col, r, StringAlignment.Center);
            if (Badges.TryGetValue(i, out int badge) && badge > 0)
            {
                // счётчик сдвинут к правому краю подписи
                var ts = g.MeasureString(Items[i], f);
                // The badge sits just right of the centered caption text. Counts over 9 show as
                // 9+.
                var pill = new RectangleF(r.X + r.Width / 2f + ts.Width / 2f + 1, r.Y + 3, 16, 16);
                Theme.FillRound(g, p.Red, pill, 8);
                Theme.Text(g, badge > 9 ? "9+" : badge.ToString(), Theme.Font(7f, FontStyle.Bold), Color.White, pill, StringAlignment.Center);
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Outside every item the hover index is -1. A repaint happens only when it changes.
        int h = Enumerable.Range(0, Items.Count).FirstOrDefault(i => ItemRect(i).Contains(e.Location), -1);
        if (h != _hover) { _hover = h; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        for (int i = 0; i < Items.Count; i++)
        {
            // Clicks in the 3 px margin select nothing.
            if (ItemRect(i).Contains(e.Location)) { Selected = i; }
        }
        base.OnMouseClick(e);
    }
}

/// <summary>Текстовая метка темы — унифицированный размер/цвет.</summary>
public sealed class TextLabel : ThemedControl
{
    private string _text = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Value { get => _text; set { if (_text == value) { return; } _text = value; Invalidate(); } }
    public float FontSize { get; set; } = 9.5f;
    public FontStyle FontStyle { get; set; } = FontStyle.Regular;
    /// <summary>
    /// Tone is called with the current palette on each paint, so the color follows theme changes.
    /// </summary>
    public Func<Palette, Color> Tone { get; set; } = p => p.Text;
    public StringAlignment Align { get; set; } = StringAlignment.Near;
    public StringAlignment VAlign { get; set; } = StringAlignment.Center;
    public bool Wrap { get; set; }

    public TextLabel()
    {
        Size = new Size(120, 20);
    }

    protected override void Render(Graphics g)
    {
        Theme.Text(g, _text, Theme.Font(FontSize, FontStyle), Tone(Theme.P),
            new RectangleF(0, 0, Width, Height), Align, VAlign, !Wrap);
    }
}

/// <summary>Мини-аватар контакта: инициалы на цветном фоне + индикатор присутствия в углу.</summary>
public static class Avatar
{
    public static void Draw(Graphics g, RectangleF r, string initials, Color color, Color? status, Color ring, float fontSize)
    {
        // The background is a translucent version of color, stronger on dark palettes, and the
        // initials use color at full strength.
        using (var b = new SolidBrush(Theme.Alpha(color, Theme.P.Dark ? 60 : 46)))
        {
            g.FillEllipse(b, r);
        }
        Theme.Text(g, initials, Theme.Font(fontSize, FontStyle.Bold), color, r, StringAlignment.Center);
        if (status is Color s)
        {
            // The status dot is at least 10 px or 28% of the width, for example 11.2 px on a 40 px
            // avatar. It overhangs the bottom-right by 1 px over a ring-colored disc 2.2 px larger
            // on each side.
            float d = Math.Max(10, r.Width * 0.28f);
            var dot = new RectangleF(r.Right - d + 1, r.Bottom - d + 1, d, d);
            using (var bg = new SolidBrush(ring)) { g.FillEllipse(bg, RectangleF.Inflate(dot, 2.2f, 2.2f)); }
            using (var b = new SolidBrush(s)) { g.FillEllipse(b, dot); }
        }
    }

    /// <summary>Инициалы для аватара: имя и фамилия → две первые буквы, короткий номер — целиком, длинный — последние 2 цифры.</summary>
    public static string InitialsOf(string text)
    {
        var words = text.Split(new[] { ' ', '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        // Two words that both start with a letter give their uppercased first letters, for example
        // "red fox" gives RF.
        if (words.Length >= 2 && char.IsLetter(words[0][0]) && char.IsLetter(words[1][0]))
        {
            return $"{char.ToUpper(words[0][0])}{char.ToUpper(words[1][0])}";
        }
        string lettersAndDigits = new(text.Where(char.IsLetterOrDigit).ToArray());
        // Input with no letters or digits, including an empty string, gives a question mark.
        if (lettersAndDigits.Length == 0) { return "?"; }
        // Up to four digits are returned whole, for example 101.
        if (lettersAndDigits.Length <= 4 && lettersAndDigits.All(char.IsDigit)) { return lettersAndDigits; }
        // Letter-first text gives its first two characters uppercased, for example admin gives AD.
        // Digit-first text gives its last two, for example "+7 900 123-45-67" gives 67. Two
        // characters or fewer come back whole and uppercased.
        return lettersAndDigits.Length > 2 ? (char.IsLetter(lettersAndDigits[0]) ? lettersAndDigits[..2].ToUpper() : lettersAndDigits[^2..])
                                           : lettersAndDigits.ToUpper();
    }
}
