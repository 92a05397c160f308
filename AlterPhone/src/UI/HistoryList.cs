/*
 * Shows call records as a scrollable, owner-drawn list in which a date header row is put before
 * each run of calls from one day. Bind rebuilds the flat row list, and painting, hit-testing,
 * scrolling and keyboard moves all walk that list, summing fixed header and record heights instead
 * of keeping row positions. The hover, selection and scroll fields are list indexes and a pixel
 * offset that every handler reads and clamps. Double click or Enter raises CallBack, and a right
 * click raises ContextRequested.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace AlterPhone.UI;

/// <summary>Журнал звонков: иконка направления, аккаунт, длительность и статус записи.</summary>
public sealed class HistoryList : ThemedControl
{
    private const int RowHeight = 56;
    private const int HeaderHeight = 30;
    private int _scroll;
    private int _hover = -1;
    /// <summary>
    /// Index into _rows; it only ever points at a record row, never at a header, and -1 means
    /// nothing is selected.
    /// </summary>
    private int _selected = -1;          // выбранная строка (клик или стрелки)
    private bool _dragScroll;
    /// <summary>
    /// Always set to 0 when a drag starts, so during a drag the pointer's Y maps straight onto the
    /// scroll range.
    /// </summary>
    private int _dragOffset;

    public event Action<Core.History.CallRecord>? CallBack;
    /// <summary>Правый клик по строке — меню с действиями над записью.</summary>
    public event Action<Core.History.CallRecord, Point>? ContextRequested;
    /// <summary>Аккаунт звонка: имя + цвет. Иначе — название из записи.</summary>
    public Func<Core.History.CallRecord, (string Name, Color Color)>? AccountOf { get; set; }

    /// <summary>
    /// A null Record marks a date header whose Label is shown; record rows carry an empty label.
    /// </summary>
    private readonly List<(Core.History.CallRecord? Record, string Label)> _rows = [];

    public string EmptyText { get; set; } = "Звонков пока нет";

    public HistoryList()
    {
        TabStop = true;
    }

    /// <summary>
    /// A header is added whenever a record's date differs from the previous record's, so each day
    /// gets a single header only when its calls come in one after another.
    /// </summary>
    public void Bind(IEnumerable<Core.History.CallRecord> records)
    {
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        // Keep the selected call itself, not its index, because the indexes change once headers
        // and rows are rebuilt.
        var selected = _selected >= 0 && _selected < _rows.Count ? _rows[_selected].Record : null;
        _rows.Clear();
        DateTime? day = null;
        foreach (var r in records)
        {
            if (day != r.StartedAt.Date)
            {
                day = r.StartedAt.Date;
                var today = DateTime.Today;
                // Dates from the current year show day, month and weekday; older dates show day,
                // month and year, with Russian month names from the ru-RU culture.
                var label = day == today ? "Сегодня"
                    : day == today.AddDays(-1) ? "Вчера"
                    : r.StartedAt.ToString(day.Value.Year == today.Year ? "d MMMM, dddd" : "d MMMM yyyy", culture);
                _rows.Add((null, label));
            }
            _rows.Add((r, ""));
        }
        // The selection follows its call. A call no longer listed gives -1, which means nothing is
        // selected.
        _selected = selected is null ? -1 : _rows.FindIndex(r => r.Record?.Id == selected.Id);
        ClampScroll();
        Invalidate();
    }

    /// <summary>
    /// Headers count 30 px and records 56 px, so one header with three calls gives 30 + 3 × 56 =
    /// 198.
    /// </summary>
    private int ContentHeight => _rows.Sum(r => r.Record is null ? HeaderHeight : RowHeight);

    /// <summary>
    /// The offset stays between 0 and the overflow; with 198 px of content in a 150 px control it
    /// is held within 0..48, and it is 0 when everything fits.
    /// </summary>
    private void ClampScroll() => _scroll = Math.Clamp(_scroll, 0, Math.Max(0, ContentHeight - Height));

    /// <summary>
    /// Sums the heights of all rows above the index, so the cost grows with the index; the result
    /// is relative to the visible top and is negative for rows scrolled off.
    /// </summary>
    private int RowTop(int index)
    {
        var y = 0;
        for (var i = 0; i < index; i++)
            y += _rows[i].Record is null ? HeaderHeight : RowHeight;
        return y - _scroll;
    }

    /// <summary>
    /// Gives -1 for a header or for space below the last row, so callers can treat any non-negative
    /// result as a record.
    /// </summary>
    private int Hit(int y)
    {
        var row = -_scroll;
        for (var i = 0; i < _rows.Count; i++)
        {
            var h = _rows[i].Record is null ? HeaderHeight : RowHeight;
            if (y >= row && y < row + h) return _rows[i].Record is null ? -1 : i;
            row += h;
        }
        return -1;
    }

    protected override void Render(Graphics g)
    {
        var p = Theme.P;
        if (_rows.Count == 0)
        {
            Icons.Draw(g, Glyph.Clock, new RectangleF(Width / 2f - 18, Height / 2f - 46, 36, 36), p.Faint, 1.6f);
            Theme.Text(g, EmptyText, Theme.Font(10f), p.Muted,
                new RectangleF(0, Height / 2f - 4, Width, 24), StringAlignment.Center, StringAlignment.Center, true);
            return;
        }
        var top = -_scroll;
        for (var i = 0; i < _rows.Count; i++)
        {
            var (rec, label) = _rows[i];
            var h = rec is null ? HeaderHeight : RowHeight;
            // Rows entirely above the view are skipped, and the loop stops at the first row that
            // starts below the bottom edge.
            if (top + h < 0) { top += h; continue; }
            if (top > Height) break;

            if (rec is null)
            {
                Theme.Text(g, label.ToUpperInvariant(), Theme.Font(7.5f, FontStyle.Bold), p.Faint,
                    new RectangleF(8, top + 8, Width - 16, 20), StringAlignment.Near, StringAlignment.Center, true);
            }
            else
            {
                var rect = new RectangleF(0, top + 2, Width - 8, h - 4);
                if (i == _selected)
                    Theme.FillRound(g, p.SurfaceAlt, rect, 12f);
                else if (i == _hover)
                    Theme.FillRound(g, Theme.Alpha(p.SurfaceAlt, 160), rect, 12f);
                DrawRecord(g, rec, rect, i == _hover);
            }
            top += h;
        }

        if (ContentHeight > Height)
        {
            // The thumb is the visible fraction of the track, with a 24 px minimum; for Height 300
            // and content 600 it is 150 px, and at scroll 150 of a possible 300 it sits at (300 −
            // 150) × 150 / 300 = 75.
            var barH = Math.Max(24f, (float)Height * Height / ContentHeight);
            var barY = (Height - barH) * _scroll / (float)Math.Max(1, ContentHeight - Height);
            Theme.FillRound(g, p.Border, new RectangleF(Width - 5, barY, 4, barH), 2);
        }
    }

    private void DrawRecord(Graphics g, Core.History.CallRecord rec, RectangleF r, bool hover)
    {
        var p = Theme.P;
        var (icon, color) = rec.Direction switch
        {
            Core.History.CallDirection.Incoming => (Glyph.PhoneIncoming, p.Green),
            Core.History.CallDirection.Missed => (Glyph.PhoneMissed, p.Red),
            _ => (Glyph.PhoneOutgoing, p.Accent)
        };

        // Иконка направления в круге.
        var circle = new RectangleF(r.X + 10, r.Y + (r.Height - 36) / 2, 36, 36);
        using (var tint = new SolidBrush(Theme.Alpha(color, p.Dark ? 38 : 30)))
            g.FillEllipse(tint, circle);
        Icons.Draw(g, icon, RectangleF.Inflate(circle, -10, -10), color, 2.1f);

        var name = string.IsNullOrWhiteSpace(rec.Name) ? rec.Number : rec.Name;
        var x = circle.Right + 12f;
        // The last 96 px of the row hold the start time and the duration, and the name and
        // second-line areas are sized to end before them.
        const float rail = 96;                       // под правую колонку: время и длительность
        Theme.Text(g, name, Theme.Font(10f, FontStyle.Bold), rec.Direction == Core.History.CallDirection.Missed ? p.Red : p.Text,
            new RectangleF(x, r.Y + 7, r.Right - x - rail, 22), StringAlignment.Near, StringAlignment.Center, true);

        // Вторая строка — номер (если имя есть), затем аккаунт плашкой.
        var railLeft = r.Right - rail;
        var lineX = x;
        if (!string.IsNullOrWhiteSpace(rec.Name))
        {
            var numFont = Theme.Font(8.5f);
            // The number gets at most 55% of the space left of the rail, so a long number cannot
            // push the account chip out.
            var nw = Math.Min(g.MeasureString(rec.Number, numFont).Width + 2, (railLeft - x) * 0.55f);
            Theme.Text(g, rec.Number, numFont, p.Muted, new RectangleF(lineX, r.Y + 28, nw, 18), StringAlignment.Near, StringAlignment.Center, true);
            lineX += nw + 6;
        }
        // Without an AccountOf callback, or when it returns null, the record's own account title
        // is shown in the muted colour.
        var (accName, accColor) = AccountOf?.Invoke(rec) ?? (rec.AccountTitle, p.Muted);
        // The chip is skipped when its title is empty or when 30 px or less are left before the
        // rail.
        if (accName.Length > 0 && lineX < railLeft - 30)
            DrawAccountChip(g, rec.Direction == Core.History.CallDirection.Outgoing ? "с " : "на ",
                accName, accColor, lineX, r.Y + 29, railLeft - lineX);

        Theme.Text(g, rec.StartedAt.ToString("HH:mm"), Theme.Font(9f), p.Muted,
            new RectangleF(r.Right - rail, r.Y + 7, rail - 12, 20), StringAlignment.Far, StringAlignment.Center, true);

        // Длительность и признак записи в одну строку справа.
        var dur = rec.Answered ? Core.Models.NumberRules.FormatDuration(TimeSpan.FromSeconds(rec.DurationSeconds))
                  : rec.Direction == Core.History.CallDirection.Missed ? "пропущен" : "нет ответа";
        var iconShift = 0f;
        if (rec.RecordingStatus != Core.History.RecordingStatus.None)
        {
            var (rg, rc) = rec.RecordingStatus switch
            {
                Core.History.RecordingStatus.Uploaded => (Glyph.CloudCheck, p.Green),
                Core.History.RecordingStatus.Failed => (Glyph.CloudOff, p.Red),
                Core.History.RecordingStatus.Uploading or Core.History.RecordingStatus.Queued => (Glyph.Upload, p.Amber),
                _ => (Glyph.Record, p.Muted)
            };
            const float iconSize = 14f;
            Icons.Draw(g, rg, new RectangleF(r.Right - 12f - iconSize, r.Y + 30, iconSize, iconSize), rc, 2.2f);
            // Narrows the duration box so its right-aligned text stops 20 px short of the 14 px
            // recording icon drawn at the row's right edge.
            iconShift = 20f;
        }
        Theme.Text(g, dur, Theme.Font(8.5f), p.Faint, new RectangleF(r.Right - rail, r.Y + 28, rail - 12 - iconShift, 18),
            StringAlignment.Far, StringAlignment.Center, true);
    }

    /// <summary>Плашка аккаунта: цветная точка + название.</summary>
    private static void DrawAccountChip(Graphics g, string prefix, string title, Color color, float x, float y, float maxWidth)
    {
        var p = Theme.P;
        var font = Theme.Font(8f, FontStyle.Bold);
        var text = prefix + title;
        // The 22 px added to the text width cover the dot and padding, and the result is capped at
        // the space the caller passes.
        var w = Math.Min(g.MeasureString(text, font).Width + 22, maxWidth);
        var chip = new RectangleF(x, y, w, 17);
        Theme.FillRound(g, Theme.Alpha(color, p.Dark ? 44 : 34), chip, 8.5f);
        using (var dot = new SolidBrush(color))
            g.FillEllipse(dot, x + 7, y + 6, 5, 5);
        // The text colour is the chip colour moved 25% toward white on dark themes and toward
        // black on light themes, so it stays readable on the tinted background.
        Theme.Text(g, text, font, p.Dark ? Theme.Mix(color, Color.White, 0.25f) : Theme.Mix(color, Color.Black, 0.25f),
            new RectangleF(x + 15, y, w - 18, 17), StringAlignment.Near, StringAlignment.Center, true);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragScroll)
        {
            // The pixels of overflow per pixel of pointer travel: with content 600 and Height 300
            // the ratio is 1, so a pointer at Y = 150 gives scroll 150.
            var ratio = (ContentHeight - Height) / (float)Math.Max(1, Height);
            _scroll = (int)((e.Y - _dragOffset) * ratio);
            ClampScroll();
            Invalidate();
            return;
        }
        var hit = Hit(e.Y);
        if (hit != _hover)
        {
            _hover = hit;
            // The hand cursor only shows over record rows, because Hit returns -1 for headers.
            Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Taking focus here lets the arrow keys and Enter that follow reach OnKeyDown.
        Focus();
        if (InScrollStrip(e.X))
        {
            _dragScroll = true;
            _dragOffset = 0;
            // A press in the scrollbar strip only starts a drag; it neither selects a row nor
            // calls the base handler.
            return;
        }

        var hit = Hit(e.Y);
        if (hit >= 0)
        {
            _selected = hit;
            Invalidate();
            if (e.Button == MouseButtons.Right)
                ContextRequested?.Invoke(_rows[hit].Record!, e.Location);
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Ends any drag on release of any button.
        _dragScroll = false;
        base.OnMouseUp(e);
    }

    /// <summary>The 12 px strip on the right is the scrollbar while the list overflows.</summary>
    private bool InScrollStrip(int x) => x > Width - 12 && ContentHeight > Height;

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        // A double click in the scrollbar strip calls nobody.
        var hit = InScrollStrip(e.X) ? -1 : Hit(e.Y);
        if (hit >= 0) CallBack?.Invoke(_rows[hit].Record!);
        base.OnMouseDoubleClick(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // One standard wheel notch of 120 scrolls 60 px, and rolling up (positive delta) moves
        // toward the top.
        _scroll -= e.Delta / 2;
        ClampScroll();
        Invalidate();
        base.OnMouseWheel(e);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Marking Up and Down as input keys keeps them for row selection instead of moving focus
        // between controls.
        return keyData is Keys.Up or Keys.Down || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var step = e.KeyCode == Keys.Down ? 1 : e.KeyCode == Keys.Up ? -1 : 0;
        if (step != 0)
        {
            var next = _selected;
            // Steps past header rows; from no selection, Down starts at index 0 and lands on the
            // first call under its header, while Up leaves the range and changes nothing.
            do
            {
                next += step;
            }
            while (next >= 0 && next < _rows.Count && _rows[next].Record is null);

            if (next >= 0 && next < _rows.Count)
            {
                _selected = next;
                var top = RowTop(next);
                // Scrolls just far enough to bring the newly selected row fully into view;
                // RowHeight is correct here because the target is always a record.
                if (top < 0) _scroll += top;
                else if (top + RowHeight > Height) _scroll += top + RowHeight - Height;
                ClampScroll();
                Invalidate();
            }
        }
        else if (e.KeyCode == Keys.Enter && _selected >= 0 && _rows[_selected].Record is { } record)
        {
            CallBack?.Invoke(record);
        }
        base.OnKeyDown(e);
    }

    protected override void OnResize(EventArgs e)
    {
        // The largest valid offset depends on Height, so a taller control may need a smaller
        // offset.
        ClampScroll();
        base.OnResize(e);
    }
}
