/*
 * Drawing helpers: a Rectangle-to-RectangleF conversion and a path builder for ring segments.
 */
using System.Drawing.Drawing2D;

namespace AlterPhone.UI;

internal static class DrawingExtensions
{
    public static RectangleF ToF(this Rectangle r) => new(r.X, r.Y, r.Width, r.Height);

    /// An annular sector (donut segment) path.
    public static GraphicsPath Ring(RectangleF r, float thickness, float start, float sweep)
    {
        var path = new GraphicsPath();
        path.AddArc(r, start, sweep);
        var inner = RectangleF.Inflate(r, -thickness, -thickness);
        // The inner arc is traced back from the outer arc's end, so closing the figure yields a
        // band thickness wide.
        path.AddArc(inner, start + sweep, -sweep);
        path.CloseFigure();
        return path;
    }
}
