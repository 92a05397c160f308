/*
 * Shows a fixed list of settings sections as rows under a title. Hovering highlights a row, and
 * clicking one calls Select, which stores the section, repaints and raises SelectedChanged.
 * ItemRect is the one layout rule used by painting and by both mouse handlers, so changing it
 * moves the hit areas along with the drawn rows.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AlterPhone.UI;

namespace AlterPhone.UI;
/// <summary>Вертикальный список разделов настроек.</summary>
sealed class NavList : ThemedControl
{
    public event Action<SettingsSection> SelectedChanged;
    public SettingsSection Selected { get; private set; }

    private readonly (SettingsSection Section, Glyph Glyph, string Label)[] _items =
    {
        (SettingsSection.Accounts, Glyph.Users, "Аккаунты"),
        (SettingsSection.Audio, Glyph.Headphones, "Звук"),
        (SettingsSection.Codecs, Glyph.Music, "Кодеки"),
        (SettingsSection.Network, Glyph.Globe, "Сеть и транспорт"),
        (SettingsSection.Recording, Glyph.Record, "Запись разговоров"),
        (SettingsSection.Interface, Glyph.Monitor, "Интерфейс"),
        (SettingsSection.Behavior, Glyph.Keyboard, "Поведение и клавиши"),
        (SettingsSection.About, Glyph.Info, "О программе"),
    };

    private int _hover = -1;

    public NavList() { Cursor = Cursors.Hand; }

    /// <summary>
    /// Public so a caller can set the starting section, and it raises SelectedChanged even when the
    /// section is already selected.
    /// </summary>
    public void Select(SettingsSection s)
    {
        Selected = s;
        Invalidate();
        SelectedChanged?.Invoke(s);
    }

    /// <summary>
    /// Rows start 64 px down, below the title, and repeat every 40 px at a height of 36, leaving 4
    /// px gaps; row 2 spans y 144 to 180.
    /// </summary>
    private RectangleF ItemRect(int i) => new(10, 64 + i * 40, Width - 20, 36);

    protected override void Render(Graphics g)
    {
        var p = Theme.P;
        Theme.Text(g, "Настройки", Theme.Font(14f, FontStyle.Bold), p.Text, new RectangleF(20, 16, Width - 30, 32));
        for (int i = 0; i < _items.Length; i++)
        {
            var r = ItemRect(i);
            bool sel = _items[i].Section == Selected;
            // The selected row gets an accent tint with stronger alpha on dark palettes (46
            // against 30), and the hover fill applies only to rows that are not selected.
            if (sel) Theme.FillRound(g, Theme.Alpha(p.Accent, p.Dark ? 46 : 30), r, 10f);
            else if (i == _hover) Theme.FillRound(g, p.SurfaceAlt, r, 10f);
            Icons.Draw(g, _items[i].Glyph, new RectangleF(r.X + 12, r.Y + 9, 18, 18), sel ? p.Accent : p.Muted, 2f);
            Theme.Text(g, _items[i].Label, Theme.Font(9.5f, sel ? FontStyle.Bold : FontStyle.Regular),
                sel ? p.Text : p.Muted, new RectangleF(r.X + 40, r.Y, r.Width - 44, r.Height));
        }
        Theme.Text(g, "AlterPhone v1 by cymenia", Theme.Font(8f), p.Faint, new RectangleF(20, Height - 30, Width - 30, 20));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // A pointer in a gap or outside every row yields -1. Repainting happens only when the
        // hovered row actually changes.
        int h = Enumerable.Range(0, _items.Length).FirstOrDefault(i => ItemRect(i).Contains(e.Location), -1);
        if (h != _hover) { _hover = h; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        for (int i = 0; i < _items.Length; i++)
            if (ItemRect(i).Contains(e.Location)) Select(_items[i].Section);
        base.OnMouseClick(e);
    }
}
