/*
 * Draws a small swatch of a hatch pattern into a rectangle with GDI+, and derives a stable pastel
 * colour from a name. Paint fills the background, picks a contrasting stroke colour, scales step
 * sizes from escala, clips to the rectangle and dispatches by upper-cased pattern name to one
 * private drawing helper. The previous clip is restored afterwards. The colour helpers at the end
 * do not depend on painting.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SelraRix.AutoCAD.Drawing;

public static class HatchPatterns
{
    /// <summary>
    /// Names offered for selection; Paint has explicit cases for eleven of them besides SOLID
    /// (ANSI31 and LINE give the same diagonal as the default), and any other name, listed or not,
    /// falls to that diagonal hatch.
    /// </summary>
    public static readonly string[] Nombres = new[]
    {
        "SOLID","ANGLE","ANSI31","ANSI32","ANSI33","ANSI34","ANSI35","ANSI36","ANSI37","ANSI38",
        "AR-B816","AR-B816C","AR-B88","AR-BRELM","AR-BRSTD","AR-CONC","AR-HBONE","AR-PARQ1","AR-RROOF","AR-RSHKE",
        "AR-SAND","BOX","BRASS","BRICK","BRSTONE","CLAY","CORK","CROSS","DASH","DOLMIT",
        "DOTS","EARTH","ESCHER","FLEX","GOST_GLASS","GOST_WOOD","GOST_GROUND","GRASS","GRATE","GRAVEL",
        "HEX","HONEY","HOUND","INSUL","ISO02W100","ISO03W100","ISO04W100","ISO05W100","ISO06W100","ISO07W100",
        "ISO08W100","ISO09W100","ISO10W100","ISO11W100","ISO12W100","ISO13W100","ISO14W100","ISO15W100","JIS_LC_20","JIS_LC_20A",
        "JIS_LC_8","JIS_LC_8A","JIS_RC_10","JIS_RC_15","JIS_RC_18","JIS_RC_30","JIS_STN_1E","JIS_STN_2.5","JIS_WOOD","LINE",
        "MUDST","NET","NET3","PLAST","PLASTI","SACNCR","SQUARE","STARS","STEEL","SWAMP",
        "TRANS","TRIANG","ZIGZAG"
    };

    /// <summary>escala = factor global de tamaño del patrón (mundo).</summary>
    public static void Paint(Graphics g, Rectangle r, Color baseColor, string patron, double escala = 0.005)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var b = new SolidBrush(baseColor);
        g.FillRectangle(b, r);
        // The background is filled first, so SOLID needs nothing more; the comparison ignores
        // case, as the switch below does.
        if (string.Equals(patron, "SOLID", StringComparison.OrdinalIgnoreCase)) return;

        var c = LumaContrast(baseColor);
        using var pen = new Pen(c, 1f);
        // f is the size multiplier relative to the default escala of 0.005: escala 0.01 gives f =
        // 2, so S(6) = 12 pixels; zero or negative escala gives f = 1.
        double f = escala <= 0 ? 1.0 : escala / 0.005;
        int S(int baseStep) => Math.Max(2, (int)Math.Round(baseStep * f));
        float Sf(float baseSz) => Math.Max(0.8f, (float)(baseSz * f));
        // The local functions capture the variable f, so this clamp to 0.25–6 still governs every
        // S and Sf call below: escala 1 would give f = 200, but steps use 6, so S(6) = 36. S never
        // returns less than 2, which keeps every loop advancing.
        f = Math.Max(0.25, Math.Min(6.0, f));
        using var clipPrev = g.Clip;
        // Clipping keeps the helpers' overshooting lines and shapes inside r; the finally restores
        // the prior clip even if a helper throws.
        g.SetClip(r);
        try
        {
            switch (patron.ToUpperInvariant())
            {
                case "ANSI31": Diagonal(g, pen, r, S(6), 1); break;
                case "LINE": Diagonal(g, pen, r, S(6), 1); break;
                case "NET": Diagonal(g, pen, r, S(6), 1); Diagonal(g, pen, r, S(6), -1); break;
                case "EARTH": Dots(g, c, r, S(4), Sf(2)); break;
                case "AR-SAND": Dots(g, c, r, S(3), Sf(1.4f)); break;
                case "DOTS": Dots(g, c, r, S(5), Sf(1.6f)); break;
                case "GRAVEL": Circles(g, pen, r, S(6), Sf(2)); break;
                case "CLAY": Horizontal(g, pen, r, S(4)); break;
                case "AR-CONC": Concrete(g, pen, c, r, f); break;
                case "HONEY": Honey(g, pen, r, S(8)); break;
                case "BRICK": Brick(g, pen, r, S(10), S(5)); break;
                default: Diagonal(g, pen, r, S(6), 1); break;
            }
        }
        finally { g.Clip = clipPrev; }
    }

    private static Color LumaContrast(Color c)
    {
        // Fondos oscuros → línea clara; fondos claros → línea oscura (siempre contrastado).
        double lum = 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B;
        // Uses Rec. 709 luma weights: white gives 255, above 140, so the stroke is dark grey; pure
        // blue gives about 18, so the stroke is light grey.
        return lum > 140 ? Color.FromArgb(60, 60, 60) : Color.FromArgb(230, 230, 230);
    }

    private static void Diagonal(Graphics g, Pen p, Rectangle r, int step, int sign)
    {
        // Starting at -Height and running to Width + Height lets lines whose ends fall outside r
        // still cross it for either slope; each line spans r's height and shifts Height sideways,
        // so it runs at 45 degrees.
        for (int x = -r.Height; x < r.Width + r.Height; x += step)
        {
            int x0 = r.X + x, y0 = r.Y;
            int x1 = r.X + x + sign * r.Height, y1 = r.Y + r.Height;
            g.DrawLine(p, x0, y0, x1, y1);
        }
    }

    private static void Horizontal(Graphics g, Pen p, Rectangle r, int step)
    {
        // Starts one step below the top edge, so no line lies on the border.
        for (int y = r.Y + step; y < r.Bottom; y += step)
            g.DrawLine(p, r.X, y, r.Right, y);
    }

    private static void Dots(Graphics g, Color c, Rectangle r, int step, float size)
    {
        using var br = new SolidBrush(c);
        // Dots sit on a grid of step multiples, again skipping the top and left edges.
        for (int y = r.Y + step; y < r.Bottom; y += step)
            for (int x = r.X + step; x < r.Right; x += step)
                g.FillEllipse(br, x - size / 2, y - size / 2, size, size);
    }

    private static void Circles(Graphics g, Pen p, Rectangle r, int step, float size)
    {
        for (int y = r.Y + step; y < r.Bottom; y += step)
            for (int x = r.X + step; x < r.Right; x += step)
                g.DrawEllipse(p, x - size / 2, y - size / 2, size, size);
    }

    private static void Honey(Graphics g, Pen p, Rectangle r, int size)
    {
        // Row spacing equals the height of a flat-topped hexagon: size 8 gives dy ≈ 6.93, odd rows
        // shift 6 pixels right, and centres in a row sit 12 apart. Both loops run one step past
        // the bottom and right edges so partial cells reach them. Radius is size / 2 in integer
        // division, so odd sizes round down.
        double dy = size * Math.Sqrt(3) / 2.0;
        for (double y = r.Y; y < r.Bottom + dy; y += dy)
        {
            double off = ((int)((y - r.Y) / dy)) % 2 == 1 ? size * 0.75 : 0;
            for (double x = r.X + off; x < r.Right + size; x += size * 1.5)
                DrawHexagon(g, p, (float)x, (float)y, size / 2);
        }
    }

    private static void DrawHexagon(Graphics g, Pen p, float cx, float cy, float radius)
    {
        var pts = new PointF[6];
        for (int i = 0; i < 6; i++)
        {
            // Vertices every 60 degrees from 0 put two of them on the horizontal axis, giving flat
            // top and bottom edges.
            double ang = Math.PI / 3 * i;
            pts[i] = new PointF(cx + (float)(radius * Math.Cos(ang)), cy + (float)(radius * Math.Sin(ang)));
        }
        g.DrawPolygon(p, pts);
    }

    private static void Brick(Graphics g, Pen p, Rectangle r, int w, int h)
    {
        int row = 0;
        for (int y = r.Y; y < r.Bottom; y += h)
        {
            g.DrawLine(p, r.X, y, r.Right, y);
            // Every second course shifts its vertical joints by half a brick; vertical strokes
            // stop at r.Bottom.
            int offset = (row++ % 2 == 0) ? 0 : w / 2;
            for (int x = r.X + offset; x < r.Right; x += w)
                g.DrawLine(p, x, y, x, Math.Min(y + h, r.Bottom));
        }
    }

    private static void Concrete(Graphics g, Pen p, Color c, Rectangle r, double f = 1.0)
    {
        Dots(g, c, r, Math.Max(2, (int)Math.Round(3 * f)), Math.Max(0.8f, (float)(1.2f * f)));
        // A fixed seed puts the specks in the same places on every repaint of the same rectangle.
        // The speck count shrinks as f grows: f = 1 gives 6, and f = 6 gives 1, which is raised to
        // 2.
        var rnd = new Random(49358);
        int n = Math.Max(2, (int)Math.Round(6 / f));
        for (int i = 0; i < n; i++)
        {
            // Max(1, …) keeps the argument at least 1, so an empty rectangle still yields its left
            // or top edge.
            int x = r.X + rnd.Next(Math.Max(1, r.Width));
            int y = r.Y + rnd.Next(Math.Max(1, r.Height));
            // Diameter is 2 or 3 pixels times f, rounded.
            int s = (int)Math.Round((2 + rnd.Next(2)) * f);
            g.DrawEllipse(p, x, y, s, s);
        }
    }

    /// <summary>Color de icono pastel y distinto por nombre, determinista (mismo nombre = mismo color).</summary>
    public static (byte R, byte G, byte B) DefaultColorFor(string nombre)
    {
        // Null or empty names get a fixed light grey.
        if (string.IsNullOrEmpty(nombre)) return (192, 192, 192);
        unchecked
        {
            int hash = 0;
            // The multiply-by-31 hash wraps on overflow inside unchecked; casting to uint before
            // the modulo keeps the hue in 0–359 for negative hashes too. "A" gives hue 65 and,
            // through HsvToRgb, (191, 199, 109).
            foreach (char c in nombre) hash = hash * 31 + c;
            uint h = (uint)hash % 360u;
            return HsvToRgb(h, 0.45, 0.78);   // saturación baja + brillo alto = pastel
        }
    }

    private static (byte R, byte G, byte B) HsvToRgb(double h, double s, double v)
    {
        // hp selects one of six 60-degree sectors, c is the chroma, x is the secondary component,
        // and m later lifts every channel to the target brightness.
        double c = v * s, hp = h / 60.0, x = c * (1 - Math.Abs(hp % 2 - 1));
        double r1, g1, b1;
        if (hp < 1) (r1, g1, b1) = (c, x, 0);
        else if (hp < 2) (r1, g1, b1) = (x, c, 0);
        else if (hp < 3) (r1, g1, b1) = (0, c, x);
        else if (hp < 4) (r1, g1, b1) = (0, x, c);
        else if (hp < 5) (r1, g1, b1) = (x, 0, c);
        else (r1, g1, b1) = (c, 0, x);
        double m = v - c;
        return ((byte)Math.Round((r1 + m) * 255), (byte)Math.Round((g1 + m) * 255), (byte)Math.Round((b1 + m) * 255));
    }
}
