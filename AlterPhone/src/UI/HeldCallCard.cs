/*
 * Shows one non-focused call as a 50 px card with a pause icon, name, subtitle and two round
 * buttons. The card only displays its call and exposes the buttons; CallView subscribes to them
 * and reads Call when they are clicked. Bind swaps the call and repaints.
 */
using System.Drawing;
using AlterPhone.Core.Models;
using AlterPhone.Core.Sip;

namespace AlterPhone.UI;

/// <summary>Карточка удержанного собеседника — показывается, когда есть второй вызов.</summary>
public sealed class HeldCallCard : ThemedPanel
{
    /// <summary>
    /// Set only through Bind; null until the first bind, in which case nothing is painted.
    /// </summary>
    public Call? Call { get; private set; }
    public FlatButton Resume { get; } = new()
    {
        Glyph = Glyph.Play, Style = ButtonStyle.Soft, Size = new Size(34, 34), Circle = true,
        GlyphSize = 15, Tint = () => Theme.P.Green, Active = true,
    };
    public FlatButton End { get; } = new()
    {
        Glyph = Glyph.PhoneOff, Style = ButtonStyle.Soft, Size = new Size(34, 34), Circle = true,
        GlyphSize = 16, Tint = () => Theme.P.Red, Active = true,
    };

    private readonly ToolTip _tip = new();

    public HeldCallCard()
    {
        Fill = Fill.Card;
        Radius = 12;
        Height = 50;
        Controls.Add(Resume);
        Controls.Add(End);
        _tip.SetToolTip(Resume, "Вернуть (текущий уйдёт на удержание)");
        _tip.SetToolTip(End, "Завершить этот вызов");
    }

    public void Bind(Call call) { Call = call; Invalidate(); }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Both buttons are anchored to the right edge at each layout: End is 42 px in and Resume
        // 40 px to its left.
        End.Location = new Point(Width - 42, 8);
        Resume.Location = new Point(Width - 82, 8);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Call is null) return;
        var g = e.Graphics;
        Theme.Smooth(g);
        var t = Theme.P;
        Icons.Draw(g, Glyph.Pause, new RectangleF(14, 15, 20, 20), t.Amber, 2);
        // Text starts right of the 44 px icon column. Width − 140 keeps it clear of the two
        // buttons.
        Theme.Text(g, Call.DisplayName, Theme.Font(9.5f, FontStyle.Bold), t.Text,
            new RectangleF(44, 6, Width - 140, 20), ellipsis: true);
        // Incoming calls get their own label; every other state is shown as held with its running
        // duration.
        var sub = Call.State == CallState.Incoming
            ? "входящий"
            : "на удержании · " + NumberRules.FormatDuration(Call.Duration);
        Theme.Text(g, sub, Theme.Font(8.5f), t.Amber,
            new RectangleF(44, 25, Width - 140, 18), ellipsis: true);
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is a component rather than a child control, so it has to be disposed here
        // explicitly.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}
