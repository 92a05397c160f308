/*
 * Draws a row of account-colour circles and rings the selected one; a click maps the pointer's X
 * to a colour index, stores it, repaints and raises Picked with that index.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AlterPhone.UI;

namespace AlterPhone.UI;
/// <summary>Палитра цветов аккаунта: кружки с обводкой активного.</summary>
sealed class ColorDots : ThemedControl
{
    public event Action<int> Picked;
    private int _selected;

    public ColorDots(int selected)
    {
        // The modulo wraps a saved index that is too large back into the palette: with eight
        // colours, 10 becomes 2.
        _selected = selected % Theme.AccountColors.Length;
        Height = 32;
        Cursor = Cursors.Hand;
    }

    protected override void Render(Graphics g)
    {
        for (int i = 0; i < Theme.AccountColors.Length; i++)
        {
            var r = new RectangleF(4 + i * 32, 5, 22, 22);
            using (var b = new SolidBrush(Theme.AccountColors[i])) g.FillEllipse(b, r);
            if (i == _selected)
            {
                using var pen = new Pen(Theme.P.Text, 2f);
                g.DrawEllipse(pen, RectangleF.Inflate(r, 3, 3));
            }
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Each dot sits in a 32 px slot, so integer division gives the slot: X = 40 gives (40 - 2)
        // / 32 = 1.
        int i = (e.X - 2) / 32;
        if (i >= 0 && i < Theme.AccountColors.Length) { _selected = i; Invalidate(); Picked?.Invoke(i); }
        base.OnMouseClick(e);
    }
}
