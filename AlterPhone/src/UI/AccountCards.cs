/*
 * Owner-draws a vertical list of account cards followed by a dashed add-account tile. Bind
 * replaces the list and resizes the control to fit. Render and Hit use the same geometry,
 * CardRect, AddRect and ActionRect, so drawn buttons and clickable areas match. The mouse handlers
 * turn Hit results into hover state, tooltips and the ActionClicked or AddClicked events. In hit
 * results, index _items.Count means the add tile and -1 means nothing.
 */
namespace AlterPhone.UI;

public sealed record AccountCard(Guid Id, string Initials, Color Color, string Title,
    string Subtitle, string Status, Color StatusColor, bool Main, bool Enabled);

public sealed class AccountCards : ThemedControl
{
    const int CardHeight = 68;
    const int Gap = 8;
    const int AddHeight = 46;
    /// <summary>
    /// ActionRect places buttons by array index from the right edge, so the last entry is drawn
    /// rightmost.
    /// </summary>
    static readonly (AccountCardAction Action, Glyph Glyph, string Tip)[] Actions =
    {
        (AccountCardAction.MakeMain, Glyph.Star, "Сделать основным для исходящих"),
        (AccountCardAction.MoveUp, Glyph.ChevronUp, "Выше"),
        (AccountCardAction.MoveDown, Glyph.ChevronDown, "Ниже"),
        (AccountCardAction.Delete, Glyph.Trash, "Удалить"),
    };

    List<AccountCard> _items = new();
    public Guid? SelectedId { get; private set; }
    public event Action<Guid, AccountCardAction>? ActionClicked;
    public event Action? AddClicked;

    public void Bind(List<AccountCard> items, Guid? selected)
    {
        _items = items;
        SelectedId = selected;
        // Example with three cards: 3 * (68 + 8) + 46 + 4 = 278 pixels.
        Height = items.Count * (CardHeight + Gap) + AddHeight + 4;
        Invalidate();
    }

    /// <summary>
    /// Holds -1 for no hover or _items.Count for the add tile; this value also decides which card
    /// shows its action buttons.
    /// </summary>
    int _hoverCard = -1;
    AccountCardAction? _hoverAction;
    readonly ToolTip _tip = new();
    string _tipText = "";

    public AccountCards() => Cursor = Cursors.Hand;

    RectangleF CardRect(int i) => new(0, i * (CardHeight + Gap), Width - 1, CardHeight);
    RectangleF AddRect => new(0, _items.Count * (CardHeight + Gap), Width - 1, AddHeight);

    RectangleF ActionRect(RectangleF card, int index)
    {
        var size = 28f;
        // With four actions, index 0 starts at card.Right - 140 and index 3 at card.Right - 44, so
        // 28-pixel buttons sit 32 pixels apart and the last ends 16 pixels from the edge.
        var x = card.Right - 12 - (Actions.Length - index) * 32;
        return new RectangleF(x, card.Y + (card.Height - size) / 2, size, size);
    }

    /// <summary>
    /// Disabled actions are drawn faded and ignored on click: the main card cannot be made main
    /// again, and the first and last cards cannot move up or down.
    /// </summary>
    bool ActionEnabled(int card, AccountCardAction action) => action switch
    {
        AccountCardAction.MakeMain => !_items[card].Main,
        AccountCardAction.MoveUp => card > 0,
        AccountCardAction.MoveDown => card < _items.Count - 1,
        _ => true
    };

