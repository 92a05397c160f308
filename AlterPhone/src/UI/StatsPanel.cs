/*
 * Paints a DayStatistics snapshot as a dashboard: a header, four summary tiles, and a card holding
 * a direction donut and 24 stacked hourly bars; nothing is drawn before Bind. Render stores the
 * bar area in _bars, and OnMouseMove uses it to turn the cursor into an hour. That hour switches
 * the readout to its breakdown and dims the other bars.
 */
using System.Drawing.Drawing2D;
using AlterPhone.Core.History;
using AlterPhone.Core.Models;

namespace AlterPhone.UI;

/// Today's statistics as a dashboard: summary tiles, a calls donut,
/// and a per-hour activity chart.
public sealed class StatsPanel : ThemedControl
{
    DayStatistics? _stats;
    /// <summary>
    /// Set on each Render and read by OnMouseMove; it is empty before the first paint, so no hour
    /// can be hovered yet.
    /// </summary>
    RectangleF _bars;
    int _hoverHour = -1;

    public void Bind(DayStatistics stats)
    {
        _stats = stats;
        Invalidate();
    }

    protected override void Render(Graphics g)
    {
        var st = _stats;
        if (st is null) return;
        var p = Theme.P;
        // A fixed ru-RU culture supplies the month and weekday names.
        var ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

        // Header.
        Theme.Text(g, "Сегодня", Theme.Font(12, FontStyle.Bold), p.Text,
            new RectangleF(2, 0, 120, 24), StringAlignment.Near);
        Theme.Text(g, st.Day.ToString("d MMMM, dddd", ru), Theme.Font(9), p.Muted,
            new RectangleF(80, 0, Width - 82, 24), StringAlignment.Far);

        // Summary tiles.
        int dTotal = st.Total - st.PreviousDayTotal;
        // Tuples are title, value, note and accent. The delta note carries its sign: Total 12
        // against 9 yesterday reads "+3", against 14 it reads "−2". A dash replaces the answer
        // rate when no calls came in.
        var tiles = new[]
        {
            ("Звонков", st.Total.ToString(),
                dTotal == 0 ? "как вчера" : (dTotal > 0 ? "+" : "−") + Math.Abs(dTotal) + " к вчера", p.Accent),
            ("Разговоры", NumberRules.FormatTalkTime(st.TalkTime),
                st.AverageCall > TimeSpan.Zero ? "ср. " + NumberRules.FormatDuration(st.AverageCall) : "—", p.Blue),
            ("Пропущено", st.Missed.ToString(), st.Missed == 0 ? "отлично" : "перезвоните", p.Red),
            ("Ответ", st.Incoming + st.Missed == 0 ? "—" : st.AnswerRatePercent + "%",
                st.LongestCall > TimeSpan.Zero ? "макс " + NumberRules.FormatDuration(st.LongestCall) : "входящих", p.Green),
        };
        // Four tiles split the width around three 8 px gaps: Width 440 gives tiles 104 wide.
        float tileGap = 8, tileY = 30, tileW = (Width - tileGap * 3) / 4, tileH = 64;
        for (int i = 0; i < tiles.Length; i++)
        {
            var r = new RectangleF(i * (tileW + tileGap), tileY, tileW, tileH);
            Theme.FillRound(g, p.Surface, r, 12);
            Theme.StrokeRound(g, p.Border, r, 12, 1);
            Theme.FillRound(g, tiles[i].Item4, new RectangleF(r.X + 10, r.Y + 11, 3, 12), 1.5f);
            Theme.Text(g, tiles[i].Item1, Theme.Font(8), p.Muted,
                new RectangleF(r.X + 17, r.Y + 7, r.Width - 20, 20), StringAlignment.Near);
            Theme.Text(g, tiles[i].Item2, Theme.Font(tiles[i].Item2.Length > 6 ? 11 : 14, FontStyle.Bold), p.Text,
                new RectangleF(r.X + 9, r.Y + 25, r.Width - 12, 22), StringAlignment.Near);
            Theme.Text(g, tiles[i].Item3, Theme.Font(7.5f), p.Faint,
                new RectangleF(r.X + 10, r.Y + 45, r.Width - 12, 16), StringAlignment.Near);
        }

        // Chart card.
        float cardTop = tileY + tileH + tileGap;
        // The card fills the height below the tiles, starting 102 px down with these sizes.
        var card = new RectangleF(0, cardTop, Width - 1, Height - cardTop - 1);
        Theme.FillRound(g, p.Surface, card, 14);
        Theme.StrokeRound(g, p.Border, card, 14, 1);

        // Donut: direction mix.
        float donutDia = Math.Min(card.Height - 26, 96);
        // The donut is at most 96 px across, placed at the card's left and raised 6 px from center
        // to leave room for the legend.
        var donutR = new RectangleF(card.X + 14, card.Y + (card.Height - donutDia) / 2 - 6, donutDia, donutDia);
        var parts = new[] { (st.Outgoing, p.Accent, "Исх."), (st.Incoming, p.Green, "Вх."), (st.Missed, p.Red, "Проп.") };
        int donutTotal = parts.Sum(x => x.Item1);
        if (donutTotal == 0)
        {
            using var ring = DrawingExtensions.Ring(donutR, 11, 0, 359.9f);
            using var brush = new SolidBrush(p.SurfaceAlt);
            g.FillPath(brush, ring);
        }
        else
        {
            // -90 starts at the top, since GDI+ angles run clockwise from the positive x axis.
            float start = -90;
            foreach (var (count, color, _) in parts.Where(x => x.Item1 > 0))
            {
                float sweep = 360f * count / donutTotal;
                // Each segment is drawn 3° short to leave a gap when two or more parts are
                // non-zero, while start advances by the full sweep: 6, 3 and 1 calls sweep 216°,
                // 108° and 36° and draw 213°, 105° and 33°.
                using var ring = DrawingExtensions.Ring(donutR, 11, start, Math.Max(0.5f, sweep - (parts.Count(x => x.Item1 > 0) > 1 ? 3 : 0.1f)));
                using var brush = new SolidBrush(color);
                g.FillPath(brush, ring);
                start += sweep;
            }
        }
        Theme.Text(g, donutTotal.ToString(), Theme.Font(15, FontStyle.Bold), p.Text,
            new RectangleF(donutR.X, donutR.Y + donutR.Height / 2 - 18, donutR.Width, 24), StringAlignment.Center);
        Theme.Text(g, "всего", Theme.Font(7.5f), p.Muted,
            new RectangleF(donutR.X, donutR.Y + donutR.Height / 2 + 4, donutR.Width, 14), StringAlignment.Center);

        // Donut legend beneath.
        float legendX = card.X + 8;
        float legendY = donutR.Bottom + 4;
        // The legend lists all three parts, zero counts included, in equal columns.
        float legendW = (donutDia + 16) / 3;
        foreach (var part in parts)
        {
            using (var dot = new SolidBrush(part.Item2))
                g.FillEllipse(dot, legendX + 2, legendY + 5, 6, 6);
            Theme.Text(g, part.Item1.ToString(), Theme.Font(7.5f, FontStyle.Bold), p.Muted,
                new RectangleF(legendX + 10, legendY, legendW - 10, 16), StringAlignment.Near);
            legendX += legendW;
        }

        // Hourly bars.
        float barsX = donutR.Right + 22;
        _bars = new RectangleF(barsX, card.Y + 30, card.Right - barsX - 14, card.Height - 56);

        // Selected-hour readout (or the peak hour by default).
        string readout;
        // Shows the hovered hour's breakdown, else the busiest hour as a range (peak 9 reads
        // 09:00–10:00), else a no-calls message.
        if (_hoverHour >= 0)
            readout = $"{_hoverHour:00}:00 — {st.Hours[_hoverHour].Outgoing} исх · {st.Hours[_hoverHour].Incoming} вх · {st.Hours[_hoverHour].Missed} проп";
        else if (st.BusiestHour is { } peak)
            readout = $"Пик активности: {peak:00}:00–{peak + 1:00}:00";
        else
            readout = "Звонков сегодня ещё не было";
        Theme.Text(g, readout, Theme.Font(8.5f, _hoverHour >= 0 ? FontStyle.Bold : FontStyle.Regular), p.Muted,
            new RectangleF(barsX, card.Y + 8, _bars.Width, 18), StringAlignment.Near);

        // Every layer scales against the busiest hour, with a floor of 1 to avoid dividing by
        // zero: a bar height of 100 and maxH 5 make 2 calls 40 px high, never under 3.
        int maxH = Math.Max(1, st.Hours.Max(h => h.Total));
        float barW = _bars.Width / 24f;
        float fillW = Math.Max(2f, barW - 3);
        int nowHour = DateTime.Now.Hour;

        using (var gridPen = new Pen(p.Border) { DashStyle = DashStyle.Dot })
        {
            g.DrawLine(gridPen, _bars.X, _bars.Y, _bars.Right, _bars.Y);
            g.DrawLine(gridPen, _bars.X, _bars.Y + _bars.Height / 2, _bars.Right, _bars.Y + _bars.Height / 2);
        }

        for (int hour = 0; hour < 24; hour++)
        {
            var bucket = st.Hours[hour];
            float x = _bars.X + hour * barW + (barW - fillW) / 2;
            float bottom = _bars.Bottom;

            // Empty hours show a 3 px stub, tinted with the accent for the current clock hour.
            if (bucket.Total == 0)
            {
                Theme.FillRound(g, hour == nowHour ? Theme.Alpha(p.Accent, 90) : p.SurfaceAlt,
                    new RectangleF(x, bottom - 3, fillW, 3), 1.5f);
            }
            else
            {
                // Layers stack bottom-up as missed, incoming and outgoing, with 1 px between them;
                // zero layers are skipped.
                var layers = new[] { (bucket.Missed, p.Red), (bucket.Incoming, p.Green), (bucket.Outgoing, p.Accent) };
                foreach (var layer in layers)
                {
                    if (layer.Item1 == 0) continue;
                    float h = Math.Max(3, _bars.Height * layer.Item1 / maxH);
                    // While an hour is hovered, the other hours blend 55% toward the surface
                    // colour.
                    var color = _hoverHour >= 0 && _hoverHour != hour ? Theme.Mix(layer.Item2, p.Surface, 0.55f) : layer.Item2;
                    Theme.FillRound(g, color, new RectangleF(x, bottom - h, fillW, h), Math.Min(2.5f, fillW / 2));
                    bottom -= h + 1;
                }
            }

            // Labels 00, 06, 12 and 18 sit under their bars, and 24 is added at the right edge.
            if (hour % 6 == 0)
                Theme.Text(g, hour.ToString("00"), Theme.Font(7), p.Faint,
                    new RectangleF(x - 6, _bars.Bottom + 4, 24, 14), StringAlignment.Near);
        }
        Theme.Text(g, "24", Theme.Font(7), p.Faint,
            new RectangleF(_bars.Right - 14, _bars.Bottom + 4, 18, 14), StringAlignment.Near);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The hour comes from the horizontal position when the cursor is between 10 px above and
        // 16 px below the bars: X 140 and width 240 give 10 px per hour, so x 175 is hour 3. Clamp
        // keeps the result in -1..23.
        int hour = _bars.Contains(e.X, _bars.Y + 1) && e.Y > _bars.Y - 10 && e.Y < _bars.Bottom + 16
            ? (int)((e.X - _bars.X) / (_bars.Width / 24f))
            : -1;
        hour = Math.Clamp(hour, -1, 23);
        if (hour != _hoverHour) { _hoverHour = hour; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving restores the default readout and undimmed bars.
        _hoverHour = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }
}
