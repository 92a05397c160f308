using System.Drawing;
using System.Drawing.Drawing2D;

namespace AlterPhone.UI;

/// <summary>
/// One palette per appearance.
/// </summary>
public sealed record Palette(
	Color Background,
	Color Surface,
	Color SurfaceAlt,
	Color SurfaceHover,
	Color Border,
	Color Text,
	Color Muted,
	Color Faint,
	Color Accent,
	Color AccentSoft,
	Color OnAccent,
	Color Green,
	Color Red,
	Color Amber,
	Color Blue,
	bool Dark);
