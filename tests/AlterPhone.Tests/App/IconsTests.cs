using System.Drawing;
using System.Drawing.Drawing2D;
using AlterPhone.UI;

namespace AlterPhone.Tests.App;

public class IconsTests
{
    [Fact]
    public void EveryGlyphDraws()
    {
        var blank = new List<Glyph>();
        foreach (Glyph glyph in Enum.GetValues(typeof(Glyph)))
        {
            if (glyph == Glyph.None) continue;
            using var bmp = Icons.ToBitmap(glyph, 24, Color.Black, 2);
            var inked = false;
            for (var x = 0; x < 24 && !inked; x++)
                for (var y = 0; y < 24 && !inked; y++)
                    inked = bmp.GetPixel(x, y).A > 0;
            if (!inked) blank.Add(glyph);
        }
        Assert.Empty(blank);
    }

    [Theory]
    // Two relative arcs make a circle; "0-20" is two numbers.
    [InlineData("M2 12a10 10 0 1 0 20 0a10 10 0 1 0-20 0z", 2, 2, 20, 20)]
    // A leading relative moveto is absolute; the pairs after it are relative linetos.
    [InlineData("m16 2 6 6", 16, 2, 6, 6)]
    [InlineData("M4 4h10v6H4z", 4, 4, 10, 6)]
    // Radii too small are scaled up to reach; sweep 1 runs through negative y; flags need no
    // separator.
    [InlineData("M0 0A1 1 0 0110 0", 0, -5, 10, 5)]
    public void SvgPathReadsCommands(string d, float x, float y, float w, float h)
    {
        using var path = new GraphicsPath();
        SvgPath.Append(path, d);
        var b = path.GetBounds();
        Assert.Equal(new[] { x, y, w, h }, new[] { b.X, b.Y, b.Width, b.Height }, new Near());
    }

    private sealed class Near : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 0.05f;
        public int GetHashCode(float v) => 0;
    }
}
