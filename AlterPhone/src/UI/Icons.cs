/*
 * Turns the icon table into drawn strokes. Data maps each Glyph to its SVG path strings, all in a
 * 24×24 box. Draw builds a GraphicsPath from those strings through SvgPath.Append, maps it from
 * icon space into the target rectangle with one matrix, and strokes it with round caps and joins.
 * ToBitmap wraps Draw for callers that need an Image, such as menus and buttons. The table is the
 * only state; it is filled once and only read afterwards.
 */
using System.Drawing.Drawing2D;

namespace AlterPhone.UI;

/// <summary>
/// Векторные иконки Lucide (ISC, lucide-static 1.87.0): данные path взяты из их SVG, а circle, rect
/// и line переписаны в path. Рисуются линией в квадрате 24×24, как в исходнике.
/// </summary>
public static class Icons
{
    /// <summary>Each string is one SVG element, appended on its own so a leading "m" stays absolute.</summary>
    internal static readonly Dictionary<Glyph, string[]> Data = new()
    {
        [Glyph.Phone] = ["M13.832 16.568a1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 6.392 6.384"], // phone
        [Glyph.PhoneOff] = ["M10.1 13.9a14 14 0 0 0 3.732 2.668 1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2 18 18 0 0 1-12.728-5.272", "M22 2 2 22", "M4.76 13.582A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 .244.473"], // phone-off
        [Glyph.PhoneIncoming] = ["M16 2v6h6", "m22 2-6 6", "M13.832 16.568a1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 6.392 6.384"], // phone-incoming
        [Glyph.PhoneOutgoing] = ["m16 8 6-6", "M22 8V2h-6", "M13.832 16.568a1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 6.392 6.384"], // phone-outgoing
        [Glyph.PhoneMissed] = ["m16 2 6 6", "m22 2-6 6", "M13.832 16.568a1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 6.392 6.384"], // phone-missed
        [Glyph.PhoneForward] = ["M14 6h8", "m18 2 4 4-4 4", "M13.832 16.568a1 1 0 0 0 1.213-.303l.355-.465A2 2 0 0 1 17 15h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2A18 18 0 0 1 2 4a2 2 0 0 1 2-2h3a2 2 0 0 1 2 2v3a2 2 0 0 1-.8 1.6l-.468.351a1 1 0 0 0-.292 1.233 14 14 0 0 0 6.392 6.384"], // phone-forwarded
        [Glyph.Mic] = ["M12 19v3", "M19 10v2a7 7 0 0 1-14 0v-2", "M12 2h0a3 3 0 0 1 3 3v7a3 3 0 0 1 -3 3h-0a3 3 0 0 1 -3 -3v-7a3 3 0 0 1 3 -3z"], // mic
        [Glyph.MicOff] = ["M12 19v3", "M15 9.34V5a3 3 0 0 0-5.68-1.33", "M16.95 16.95A7 7 0 0 1 5 12v-2", "M18.89 13.23A7 7 0 0 0 19 12v-2", "m2 2 20 20", "M9 9v3a3 3 0 0 0 5.12 2.12"], // mic-off
        [Glyph.Speaker] = ["M11 4.702a.705.705 0 0 0-1.203-.498L6.413 7.587A1.4 1.4 0 0 1 5.416 8H3a1 1 0 0 0-1 1v6a1 1 0 0 0 1 1h2.416a1.4 1.4 0 0 1 .997.413l3.383 3.384A.705.705 0 0 0 11 19.298z", "M16 9a5 5 0 0 1 0 6", "M19.364 18.364a9 9 0 0 0 0-12.728"], // volume-2
        [Glyph.SpeakerOff] = ["M11 4.702a.7.7 0 0 0-1.203-.498L6.413 7.587A1.4 1.4 0 0 1 5.416 8H3a1 1 0 0 0-1 1v6a1 1 0 0 0 1 1h2.416a1.4 1.4 0 0 1 .997.413l3.383 3.384A.7.7 0 0 0 11 19.298z", "m16.5 14.5 5-5", "m16.5 9.5 5 5"], // volume-x
        [Glyph.Settings] = ["M9.671 4.136a2.34 2.34 0 0 1 4.659 0 2.34 2.34 0 0 0 3.319 1.915 2.34 2.34 0 0 1 2.33 4.033 2.34 2.34 0 0 0 0 3.831 2.34 2.34 0 0 1-2.33 4.033 2.34 2.34 0 0 0-3.319 1.915 2.34 2.34 0 0 1-4.659 0 2.34 2.34 0 0 0-3.32-1.915 2.34 2.34 0 0 1-2.33-4.033 2.34 2.34 0 0 0 0-3.831A2.34 2.34 0 0 1 6.35 6.051a2.34 2.34 0 0 0 3.319-1.915", "M9 12a3 3 0 1 0 6 0a3 3 0 1 0 -6 0z"], // settings
        [Glyph.Plus] = ["M5 12h14", "M12 5v14"], // plus
        [Glyph.Close] = ["M18 6 6 18", "m6 6 12 12"], // x
        [Glyph.Check] = ["M20 6 9 17l-5-5"], // check
        [Glyph.Clock] = ["M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0z", "M12 6v6l4 2"], // clock
        [Glyph.Keypad] = ["M11 5a1 1 0 1 0 2 0a1 1 0 1 0 -2 0z", "M18 5a1 1 0 1 0 2 0a1 1 0 1 0 -2 0z", "M4 5a1 1 0 1 0 2 0a1 1 0 1 0 -2 0z", "M11 12a1 1 0 1 0 2 0a1 1 0 1 0 -2 0z", "M18 12a1 1 0 1 0 2 0a1 1 0 1 0 -2 0z", "M4 12a1 1 0 1 0 2 0a1 1 0 1 0 -2 0z", "M11 19a1 1 0 1 0 2 0a1 1 0 1 0 -2 0z", "M18 19a1 1 0 1 0 2 0a1 1 0 1 0 -2 0z", "M4 19a1 1 0 1 0 2 0a1 1 0 1 0 -2 0z"], // grip
        [Glyph.Pause] = ["M15 3h3a1 1 0 0 1 1 1v16a1 1 0 0 1 -1 1h-3a1 1 0 0 1 -1 -1v-16a1 1 0 0 1 1 -1z", "M6 3h3a1 1 0 0 1 1 1v16a1 1 0 0 1 -1 1h-3a1 1 0 0 1 -1 -1v-16a1 1 0 0 1 1 -1z"], // pause
        [Glyph.Play] = ["M5 5a2 2 0 0 1 3.008-1.728l11.997 6.998a2 2 0 0 1 .003 3.458l-12 7A2 2 0 0 1 5 19z"], // play
        [Glyph.Record] = ["M11 12a1 1 0 1 0 2 0a1 1 0 1 0 -2 0z", "M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0z"], // circle-dot
        [Glyph.Transfer] = ["m16 3 4 4-4 4", "M20 7H4", "m8 21-4-4 4-4", "M4 17h16"], // arrow-right-left
        [Glyph.Swap] = ["m21 16-4 4-4-4", "M17 20V4", "m3 8 4-4 4 4", "M7 4v16"], // arrow-up-down
        [Glyph.Backspace] = ["M10 5a2 2 0 0 0-1.344.519l-6.328 5.74a1 1 0 0 0 0 1.481l6.328 5.741A2 2 0 0 0 10 19h10a2 2 0 0 0 2-2V7a2 2 0 0 0-2-2z", "m12 9 6 6", "m18 9-6 6"], // delete
        [Glyph.Search] = ["m21 21-4.34-4.34", "M3 11a8 8 0 1 0 16 0a8 8 0 1 0 -16 0z"], // search
        [Glyph.Download] = ["M12 15V3", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4", "m7 10 5 5 5-5"], // download
        [Glyph.Trash] = ["M10 11v6", "M14 11v6", "M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6", "M3 6h18", "M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2"], // trash-2
        [Glyph.Moon] = ["M20.985 12.486a9 9 0 1 1-9.473-9.472c.405-.022.617.46.402.803a6 6 0 0 0 8.268 8.268c.344-.215.825-.004.803.401"], // moon
        [Glyph.User] = ["M19 21v-2a4 4 0 0 0-4-4H9a4 4 0 0 0-4 4v2", "M8 7a4 4 0 1 0 8 0a4 4 0 1 0 -8 0z"], // user
        [Glyph.Users] = ["M16 21v-2a4 4 0 0 0-4-4H6a4 4 0 0 0-4 4v2", "M16 3.128a4 4 0 0 1 0 7.744", "M22 21v-2a4 4 0 0 0-3-3.87", "M5 7a4 4 0 1 0 8 0a4 4 0 1 0 -8 0z"], // users
        [Glyph.Refresh] = ["M3 12a9 9 0 0 1 9-9 9.75 9.75 0 0 1 6.74 2.74L21 8", "M21 3v5h-5", "M21 12a9 9 0 0 1-9 9 9.75 9.75 0 0 1-6.74-2.74L3 16", "M8 16H3v5"], // refresh-cw
        [Glyph.Folder] = ["M20 20a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-7.9a2 2 0 0 1-1.69-.9L9.6 3.9A2 2 0 0 0 7.93 3H4a2 2 0 0 0-2 2v13a2 2 0 0 0 2 2Z"], // folder
        [Glyph.Upload] = ["M12 3v12", "m17 8-5-5-5 5", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4"], // upload
        [Glyph.CloudCheck] = ["m17 15-5.5 5.5L9 18", "M5.516 16.07A7 7 0 1 1 15.71 8h1.79a4.5 4.5 0 0 1 3.501 7.327"], // cloud-check
        [Glyph.CloudOff] = ["M10.94 5.274A7 7 0 0 1 15.71 10h1.79a4.5 4.5 0 0 1 4.222 6.057", "M18.796 18.81A4.5 4.5 0 0 1 17.5 19H9A7 7 0 0 1 5.79 5.78", "m2 2 20 20"], // cloud-off
        [Glyph.Sun] = ["M8 12a4 4 0 1 0 8 0a4 4 0 1 0 -8 0z", "M12 2v2", "M12 20v2", "m4.93 4.93 1.41 1.41", "m17.66 17.66 1.41 1.41", "M2 12h2", "M20 12h2", "m6.34 17.66-1.41 1.41", "m19.07 4.93-1.41 1.41"], // sun
        [Glyph.Chart] = ["M3 3v16a2 2 0 0 0 2 2h16", "M18 17V9", "M13 17V5", "M8 17v-3"], // chart-column
        [Glyph.Info] = ["M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0z", "M12 16v-4", "M12 8h.01"], // info
        [Glyph.Globe] = ["M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0z", "M12 2a14.5 14.5 0 0 0 0 20 14.5 14.5 0 0 0 0-20", "M2 12h20"], // globe
        [Glyph.Music] = ["M21 16V3a1 1 0 0 0-1.28-.96l-10 2.917a1 1 0 0 0-.72.96V19", "M15 16a3 3 0 1 0 6 0a3 3 0 1 0 -6 0z", "M3 19a3 3 0 1 0 6 0a3 3 0 1 0 -6 0z"], // music
        [Glyph.Monitor] = ["M4 3h16a2 2 0 0 1 2 2v10a2 2 0 0 1 -2 2h-16a2 2 0 0 1 -2 -2v-10a2 2 0 0 1 2 -2z", "M8 21L16 21", "M12 17L12 21"], // monitor
        [Glyph.Keyboard] = ["M10 8h.01", "M12 12h.01", "M14 8h.01", "M16 12h.01", "M18 8h.01", "M6 8h.01", "M7 16h10", "M8 12h.01", "M4 4h16a2 2 0 0 1 2 2v12a2 2 0 0 1 -2 2h-16a2 2 0 0 1 -2 -2v-12a2 2 0 0 1 2 -2z"], // keyboard
        [Glyph.Headphones] = ["M3 14h3a2 2 0 0 1 2 2v3a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-7a9 9 0 0 1 18 0v7a2 2 0 0 1-2 2h-1a2 2 0 0 1-2-2v-3a2 2 0 0 1 2-2h3"], // headphones
        [Glyph.Route] = ["M9 5h8.5a1 1 0 0 1 0 7h-11a1 1 0 0 0 0 7H15", "M15 19a3 3 0 1 0 6 0a3 3 0 1 0 -6 0z", "M3 5a3 3 0 1 0 6 0a3 3 0 1 0 -6 0z"], // route
        [Glyph.Copy] = ["M10 8h10a2 2 0 0 1 2 2v10a2 2 0 0 1 -2 2h-10a2 2 0 0 1 -2 -2v-10a2 2 0 0 1 2 -2z", "M4 16c-1.1 0-2-.9-2-2V4c0-1.1.9-2 2-2h10c1.1 0 2 .9 2 2"], // copy
        [Glyph.Edit] = ["M21.174 6.812a1 1 0 0 0-3.986-3.987L3.842 16.174a2 2 0 0 0-.5.83l-1.321 4.352a.5.5 0 0 0 .623.622l4.353-1.32a2 2 0 0 0 .83-.497z", "m15 5 4 4"], // pencil
        [Glyph.Alert] = ["m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3", "M12 9v4", "M12 17h.01"], // triangle-alert
        [Glyph.Bolt] = ["M15.914 4a1.5 1.5 0 0 0-2.474-1.561l-9 9A1.5 1.5 0 0 0 5.5 14h4.002a.5.5 0 0 1 .471.666L8.086 20a1.5 1.5 0 0 0 2.475 1.56l9-9A1.5 1.5 0 0 0 18.5 10h-3.997a.5.5 0 0 1-.472-.667z"], // zap
        [Glyph.Minus] = ["M5 12h14"], // minus
        [Glyph.ChevronUp] = ["m18 15-6-6-6 6"], // chevron-up
        [Glyph.ChevronDown] = ["m6 9 6 6 6-6"], // chevron-down
        [Glyph.Shield] = ["M20 13c0 5-3.5 7.5-7.66 8.95a1 1 0 0 1-.67-.01C7.5 20.5 4 18 4 13V6a1 1 0 0 1 1-1c2 0 4.5-1.2 6.24-2.72a1.17 1.17 0 0 1 1.52 0C14.51 3.81 17 5 19 5a1 1 0 0 1 1 1z"], // shield
        [Glyph.Save] = ["M15.2 3a2 2 0 0 1 1.4.6l3.8 3.8a2 2 0 0 1 .6 1.4V19a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z", "M17 21v-7a1 1 0 0 0-1-1H8a1 1 0 0 0-1 1v7", "M7 3v4a1 1 0 0 0 1 1h7"], // save
        [Glyph.Eye] = ["M2.062 12.348a1 1 0 0 1 0-.696 10.75 10.75 0 0 1 19.876 0 1 1 0 0 1 0 .696 10.75 10.75 0 0 1-19.876 0", "M9 12a3 3 0 1 0 6 0a3 3 0 1 0 -6 0z"], // eye
        [Glyph.Star] = ["M11.525 2.295a.53.53 0 0 1 .95 0l2.31 4.679a2.12 2.12 0 0 0 1.595 1.16l5.166.756a.53.53 0 0 1 .294.904l-3.736 3.638a2.12 2.12 0 0 0-.611 1.878l.882 5.14a.53.53 0 0 1-.771.56l-4.618-2.428a2.12 2.12 0 0 0-1.973 0L6.396 21.01a.53.53 0 0 1-.77-.56l.881-5.139a2.12 2.12 0 0 0-.611-1.879L2.16 9.795a.53.53 0 0 1 .294-.906l5.165-.755a2.12 2.12 0 0 0 1.597-1.16z"], // star
        [Glyph.ChevronRight] = ["m9 18 6-6-6-6"], // chevron-right
    };

    /// <summary>
    /// Strokes the glyph centred in <paramref name="rect"/>; <paramref name="stroke"/> is in the
    /// icon's 24-unit space and <paramref name="rotation"/> in degrees about the centre.
    /// Glyph.None draws nothing.
    /// </summary>
    public static void Draw(Graphics g, Glyph glyph, RectangleF rect, Color color, float stroke, float rotation = 0)
    {
        // A glyph with no entry in Data, Glyph.None included, returns here before any GDI+ object
        // is made, so nothing needs disposing.
        if (!Data.TryGetValue(glyph, out var parts)) return;
        // The path is disposed at the end of the method; each call rebuilds it from the strings,
        // so nothing is cached between draws.
        using var path = new GraphicsPath();
        // Parts are appended in table order into one path, so a single DrawPath strokes every
        // element of the glyph.
        foreach (var d in parts) SvgPath.Append(path, d);
        // Math.Min keeps the icon square in a non-square rectangle: for 48×32 the scale is 32/24 ≈
        // 1.333, the glyph spans 32×32, and the centring below leaves 8 px free on each side
        // horizontally.
        var scale = Math.Min(rect.Width, rect.Height) / 24f;
        // Matrix calls default to MatrixOrder.Prepend, so the operations below reach the points in
        // reverse order: shift by −12, scale, rotate, then move to the rectangle's centre.
        using var m = new Matrix();
        // Worked example for rect 0,0,48,48 with no rotation: the point (24,0) becomes (12,−12),
        // then (24,−24) after scaling by 2, then (48,0) after this translation. The icon's centre
        // (12,12) always lands on the rectangle's centre.
        m.Translate(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        // Rotation happens after the −12 shift, so the glyph turns about its own centre and not
        // about its top-left corner; rotation 0 leaves it unchanged.
        m.Rotate(rotation);
        m.Scale(scale, scale);
        // This shift is added last, so it is the first one applied to the points and puts the
        // icon's centre (12,12) at the origin.
        m.Translate(-12, -12);
        // Only the path points are transformed, not the pen, so the line width is scaled
        // separately on the pen below.
        path.Transform(m);
        // The pen width is scaled by hand to match the path: stroke 2 at a 48-px rectangle gives a
        // 4-px line. This keeps icons of different sizes looking alike.
        using var pen = new Pen(color, stroke * scale)
        {
            StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round,
        };
        // Only the outline is drawn; the glyphs are never filled, so closed shapes such as circles
        // appear as rings.
        g.DrawPath(pen, path);
    }

    /// <summary>
    /// The caller owns the returned Bitmap and must dispose it; a size of zero or less makes the
    /// Bitmap constructor throw ArgumentException.
    /// </summary>
    public static Bitmap ToBitmap(Glyph glyph, int size, Color color, float stroke)
    {
        // A new Bitmap of this size is 32-bit ARGB and starts fully transparent, so only the
        // stroke pixels are coloured.
        var bmp = new Bitmap(size, size);
        // The Graphics is disposed when the method returns, which flushes drawing before the
        // bitmap is used; the bitmap itself stays alive.
        using var g = Graphics.FromImage(bmp);
        // Theme.Smooth is applied before drawing, so its settings on this Graphics affect the
        // stroke.
        Theme.Smooth(g);
        // The full bitmap is the target rectangle, so the glyph fills it edge to edge in icon
        // units, and the default rotation is zero.
        Draw(g, glyph, new RectangleF(0, 0, size, size), color, stroke);
        return bmp;
    }
}
