using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace AlterPhone.UI;

/// <summary>
/// Turns an SVG path's <c>d</c> data into a <see cref="GraphicsPath"/>, so the vendored Lucide
/// icons can be drawn from their own source instead of being re-expressed as hand-rolled
/// geometry. Coordinates are taken as the device-independent pixels the <c>d</c> data uses; the
/// caller chooses the transform. Supports every command SVG defines, absolute and relative:
/// moveto, lineto, horizontal/vertical lineto, cubic and quadratic Bézier (with their smooth
/// variants) and elliptical arc. The arc is the one piece <see cref="GraphicsPath"/> cannot do,
/// so it is converted to cubic Béziers per W3C "Implementation Notes: Arc conversion".
/// </summary>
public static class SvgPath
{
    /// <summary>
    /// A null Command marks a number. For command tokens, Value is 0.
    /// </summary>
    private readonly record struct Token(char? Command, float Value);

    /// <summary>
    /// Appends the subpaths <paramref name="data"/> describes to <paramref name="path"/>, without
    /// resetting it - so the caller can add a stroke width and transform per icon. Compound paths
    /// work: every moveto starts a new figure.
    /// </summary>
    public static void Append(GraphicsPath path, string data)
    {
        List<Token> tokens = Tokenize(data);
        int i = 0;
        char command = 'M';
        PointF current = PointF.Empty;
        PointF start = PointF.Empty;
        PointF lastControl = PointF.Empty;
        char previous = ' ';
        bool open = false;

        float Next() => tokens[i++].Value;
        bool HasNumber() => i < tokens.Count && !tokens[i].Command.HasValue;

        // Resolves an operand pair into absolute coordinates for the current (possibly relative)
        // command: relative operands are an offset from the current point.
        PointF Absolute(bool relative)
        {
            float x = Next();
            float y = Next();
            return relative ? new PointF(current.X + x, current.Y + y) : new PointF(x, y);
        }

        while (i < tokens.Count)
        {
            // Numbers with no letter before them repeat the last command. command starts as 'M',
            // so data that begins with numbers is read as a moveto.
            if (tokens[i].Command is { } named)
            {
                command = named;
                i++;
            }

            bool relative = char.IsLower(command);
            switch (char.ToUpperInvariant(command))
            {
                case 'M':
                {
                    PointF point = Absolute(relative);
                    path.StartFigure();
                    open = true;
                    current = start = point;
                    // Any further pairs after a moveto are linetos. continue skips the assignment
                    // at the end of the loop, so previous stays 'M'.
                    command = relative ? 'l' : 'L'; // implicit lineto, same case
                    previous = 'M';
                    continue;
                }

                case 'L':
                {
                    PointF point = Absolute(relative);
                    path.AddLine(current, point);
                    current = point;
                    break;
                }

                case 'H':
                {
                    float x = Next();
                    PointF point = new(relative ? current.X + x : x, current.Y);
                    path.AddLine(current, point);
                    current = point;
                    break;
                }

                case 'V':
                {
                    float y = Next();
                    PointF point = new(current.X, relative ? current.Y + y : y);
                    path.AddLine(current, point);
                    current = point;
                    break;
                }

                case 'C':
                {
                    PointF c1 = Absolute(relative);
                    PointF c2 = Absolute(relative);
                    PointF end = Absolute(relative);
                    path.AddBezier(current, c1, c2, end);
                    lastControl = c2;
                    current = end;
                    break;
                }

                case 'S':
                {
                    // The first control point is the previous C/S second control reflected through
                    // the current point. For current (10,10) and lastControl (8,6) it is (12,14).
                    // After any other command it is the current point.
                    PointF c1 = "CcSs".Contains(previous)
                        ? new PointF(2 * current.X - lastControl.X, 2 * current.Y - lastControl.Y)
                        : current;
                    PointF c2 = Absolute(relative);
                    PointF end = Absolute(relative);
                    path.AddBezier(current, c1, c2, end);
                    lastControl = c2;
                    current = end;
                    break;
                }

                case 'Q':
                {
                    PointF control = Absolute(relative);
                    PointF end = Absolute(relative);
                    AddQuad(path, current, control, end);
                    lastControl = control;
                    current = end;
                    break;
                }

                case 'T':
                {
                    PointF control = "QqTt".Contains(previous)
                        ? new PointF(2 * current.X - lastControl.X, 2 * current.Y - lastControl.Y)
                        : current;
                    PointF end = Absolute(relative);
                    AddQuad(path, current, control, end);
                    // The reflected control is stored, so a chain of T commands keeps reflecting
                    // the one before it.
                    lastControl = control;
                    current = end;
                    break;
                }

                case 'A':
                {
                    float rx = Next();
                    float ry = Next();
                    float angle = Next();
                    bool large = Next() != 0;
                    bool sweep = Next() != 0;
                    PointF end = Absolute(relative);
                    AddArc(path, current, rx, ry, angle, large, sweep, end);
                    // lastControl is left alone here. previous becomes 'A', so a following S or T
                    // starts its control at the current point.
                    current = end;
                    break;
                }

                case 'Z':
                {
                    // The open flag makes a second Z in a row close nothing.
                    if (open)
                    {
                        path.CloseFigure();
                    }

                    open = false;
                    // After Z, relative commands are offset from the subpath's start point.
                    current = start;
                    previous = 'Z';

                    // 'Z' takes no coordinates; numbers after it are read as an absolute lineto.
                    if (HasNumber())
                        command = 'L';
                    continue;
                }
            }

            // This keeps the letter in its original case. The S and T checks match both cases.
            previous = command;
        }
    }

