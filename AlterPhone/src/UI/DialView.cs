/*
 * A themed panel for entering a number: keypad presses and the backspace button edit the text box
 * at its caret, and the call button or Enter raises CallRequested. OnLayout stacks the controls
 * top to bottom, giving BackToCall a row only while it is visible, and OnPaint draws a line under
 * the number field.
 */
namespace AlterPhone.UI;

/// The Dialer tab: number field, 4×3 keypad, call button.
public sealed class DialView : ThemedPanel
{
    public TextBox Number { get; } = new()
    {
        BorderStyle = BorderStyle.None,
        TextAlign = HorizontalAlignment.Center,
        Font = Theme.Font(20f),
    };

    public event Action? CallRequested;

    public FlatButton Backspace { get; } = new()
    {
        Glyph = Glyph.Backspace, Style = ButtonStyle.Ghost, Size = new Size(38, 38), GlyphSize = 20,
    };
    public TextLabel Hint { get; } = new()
    {
        Tone = p => p.Muted,
        FontSize = 9.0f,
        Align = StringAlignment.Center,
        Height = 20,
    };
    public Keypad Pad { get; } = new();
    public FlatButton CallButton { get; } = new()
    {
        Glyph = Glyph.Phone, Style = ButtonStyle.Solid, Circle = true, Size = new Size(66, 66),
        GlyphSize = 26, Tint = () => Theme.P.Green,
    };
    public FlatButton BackToCall { get; } = new()
    {
        Caption = "Вернуться к разговору", Glyph = Glyph.Phone, Style = ButtonStyle.Soft,
        Height = 34, Radius = 17, Tint = () => Theme.P.Green, Active = true, Visible = false,
    };

    public DialView()
    {
        Fill = Fill.Background;
        Controls.AddRange(new Control[] { Number, Backspace, Hint, Pad, CallButton, BackToCall });

        Backspace.Click += (_, _) => Erase();
        // A right-button press clears the whole field; a left click reaches Erase through Click.
        Backspace.MouseDown += (_, e) => { if (e.Button == MouseButtons.Right) Number.Clear(); };
        Pad.KeyPressed += Type;
        CallButton.Click += (_, _) => CallRequested?.Invoke();
        Number.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Marks Enter as handled so the text box does not also process it.
                e.SuppressKeyPress = true;
                CallRequested?.Invoke();
            }
        };
        Theme.Changed += Restyle;
        Restyle();
    }

    void Restyle()
    {
        Number.BackColor = Theme.P.Background;
        Number.ForeColor = Theme.P.Text;
    }

    /// <summary>
    /// Replaces the selection with c and leaves the caret after it: "123" with the caret at 1 and
    /// '5' typed gives "1523" with the caret at 2.
    /// </summary>
    public void Type(char c)
    {
        int pos = Number.SelectionStart;
        Number.SelectedText = c.ToString();
        Number.SelectionStart = Math.Min(Number.Text.Length, pos + 1);
        Number.SelectionLength = 0;
        Number.Focus();
    }

    void Erase()
    {
        // Deletes the selection, else the character left of the caret ("12345" with caret 3
        // becomes "1245" with caret 2); with the caret at 0, the last character goes only when the
        // box is unfocused.
        if (Number.SelectionLength > 0)
            Number.SelectedText = "";
        else if (Number.SelectionStart > 0)
        {
            int pos = Number.SelectionStart;
            Number.Text = Number.Text.Remove(pos - 1, 1);
            Number.SelectionStart = pos - 1;
        }
        else if (Number.Text.Length > 0 && Number.SelectionStart == 0 && !Number.Focused)
            Number.Text = Number.Text[..^1];
        Number.Focus();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int W = Width, pad = 24, y = 14;

        if (BackToCall.Visible)
        {
            BackToCall.SetBounds((W - 220) / 2, y, 220, 34);
            y += 44;
        }
        // The box is inset 40 px beyond the padding on each side, leaving room for backspace; at
        // Width 360 it spans x 64 to 296, with backspace at x 298.
        int rowH = Math.Max(46, Number.PreferredHeight);
        Number.SetBounds(pad + 40, y + 8, W - pad * 2 - 80, Number.PreferredHeight);
        Backspace.Location = new Point(W - pad - 38, y + 6);
        y += rowH + 14;

        Hint.SetBounds(pad, y, W - pad * 2, 20);
        y += 30;

        int callBtn = 66;
        // The pad fits the height above the call button and its 36 px margin (minimum 180) and
        // stays near square: Width 360, Height 600 and y 104 give availH 394, padW 312 and padH
        // 296.
        int availH = Math.Max(180, Height - y - callBtn - 36);
        int padW = Math.Min(W - pad * 2, (int)(availH * 1.05));
        int padH = Math.Min(availH, (int)(padW * 0.95));
        Pad.SetBounds((W - padW) / 2, y, padW, padH);
        y += padH + 18;

        CallButton.Location = new Point((W - callBtn) / 2, y);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        using var pen = new Pen(Theme.P.Border);
        int y = Number.Bottom + 10;
        g.DrawLine(pen, 40, y, Width - 40, y);
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribes so Theme no longer calls Restyle on this disposed panel.
        Theme.Changed -= Restyle;
        base.Dispose(disposing);
    }
}
