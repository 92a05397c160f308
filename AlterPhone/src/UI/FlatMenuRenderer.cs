/*
 * Paints context menus in the current theme palette. The nested color table maps the menu's
 * backgrounds, borders, selection and separators to Theme.P, and the overrides recolor item text,
 * arrows and the check mark as each item is drawn.
 */
namespace AlterPhone.UI;

/// <summary>Рендерер контекстного меню в цветах текущей темы.</summary>
internal sealed class FlatMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Square menu corners. The color table is handed to the base renderer once, but its properties
    /// read Theme.P each time they are read.
    /// </summary>
    public FlatMenuRenderer() : base(new Colors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items get the faint color. It is set before the base call so the base draws the
        // text with it.
        e.TextColor = e.Item.Enabled ? Theme.P.Text : Theme.P.Faint;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Theme.P.Muted;
        base.OnRenderArrow(e);
    }

    /// <summary>Галочка — векторная линия, а не символ из системного шрифта.</summary>
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        // There is no base call, so the default check drawing is replaced: smoothing is switched
        // on, then the check is stroked as a vector in the accent color.
        Theme.Smooth(e.Graphics);
        Icons.Draw(e.Graphics, Glyph.Check, e.ImageRectangle, Theme.P.Accent, 2.4f);
    }

    private sealed class Colors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Theme.P.Surface;
        public override Color ImageMarginGradientBegin => Theme.P.Surface;
        public override Color ImageMarginGradientMiddle => Theme.P.Surface;
        public override Color ImageMarginGradientEnd => Theme.P.Surface;
        public override Color MenuBorder => Theme.P.Border;
        public override Color MenuItemBorder => Theme.P.SurfaceHover;
        public override Color MenuItemSelected => Theme.P.SurfaceHover;
        public override Color MenuItemSelectedGradientBegin => Theme.P.SurfaceHover;
        public override Color MenuItemSelectedGradientEnd => Theme.P.SurfaceHover;
        public override Color SeparatorDark => Theme.P.Border;
        public override Color SeparatorLight => Theme.P.Border;
        public override Color CheckBackground => Theme.P.Surface;
        public override Color CheckSelectedBackground => Theme.P.SurfaceHover;
        public override Color CheckPressedBackground => Theme.P.SurfaceHover;
    }
}