    private static void AddQuad(GraphicsPath path, PointF p0, PointF q, PointF p) =>
        path.AddBezier(
            p0,
            new PointF(p0.X + 2f / 3 * (q.X - p0.X), p0.Y + 2f / 3 * (q.Y - p0.Y)),
            new PointF(p.X + 2f / 3 * (q.X - p.X), p.Y + 2f / 3 * (q.Y - p.Y)),
            p);

    /// <summary>
    /// Cubic Béziers approximating one SVG arc. Follows the W3C "Implementation Notes: Arc
    /// conversion" pseudocode, which works in the rotated, circle-to-be frame and maps each
    /// point back through the endpoint formula. The parameters are doubles throughout - a
    /// near-full-turn sweep computed in float drifts visibly at the small diameters the
    /// vendored icons use.
    /// </summary>
    private static void AddArc(
        GraphicsPath path, PointF p0, float rx, float ry, float angleDeg, bool large, bool sweep, PointF p1)
    {
        // Signed angle between u and v, in [-π, π].
        static double Angle(double ux, double uy, double vx, double vy) =>
            Math.Atan2((ux * vy) - (uy * vx), (ux * vx) + (uy * vy));

        if (rx == 0 || ry == 0 || p0 == p1)
        {
            // An arc with a degenerate radius, or with coincident endpoints (the span is
            // ambiguous between a full turn and none), draws as the straight chord.
            path.AddLine(p0, p1);
            return;
        }

        double phi = angleDeg * Math.PI / 180;
        double cos = Math.Cos(phi);
        double sin = Math.Sin(phi);

        // These are the half-chord vector's components rotated by -phi into the ellipse's own
        // axes.
        double dx2 = (p0.X - p1.X) / 2;
        double dy2 = (p0.Y - p1.Y) / 2;
        double x1 = (cos * dx2) + (sin * dy2);
        double y1 = (-sin * dx2) + (cos * dy2);

        // Radii too small to reach between the endpoints are scaled up just enough to.
        double rxs = Math.Abs(rx);
        double rys = Math.Abs(ry);
        double check =
            ((x1 * x1) / (rxs * rxs)) + ((y1 * y1) / (rys * rys));
        if (check > 1)
        {
            rxs *= Math.Sqrt(check);
            rys *= Math.Sqrt(check);
        }

        double num = (rxs * rxs * rys * rys) - (rxs * rxs * y1 * y1) - (rys * rys * x1 * x1);
        double den = (rxs * rxs * y1 * y1) + (rys * rys * x1 * x1);
        // The sign picks which of the two possible centres is used: large-arc and sweep flags that
        // differ put the centre on one side of the chord, and equal flags put it on the other.
        // Max(0, …) matters after the radii were scaled up, because num is then about zero and
        // rounding can make it slightly negative, which would give NaN from Sqrt.
        double coef = ((large != sweep) ? 1 : -1) * Math.Sqrt(Math.Max(0, num / den));
        double cxp = coef * rxs * y1 / rys;
        double cyp = -coef * rys * x1 / rxs;
        double cx = (cos * cxp) - (sin * cyp) + ((p0.X + p1.X) / 2);
        double cy = (sin * cxp) + (cos * cyp) + ((p0.Y + p1.Y) / 2);

        // Unit-circle point -> rotated ellipse -> absolute coordinates.
        PointF Map(double ux, double uy) => new(
            (float)(cx + (rxs * ux * cos) - (rys * uy * sin)),
            (float)(cy + (rxs * ux * sin) + (rys * uy * cos)));

        // The start angle is measured from the x-axis to the centre-to-p0 vector, with both radii
        // normalised to a unit circle.
        double start = Angle(1, 0, (x1 - cxp) / rxs, (y1 - cyp) / rys);
        double span = Angle(
            (x1 - cxp) / rxs, (y1 - cyp) / rys,
            (-x1 - cxp) / rxs, (-y1 - cyp) / rys);

        // Angle returns a value in [-π, π], so the span is shifted by a full turn when its sign
        // disagrees with the sweep flag. After this |span| can reach 2π.
        if (!sweep && span > 0)
        {
            span -= 2 * Math.PI;
        }
        else if (sweep && span < 0)
        {
            span += 2 * Math.PI;
        }

        // Each cubic spans at most a quarter turn.
        int segments = (int)Math.Ceiling(Math.Abs(span) / (Math.PI / 2));
        double step = span / segments;
        // This is the handle length for a cubic that follows a unit-circle arc of this step. For a
        // quarter turn it is 4/3·tan(π/8) ≈ 0.5523.
        double k = 4d / 3 * Math.Tan(step / 4);

        PointF from = p0;
        for (int n = 0; n < segments; n++)
        {
            double theta = start + (n * step);
            double theta2 = theta + step;

            // The tangent at angle θ is (-sin θ, cos θ), so the first handle sits k along the
            // tangent from the segment start and the second sits k back along it from the segment
            // end.
            double c1x = Math.Cos(theta) - (k * Math.Sin(theta));
            double c1y = Math.Sin(theta) + (k * Math.Cos(theta));
            double c2x = Math.Cos(theta2) + (k * Math.Sin(theta2));
            double c2y = Math.Sin(theta2) - (k * Math.Cos(theta2));

            // The last cubic lands on p1 exactly rather than on its possibly-drifted mapping.
            PointF to = n == segments - 1
                ? p1
                : Map(Math.Cos(theta2), Math.Sin(theta2));

            path.AddBezier(from, Map(c1x, c1y), Map(c2x, c2y), to);
            from = to;
        }
    }

