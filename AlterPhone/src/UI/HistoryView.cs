/*
 * Lays out the call history screen top to bottom: an optional summary panel, a four-item direction
 * filter, a search box with three 36 px icon buttons beside it, and the HistoryList below them.
 * The child controls are exposed as properties, so their events are wired from outside. Positions
 * and sizes are all computed in OnLayout from the current size.
 */
namespace AlterPhone.UI;

/// <summary>Журнал звонков — сводка, фильтры и список в стиле приложения.</summary>
public sealed class HistoryView : ThemedPanel
{
    public StatsPanel Stats { get; } = new();
    public Segmented Filter { get; } = new();
    public InputBox Search { get; } = new()
    {
        Glyph = Glyph.Search,
        Placeholder = "Поиск по имени или номеру"
    };
    public FlatButton AccountFilter { get; } = new()
    {
        Glyph = Glyph.Users,
        Style = ButtonStyle.Ghost,
        Size = new Size(36, 36)
    };
    public FlatButton Export { get; } = new()
    {
        Glyph = Glyph.Download,
        Style = ButtonStyle.Ghost,
        Size = new Size(36, 36)
    };
    public FlatButton Clear { get; } = new()
    {
        Glyph = Glyph.Trash,
        Style = ButtonStyle.Ghost,
        Size = new Size(36, 36)
    };
    public HistoryList List { get; } = new();

    private readonly ToolTip _tip = new();

    /// <summary>Показывать ли сводку над списком.</summary>
    public bool StatsVisible { get; set; } = true;

    public HistoryView()
    {
        Fill = Fill.Background;
        Filter.Items.AddRange(["Все", "Входящие", "Исходящие", "Пропущенные"]);

        Controls.AddRange([Stats, Filter, Search, AccountFilter, Export, Clear, List]);
        Search.Box.Tag = "text";

        _tip.SetToolTip(AccountFilter, "Звонки по аккаунту");
        _tip.SetToolTip(Export, "Экспорт в CSV");
        _tip.SetToolTip(Clear, "Очистить историю");
    }

    /// <summary>Подсказка кнопки фильтра по аккаунтам.</summary>
    public void SetAccountFilterHint(string text) => _tip.SetToolTip(AccountFilter, text);

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        var pad = 16;
        var w = Width - pad * 2;
        var y = 12;

        Stats.Visible = StatsVisible;
        if (StatsVisible)
        {
            // Taller windows get the larger summary height.
            var h = Height > 600 ? 232 : 214;
            Stats.SetBounds(pad, y, w, h);
            y += h + 12;
        }

        Filter.SetBounds(pad, y, w, 32);
        y += 40;

        // The search box leaves 124 px on the right for the three 36 px buttons, which sit 40 px
        // apart with the last one ending flush at the right padding.
        Search.SetBounds(pad, y, w - 124, 36);
        AccountFilter.Location = new Point(pad + w - 118, y);
        Export.Location = new Point(pad + w - 78, y);
        Clear.Location = new Point(pad + w - 38, y);
        y += 44;

        // The list is 4 px wider than the padding on each side and fills the remaining height
        // minus a 4 px bottom margin.
        List.SetBounds(pad - 4, y, w + 8, Height - y - 4);
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is not part of Controls, so it is disposed here.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}
