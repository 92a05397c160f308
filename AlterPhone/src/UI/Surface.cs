/*
 * Provides the two themed bases for custom UI. ThemedPanel maps a Fill choice to a background
 * colour, paints an optional rounded card and edge lines, and reapplies everything when
 * Theme.Changed fires. ThemedControl tracks hover and pressed state for owner-drawn controls and
 * hands painting to Render. Both subscribe to the static Theme.Changed in their constructor and
 * unsubscribe in Dispose, so disposed controls are not kept reachable by the event.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace AlterPhone.UI;

/// <summary>Панель с фоном/рамкой из темы — обновляется при смене темы.</summary>
public class ThemedPanel : Panel
{
    /// <summary>
    /// Derived constructors set Fill after this constructor's ApplyBack has already run with the
    /// default value. The background is therefore applied again in OnCreateControl.
    /// </summary>
    public Fill Fill { get; set; }
    public int Radius { get; set; } = 14;
    public bool BorderTop { get; set; }
    public bool BorderLeft { get; set; }

    public ThemedPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Theme.Changed += OnThemeChanged;
        ApplyBack();
    }

    private void OnThemeChanged()
    {
        if (IsDisposed) return;
        ApplyBack();
        Invalidate(true);
    }

    private void ApplyBack()
    {
        // Card and any unlisted value give a transparent back colour, and a Card is then painted
        // in OnPaintBackground.
        BackColor = Fill switch
        {
            Fill.Background => Theme.P.Background,
            Fill.Surface => Theme.P.Surface,
            Fill.SurfaceAlt => Theme.P.SurfaceAlt,
            _ => Color.Transparent,
        };
    }

    protected override void OnCreateControl()
    {
        base.OnCreateControl();
        ApplyBack();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        var g = e.Graphics;
        if (Fill == Fill.Card)
        {
            Theme.Smooth(g);
            // The half-pixel inset keeps the 1 px rounded border inside the bounds and crisp.
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.FillRound(g, Theme.P.Surface, r, Radius);
            Theme.StrokeRound(g, Theme.P.Border, r, Radius, 1);
        }
        using var pen = new Pen(Theme.P.Border);
        // Edge lines are drawn for any Fill, including Transparent.
        if (BorderTop) g.DrawLine(pen, 0, 0, Width, 0);
        if (BorderLeft) g.DrawLine(pen, 0, 0, 0, Height);
    }

    protected override void Dispose(bool disposing)
    {
        Theme.Changed -= OnThemeChanged;
        base.Dispose(disposing);
    }
}

/// <summary>Базовый контрол с ручной отрисовкой.</summary>
public abstract class ThemedControl : Control
{
    protected bool Hover { get; private set; }
    protected bool Pressed { get; private set; }

    protected ThemedControl()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor
                 | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Theme.Changed += OnThemeChanged;
    }

    private void OnThemeChanged()
    {
        // Unlike ThemedPanel, only this control is invalidated, since it has no themed back colour
        // to reapply.
        if (!IsDisposed) Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving clears Pressed so a drag outside does not leave the control drawn as pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { Hover = false; Pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only the left button shows the pressed state.
        if (e.Button == MouseButtons.Left) { Pressed = true; Invalidate(); }
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) { Pressed = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Theme.Smooth(e.Graphics);
        // Render receives graphics that already have smoothing applied.
        Render(e.Graphics);
    }

    protected abstract void Render(Graphics g);

    protected override void Dispose(bool disposing)
    {
        Theme.Changed -= OnThemeChanged;
        base.Dispose(disposing);
    }
}