    private static List<Token> Tokenize(string d)
    {
        List<Token> tokens = [];
        int i = 0;
        // An arc's two flags (its 4th and 5th operands) are single digits that need no separator,
        // so "0 1110 0" reads as 0, 1, 1, 10, 0.
        char command = ' ';
        int operand = 0;
        while (i < d.Length)
        {
            char c = d[i];
            if (char.IsWhiteSpace(c) || c == ',')
            {
                i++;
            }
            else if (char.IsLetter(c) && c != 'e' && c != 'E') // 'e'/'E' only occur inside numbers
            {
                tokens.Add(new Token(Command: c, Value: 0));
                i++;
                command = c;
                operand = 0;
            }
            else if (command is 'A' or 'a' && operand++ % 7 is 3 or 4 && c is '0' or '1')
            {
                tokens.Add(new Token(Command: default, Value: c - '0'));
                i++;
            }
            else
            {
                int start = i;
                // A sign, a second '.', or any other character ends the number. So "1-2" reads as
                // 1 and -2, and "0.5.5" reads as 0.5 and .5.
                if (d[i] is '+' or '-')
                {
                    i++;
                }

                bool point = false;
                bool exponent = false;
                while (i < d.Length)
                {
                    char ch = d[i];
                    if (char.IsDigit(ch))
                    {
                        i++;
                    }
                    else if (ch == '.' && !point && !exponent)
                    {
                        point = true;
                        i++;
                    }
                    else if ((ch is 'e' or 'E') && !exponent)
                    {
                        exponent = true;
                        i++;
                        if (i < d.Length && d[i] is '+' or '-')
                        {
                            i++;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                if (i == start)
                {
                    i++; // unknown character; skip it rather than loop forever
                    continue;
                }

                string number = d[start..i];
                tokens.Add(new Token(
                    Command: default,
                    Value: float.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture)));
            }
        }

        return tokens;
    }
}
