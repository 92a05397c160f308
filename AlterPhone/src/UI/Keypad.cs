/*
 * Paints a 4×3 dial pad and turns mouse presses into KeyPressed characters. Hit maps a point to a
 * key through KeyRect, and the control tracks hovered and pressed indices. Releasing over the
 * pressed key emits its digit, while holding '0' for 600 ms emits '+' instead. Compact mode
 * narrows the gaps, hides the letters and disables long press.
 */
namespace AlterPhone.UI;

/// The 4×3 dialing pad with sub-letters (1-0, * #) on a tonal grid.
public sealed class Keypad : ThemedControl
{
    /// <summary>
    /// Order fixes grid position: index i sits in column i % 3, row i / 3. Index 10 is '0', the
    /// only key with a long-press action, which the compact (tone) pad does not have.
    /// </summary>
    static readonly (char digit, string letters)[] Keys = new[]
    {
        ('1', ""), ('2', "ABC"), ('3', "DEF"),
        ('4', "GHI"), ('5', "JKL"), ('6', "MNO"),
        ('7', "PQRS"), ('8', "TUV"), ('9', "WXYZ"),
        ('*', ""), ('0', "+"), ('#', ""),
    };

    public event Action<char>? KeyPressed;
    public bool Compact { get; set; }

    /// <summary>
    /// Both are indices into Keys; -1 means none.
    /// </summary>
    int _hover = -1, _down = -1;
    /// <summary>
    /// Set when the timer has emitted '+', so releasing does not also emit '0'.
    /// </summary>
    bool _longFired;
    readonly System.Windows.Forms.Timer _longPress = new() { Interval = 600 };

    public Keypad()
    {
        Cursor = Cursors.Hand;
        _longPress.Tick += (_, _) =>
        {
            // Stopped first so that one hold fires at most once.
            _longPress.Stop();
            if (_down >= 0 && Keys[_down].digit == '0')
            {
                _longFired = true;
                KeyPressed?.Invoke('+');
            }
        };
    }

    RectangleF KeyRect(int i)
    {
        // Three columns and four rows fill the control exactly: Width 312, Height 296 and gap 12
        // give keys 96×65, with key 4 at (108, 77).
        float gap = Compact ? 8f : 12f;
        float w = (Width - gap * 2) / 3f;
        float h = (Height - gap * 3) / 4f;
        return new RectangleF((i % 3) * (w + gap), (i / 3) * (h + gap), w, h);
    }

    protected override void Render(Graphics g)
    {
        var p = Theme.P;
        for (int i = 0; i < Keys.Length; i++)
        {
            var r = KeyRect(i);
            var bg = i == _down ? p.SurfaceHover
                   : i == _hover ? Theme.Mix(p.SurfaceAlt, p.SurfaceHover, 0.6f)
                   : p.SurfaceAlt;
            // The radius is capped at 16 or half the height, so short keys become pills.
            Theme.FillRound(g, bg, r, Math.Min(16, r.Height / 2));

            var (digit, letters) = Keys[i];
            bool hasLetters = letters.Length > 0 && !Compact;
            float digitSize = Compact ? 13 : 17;
            // With letters, the digit is bottom-aligned in the upper 62% and the letters start at
            // 60%; otherwise the digit is centered in the key.
            var digitRect = hasLetters
                ? new RectangleF(r.X, r.Y + 2, r.Width, r.Height * 0.62f)
                : r;
            Theme.Text(g, digit.ToString(), Theme.Font(digitSize), p.Text, digitRect,
                StringAlignment.Center, hasLetters ? StringAlignment.Far : StringAlignment.Center);
            if (hasLetters)
                Theme.Text(g, letters, Theme.Font(7f, FontStyle.Bold), p.Faint,
                    new RectangleF(r.X, r.Y + r.Height * 0.6f, r.Width, r.Height * 0.32f),
                    StringAlignment.Center, StringAlignment.Near);
        }
    }

    /// <summary>
    /// Points in the gaps between keys return -1.
    /// </summary>
    int Hit(Point pt)
    {
        for (int i = 0; i < Keys.Length; i++)
            if (KeyRect(i).Contains(pt)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int h = Hit(e.Location);
        if (h != _hover) { _hover = h; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving cancels the press and the timer, so neither the digit nor '+' follows.
        _hover = -1; _down = -1; _longPress.Stop();
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        _down = Hit(e.Location);
        _longFired = false;
        if (_down >= 0 && !Compact) _longPress.Start();
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _longPress.Stop();
        // Emits only when released over the key that was pressed and no '+' fired; dragging off
        // the key cancels.
        if (_down >= 0 && _down == Hit(e.Location) && !_longFired)
            KeyPressed?.Invoke(Keys[_down].digit);
        _down = -1;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _longPress.Dispose();
        base.Dispose(disposing);
    }
}
