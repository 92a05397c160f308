/*
 * Draws a scrollable vertical column of round account avatars, followed by a dashed add circle,
 * and turns mouse input into account events. SetItems replaces the list and the active id. Layout,
 * hit testing and painting all take slot rectangles from ItemBounds, so index i maps to a 58-pixel
 * slot below an 8-pixel top margin, shifted up by the scroll offset. The index equal to the item
 * count is the add button, and -2 means nothing is under the pointer. Mouse moves track the
 * hovered slot and its tooltip, clicks raise the three events, and the wheel and resizing keep the
 * scroll offset in range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AlterPhone.UI;

/// <summary>
/// Vertical account list.
/// </summary>
public sealed class AccountRail : ThemedControl
{
    private const int ItemHeight = 58;
    private const int AvatarSize = 42;
    private readonly ToolTip _tip = new() { InitialDelay = 250, ReshowDelay = 100 };
    private List<RailItem> _items = [];
    private Guid? _active;
    /// <summary>
    /// -2 marks no hovered slot, and HitTest returns the same value, so the two compare directly.
    /// </summary>
    private int _hover = -2;
    /// <summary>
    /// Pixels scrolled from the top; ClampScroll keeps it between 0 and however far the content
    /// overflows Height.
    /// </summary>
    private int _scroll;
    /// <summary>
    /// Last text given to the tooltip, so SetToolTip is called only when the text changes.
    /// </summary>
    private string _lastTip = "";

    public event Action<Guid>? AccountClicked;
    public event Action<Guid, Point>? AccountMenu;
    public event Action? AddClicked;

    public AccountRail() => Cursor = Cursors.Hand;

    public void SetItems(List<RailItem> items, Guid? active)
    {
        _items = items;
        _active = active;
        // A shorter list can leave the offset past the new end, so it is clamped before
        // repainting.
        ClampScroll();
        Invalidate();
    }

    private int Count => _items.Count + 1; // + add button
    /// <summary>
    /// Example: three accounts give Count 4 and 4*58+8 = 240 pixels, the 8 being the top margin
    /// used in ItemBounds.
    /// </summary>
    private int ContentHeight => Count * ItemHeight + 8;

    /// <summary>
    /// When the content fits, the upper bound is 0 and the list snaps to the top; 240 pixels of
    /// content in a 200-high control allow 0 to 40.
    /// </summary>
    private void ClampScroll() => _scroll = Math.Clamp(_scroll, 0, Math.Max(0, ContentHeight - Height));

    /// <summary>
    /// Example: with _scroll at 20, slot 1 spans y 46 to 104.
    /// </summary>
    private Rectangle ItemBounds(int i) => new(0, 8 + (i * ItemHeight) - _scroll, Width, ItemHeight);

    private int HitTest(Point pt)
    {
        for (var i = 0; i < Count; i++)
        {
            if (ItemBounds(i).Contains(pt)) return i;
        }
        // Reached for points in the top margin or below the last slot.
        return -2;
    }

    protected override void Render(Graphics g)
    {
        var p = Theme.P;
        for (var i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            var b = ItemBounds(i);
            // Skips account slots wholly outside the visible area; the add button below is drawn
            // regardless.
            if (b.Bottom < 0 || b.Top > Height)
            {
                continue;
            }

            var avatar = new RectangleF((Width - AvatarSize) / 2f, b.Y + 8f, AvatarSize, AvatarSize);
            // The active check comes first, so the active avatar never shows the hover ring.
            if (item.Id == _active)
            {
                // Active indicator bar at the left.
                Theme.FillRound(g, p.Accent, new RectangleF(0, avatar.Y + 9f, 4f, 24f), 2f);
                using var pen = new Pen(p.Accent, 2f);
                g.DrawEllipse(pen, RectangleF.Inflate(avatar, 3, 3));
            }
            else if (_hover == i)
            {
                using var pen = new Pen(p.Border, 2f);
                g.DrawEllipse(pen, RectangleF.Inflate(avatar, 3, 3));
            }

            DrawAvatar(g, avatar, item, p);

            if (item.HasCall)
            {
                // The badge overlaps the avatar's upper-right corner, and a background-coloured
                // disc 2 pixels larger cuts a gap ring around it.
                var badge = new RectangleF(avatar.Right - 14, avatar.Y - 4, 18, 18);
                using (var bg = new SolidBrush(p.Background))
                {
                    g.FillEllipse(bg, RectangleF.Inflate(badge, 2, 2));
                }
                using (var gr = new SolidBrush(p.Green))
                {
                    g.FillEllipse(gr, badge);
                }
                Icons.Draw(g, Glyph.Phone, RectangleF.Inflate(badge, -4, -4), Color.White, 2.6f);
            }
        }

        // Add button
        var ab = ItemBounds(_items.Count);
        var addC = new RectangleF((Width - AvatarSize) / 2f, ab.Y + 8f, AvatarSize, AvatarSize);
        var hover = _hover == _items.Count;
        using (var bg = new SolidBrush(hover ? Theme.Alpha(p.Accent, 40) : p.SurfaceAlt))
        {
            g.FillEllipse(bg, addC);
        }
        using (var pen = new Pen(hover ? p.Accent : p.Border, 1.4f) { DashStyle = DashStyle.Dash })
        {
            g.DrawEllipse(pen, addC);
        }
        Icons.Draw(g, Glyph.Plus, RectangleF.Inflate(addC, -12, -12), hover ? p.Accent : p.Muted, 2.2f);

        // Thin scrollbar when scrolling.
        if (ContentHeight > Height)
        {
            // Thumb height is the visible fraction of Height: 200*200/240 ≈ 166.7.
            var barH = (float)Height * Height / ContentHeight;
            // Maps _scroll from 0..(content−Height) onto 0..(Height−barH); Math.Max guards against
            // dividing by zero.
            var barY = ((Height - barH) * _scroll) / Math.Max(1, ContentHeight - Height);
            Theme.FillRound(g, p.Border, new RectangleF(Width - 4, barY, 3, barH), 1.5f);
        }
    }

    private static void DrawAvatar(Graphics g, RectangleF r, RailItem item, Palette p)
    {
        // Initials longer than two characters get the smaller font size.
        Avatar.Draw(g, r, item.Initials, item.Color, item.Status, p.Surface, item.Initials.Length > 2 ? 8.5f : 10.5f);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var hit = HitTest(e.Location);
        // Repaints and tooltip updates happen only when the hovered slot changes.
        if (hit != _hover)
        {
            _hover = hit;
            Invalidate();
            // Account slots show their own tooltip, the add slot shows a fixed prompt, and
            // anything else clears the tip.
            var tip = hit >= 0 && hit < _items.Count ? _items[hit].Tooltip : hit == _items.Count ? "Добавить аккаунты (login:pass:server)" : "";
            if (tip != _lastTip)
            {
                _lastTip = tip;
                _tip.SetToolTip(this, tip);
            }
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = -2;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        var hit = HitTest(e.Location);
        // Only a left click triggers add; right-clicking the add slot does nothing.
        if (hit == _items.Count && e.Button == MouseButtons.Left)
        {
            AddClicked?.Invoke();
        }
        else if (hit >= 0 && hit < _items.Count)
        {
            if (e.Button == MouseButtons.Left) AccountClicked?.Invoke(_items[hit].Id);
            else if (e.Button == MouseButtons.Right) AccountMenu?.Invoke(_items[hit].Id, e.Location);
        }
        base.OnMouseClick(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // A standard wheel notch is 120, so each notch moves 60 pixels, and wheeling up scrolls
        // toward the top.
        _scroll -= e.Delta / 2;
        ClampScroll();
        Invalidate();
        base.OnMouseWheel(e);
    }

    protected override void OnResize(EventArgs e)
    {
        // Growing the control can shrink the allowed range; no repaint is requested here.
        ClampScroll();
        base.OnResize(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}
