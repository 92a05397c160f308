/*
 * Builds a settings page as a two-column TableLayoutPanel, with a fixed 200 px label column and a
 * stretching control column. Each public helper creates a control, wires its change event to the
 * caller's setter and appends it through AddRow. AddRow adds one auto-sized row at the bottom, so
 * rows appear in the order the helpers are called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AlterPhone.UI;

namespace AlterPhone.UI;
/// <summary>Строит страницу настроек в две колонки: подпись слева, элемент справа.</summary>
sealed class PageBuilder
{
    public TableLayoutPanel Table { get; } = new()
    {
        ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Dock = DockStyle.Top, Padding = new Padding(0, 0, 8, 24), BackColor = Color.Transparent,
    };

    public PageBuilder()
    {
        Table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        Table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    }

    private void AddRow(Control label, Control control, bool span = false, int top = 4)
    {
        // The post-increment returns the old count, so r is the new row's index; the first call
        // gives 0.
        int r = Table.RowCount++;
        Table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        control.Margin = new Padding(0, top, 0, 4);
        // A missing label, or an explicit span, stretches the control across both columns.
        if (span || label == null)
        {
            Table.Controls.Add(control, 0, r);
            Table.SetColumnSpan(control, 2);
        }
        else
        {
            // The label sits 8 px lower than its control. Its width of 188 plus the 12 px right
            // margin fills the 200 px column.
            label.Margin = new Padding(0, top + 8, 12, 4);
            label.Width = 188;
            Table.Controls.Add(label, 0, r);
            Table.Controls.Add(control, 1, r);
        }
        control.Dock = DockStyle.Top;
    }

    /// <summary>Заголовок раздела с кратким пояснением.</summary>
    public void Header(string title, string subtitle = null)
    {
        var titleLabel = new TextLabel { Value = title, FontSize = 12f, FontStyle = FontStyle.Bold, Height = 28 };
        // The first header on a page gets no top gap, and later headers get 18 px to separate
        // sections.
        AddRow(null, titleLabel, true, Table.RowCount == 0 ? 0 : 18);
        if (subtitle != null) Note(subtitle);
    }

    /// <summary>Поясняющий текст под полем.</summary>
    public TextLabel Note(string text, Func<Palette, Color> tone = null, int lines = 0)
    {
        // An explicit line count gives lines × 18 + 4. Otherwise the height allows one 18 px line
        // per 100 characters with a minimum of 22, so 250 characters give ceil(2.5) = 3 lines, or
        // 58 px.
        int height = lines > 0 ? lines * 18 + 4 : Math.Max(22, (int)Math.Ceiling(text.Length / 100.0) * 18 + 4);
        var l = new TextLabel { Value = text, Tone = tone ?? (p => p.Muted), FontSize = 8.75f, Wrap = true, Height = height, VAlign = StringAlignment.Near };
        AddRow(null, l, true, 0);
        return l;
    }

    public T Field<T>(string label, T control) where T : Control
    {
        var l = new TextLabel { Value = label, Tone = p => p.Text, FontSize = 9.5f, Height = 20 };
        AddRow(l, control, false, 4);
        return control;
    }

    public ToggleSwitch Toggle(string label, bool value, Action<bool> set, string hint = "")
    {
        var t = new ToggleSwitch { Label = label, Hint = hint, Checked = value, Height = hint.Length > 0 ? 40 : 30 };
        // The starting value is assigned before this subscription, so set runs only on later
        // changes. Text, Number and Choice follow the same order.
        t.CheckedChanged += (_, _) => set(t.Checked);
        AddRow(null, t, true, 2);
        return t;
    }

    public InputBox Text(string label, string value, Action<string> set, string hint = "", bool secret = false)
    {
        var box = new InputBox { Text = value, Placeholder = hint, Height = 34 };
        box.Box.UseSystemPasswordChar = secret;
        box.Box.Tag = "text";
        box.Box.TextChanged += (_, _) => set(box.Text);
        return Field(label, box);
    }

    public NumericUpDown Number(string label, int value, int min, int max, Action<int> set)
    {
        // Clamping keeps a stored value outside min..max from making the Value assignment throw.
        var n = new NumericUpDown
        {
            Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max),
            Height = 30, Font = Theme.Font(10f), Width = 140,
        };
        n.ValueChanged += (_, _) => set((int)n.Value);
        // The 140 px box is wrapped in a panel so that AddRow's Dock = Top stretches the panel,
        // not the box.
        var box = new Panel { Height = 32, BackColor = Color.Transparent };
        box.Controls.Add(n);
        Field(label, box);
        return n;
    }

    public ComboBox Choice(string label, IList<string> items, int selected, Action<int> set)
    {
        var c = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Font(10f), Height = 30,
            FlatStyle = FlatStyle.Flat,
        };
        c.Items.AddRange(items.Cast<object>().ToArray());
        // The value -1 means no selection. An index past the end lands on the last item, so 7 with
        // three items gives 2, and an empty list gives -1.
        c.SelectedIndex = Math.Clamp(selected, -1, items.Count - 1);
        c.SelectedIndexChanged += (_, _) => set(c.SelectedIndex);
        return Field(label, c);
    }

    public FlowLayoutPanel Buttons(params FlatButton[] buttons)
    {
        var panel = new FlowLayoutPanel { Height = 44, BackColor = Color.Transparent, WrapContents = false };
        foreach (var b in buttons) { b.Margin = new Padding(0, 4, 8, 4); panel.Controls.Add(b); }
        AddRow(null, panel, true, 4);
        return panel;
    }

    /// <summary>Произвольный элемент на всю ширину.</summary>
    public void Custom(Control control, int top = 4) => AddRow(null, control, true, top);

    public static FlatButton Button(string caption, Glyph glyph = Glyph.None, ButtonStyle style = ButtonStyle.Soft, int width = 0)
    {
        var b = new FlatButton { Caption = caption, Glyph = glyph, Style = style, Height = 34, Radius = 10, GlyphSize = 16f, CaptionFont = Theme.Font(9f) };
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        // Without an explicit width, the caption is measured on a screen Graphics, with 34 px of
        // padding added, or 58 when a glyph needs room.
        b.Width = width > 0 ? width : (int)g.MeasureString(caption, b.CaptionFont).Width + (glyph == Glyph.None ? 34 : 58);
        return b;
    }
}