    protected override void Render(Graphics g)
    {
        var t = Theme.P;
        for (var i = 0; i < _items.Count; i++)
        {
            var it = _items[i];
            var rect = CardRect(i);
            var selected = it.Id == SelectedId;
            var hover = i == _hoverCard;

            // A selected card is tinted toward the accent color, 12% in the dark theme and 7% in
            // the light one.
            Theme.FillRound(g, selected ? Theme.Mix(t.Surface, t.Accent, t.Dark ? 0.12f : 0.07f)
                : hover ? t.SurfaceHover : t.Surface, rect, 14);
            Theme.StrokeRound(g, selected ? t.Accent : t.Border, rect, 14, selected ? 2 : 1);

            var avatar = new RectangleF(rect.X + 14, rect.Y + (rect.Height - 42) / 2, 42, 42);
            Avatar.Draw(g, avatar, it.Initials, it.Enabled ? it.Color : t.Faint,
                it.StatusColor, selected ? Theme.Mix(t.Surface, t.Accent, 0.12f) : t.Surface,
                it.Initials.Length > 3 ? 9f : 11f);

            var textLeft = avatar.Right + 14f;
            // While buttons are shown, text stops 8 pixels before the first button so the two do
            // not overlap.
            var textRight = (selected || hover) ? ActionRect(rect, 0).X - 8f : rect.Right - 14f;
            var titleFont = Theme.Font(10.5f, FontStyle.Bold);
            // The title takes only its measured width (capped at the free space), so badges can
            // follow directly after it.
            var titleW = Math.Min(g.MeasureString(it.Title, titleFont).Width + 4, textRight - textLeft);
            Theme.Text(g, it.Title, titleFont, it.Enabled ? t.Text : t.Muted, new RectangleF(textLeft, rect.Y + 9, titleW, 22),
                StringAlignment.Near, StringAlignment.Center, true);
            var bx = textLeft + titleW + 6;
            // Badge returns the next free x, so the disabled badge chains after the main badge
            // when both apply.
            if (it.Main) bx = Badge(g, "основной", t.Accent, bx, rect.Y + 12, textRight);
            if (!it.Enabled) Badge(g, "выключен", t.Muted, bx, rect.Y + 12, textRight);

            Theme.Text(g, it.Subtitle, Theme.Font(8.75f), t.Muted,
                new RectangleF(textLeft, rect.Y + 30, textRight - textLeft, 18), StringAlignment.Near, StringAlignment.Center, true);
            // статус регистрации — отдельная строка с цветной точкой
            using (var sb = new SolidBrush(it.StatusColor))
                g.FillEllipse(sb, textLeft, rect.Y + 53, 6, 6);
            Theme.Text(g, it.Status, Theme.Font(8), it.StatusColor,
                new RectangleF(textLeft + 10, rect.Y + 48, textRight - textLeft - 10, 16), StringAlignment.Near, StringAlignment.Center, true);

            if (selected || hover)
            {
                for (var a = 0; a < Actions.Length; a++)
                {
                    var r = ActionRect(rect, a);
                    var enabled = ActionEnabled(i, Actions[a].Action);
                    // The hover highlight appears only under the pointer, on the hovered card, and
                    // only for an enabled action.
                    var hovered = hover && _hoverAction == Actions[a].Action && enabled;
                    if (hovered) Theme.FillRound(g, t.SurfaceAlt, r, 8);
                    // The checks run in order: disabled is faint, Delete is reddish, the star on
                    // the main card is accent, and the rest are muted or text when hovered.
                    var color = !enabled ? Theme.Alpha(t.Faint, 110)
                        : Actions[a].Action == AccountCardAction.Delete
                            ? (hovered ? t.Red : Theme.Mix(t.Muted, t.Red, 0.4f))
                        : Actions[a].Action == AccountCardAction.MakeMain && it.Main ? t.Accent
                        : hovered ? t.Text : t.Muted;
                    Icons.Draw(g, Actions[a].Glyph, RectangleF.Inflate(r, -6, -6), color, 2f);
                }
            }
        }

        var ar = AddRect;
        var addHover = _hoverCard == _items.Count;
        Theme.FillRound(g, addHover ? t.SurfaceHover : Color.Transparent, ar, 14);
        using (var pen = new Pen(addHover ? t.Accent : t.Border, 1.4f) { DashPattern = new float[] { 4, 3 } })
        using (var path = Theme.RoundRect(ar, 14)) g.DrawPath(pen, path);
        var addColor = addHover ? t.Accent : t.Muted;
        var label = "Добавить аккаунт — login:pass:server";
        var font = Theme.Font(9.5f, FontStyle.Bold);
        var contentW = g.MeasureString(label, font).Width;
        // Centers the icon (18), the gap (8) and the label as one block within the tile.
        var contentX = ar.X + (ar.Width - contentW - 18 - 8) / 2;
        Icons.Draw(g, Glyph.Plus, new RectangleF(contentX, ar.Y + (ar.Height - 18) / 2, 18, 18), addColor, 2.2f);
        Theme.Text(g, label, font, addColor,
            new RectangleF(contentX + 26, ar.Y, contentW + 4, ar.Height), StringAlignment.Near, StringAlignment.Center, true);
    }

    static float Badge(Graphics g, string text, Color color, float x, float y, float limit)
    {
        var font = Theme.Font(7.5f, FontStyle.Bold);
        var w = g.MeasureString(text, font).Width + 12;
        // A badge that would cross the limit is skipped entirely, and x is returned unchanged.
        if (x + w > limit) return x;
        var r = new RectangleF(x, y, w, 17);
        Theme.FillRound(g, Theme.Alpha(color, Theme.P.Dark ? 48 : 34), r, 8.5f);
        Theme.Text(g, text, font, color, r, StringAlignment.Center, StringAlignment.Center, true);
        return x + w + 6;
    }

    (int Card, AccountCardAction? Action) Hit(Point pt)
    {
        for (var i = 0; i < _items.Count; i++)
        {
            var rect = CardRect(i);
            if (!rect.Contains(pt)) continue;
            // Buttons are hit-tested only on the selected or hovered card, matching where Render
            // draws them.
            if (_items[i].Id == SelectedId || i == _hoverCard)
                for (var a = 0; a < Actions.Length; a++)
                    if (ActionRect(rect, a).Contains(pt)) return (i, Actions[a].Action);
            return (i, null);
        }
        return AddRect.Contains(pt) ? (_items.Count, null) : (-1, null);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var (card, action) = Hit(e.Location);
        // The control is repainted and the tooltip updated only when the hovered target changes,
        // not on every mouse move.
        if (card != _hoverCard || action != _hoverAction)
        {
            _hoverCard = card;
            _hoverAction = action;
            // A tooltip shows only over an action button on a real card; anywhere else it is
            // cleared to an empty string.
            var tip = card >= 0 && card < _items.Count && action is { } a
                ? Actions.First(x => x.Action == a).Tip : "";
            if (tip != _tipText)
            {
                _tipText = tip;
                _tip.SetToolTip(this, tip);
            }
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Clearing hover hides the buttons on cards that are not selected.
        _hoverCard = -1;
        _hoverAction = null;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        var (card, action) = Hit(e.Location);
        // A click on the card body passes action as default(AccountCardAction), the enum's zero
        // value; clicks on disabled buttons raise nothing.
        if (card == _items.Count) AddClicked?.Invoke();
        else if (card >= 0 && (action == null || ActionEnabled(card, action.Value)))
            ActionClicked?.Invoke(_items[card].Id, action ?? default);
        base.OnMouseClick(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The ToolTip is owned here and released along with the control.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}
