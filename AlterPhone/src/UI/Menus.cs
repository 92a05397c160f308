/*
 * Builds flat-styled context menus; Item appends entries with an optional glyph icon.
 */
using AlterPhone.Core.Models;

namespace AlterPhone.UI;

/// Creates context menus styled to match the app.
internal static class Menus
{
    public static ContextMenuStrip Create()
    {
        var menu = new ContextMenuStrip
        {
            Renderer = new FlatMenuRenderer(),
            ShowImageMargin = true,
            Font = Theme.Font(9.5f),
        };
        // The background is read from Theme at each opening, so palette changes made after
        // creation show.
        menu.Opening += (_, _) => menu.BackColor = Theme.P.Surface;
        return menu;
    }

    public static ToolStripMenuItem Item(this ContextMenuStrip menu, string text, Glyph glyph, Action onClick, bool enabled = true)
    {
        var item = new ToolStripMenuItem(text) { Enabled = enabled, Padding = new Padding(0, 3, 0, 3) };
        if (glyph != Glyph.None)
            item.Image = Icons.ToBitmap(glyph, 16, Theme.P.Muted, 2.2f);
        item.Click += (_, _) => onClick();
        menu.Items.Add(item);
        return item;
    }
}
