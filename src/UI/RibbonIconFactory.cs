/*
 * Draws the ribbon's icons in code as small raster images, so no image files are loaded. Each
 * public method takes a pixel size and passes a drawing lambda to Render. Render records that
 * lambda into a DrawingVisual, rasterizes it into a square bitmap and freezes it. Every
 * coordinate, radius and pen width is a fraction of size, so one shape scales to any requested
 * size. Calls share no state: each one builds new brushes, pens and a new bitmap.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelraRix.AutoCAD.UI;

/// <summary>
/// Iconos vectoriales para la pestaña Ribbon (WPF).
/// </summary>
internal static class RibbonIconFactory
{
    /// <summary>
    /// Runs the caller's drawing and turns it into a size × size bitmap. RenderTargetBitmap needs a
    /// size of at least 1.
    /// </summary>
    private static ImageSource Render(int size, Action<DrawingContext> draw)
    {
        var visual = new DrawingVisual();
        // The context must be closed, which the using block does, before Render is called. Only
        // then are the recorded drawing commands committed to the visual; without this the bitmap
        // would come out empty.
        using (var dc = visual.RenderOpen()) draw(dc);
        // At 96 DPI one device-independent unit equals one pixel, so a coordinate like size * 0.5
        // lands on the exact pixel centre. Areas left undrawn stay transparent.
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        // Freezing makes the bitmap read-only, and a frozen WPF object can be used from threads
        // other than the one that created it.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Perfil geotécnico: tres estratos (arena → limo → arcilla).</summary>
    public static ImageSource Perfil(int size) => Render(size, dc =>
    {
        // A 6 % margin on every side, then three equal bands with no gaps or outlines. For size
        // 32: pad = 1.92, w = h = 28.16 and each band is about 9.39 high.
        double pad = size * 0.06;
        double w = size - pad * 2, h = size - pad * 2;
        double x = pad, y = pad;
        double rh = h / 3;
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xE7, 0xC5, 0x8E)), null, new Rect(x, y, w, rh));
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x97, 0x65, 0x00)), null, new Rect(x, y + rh, w, rh));
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x6E, 0x6E, 0x6E)), null, new Rect(x, y + rh * 2, w, rh));
    });

    /// <summary>Base de datos (script SQL).</summary>
    public static ImageSource Database(int size) => Render(size, dc =>
    {
        var blue = new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xCC));
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6)), size * 0.05);
        // Each of the three drums is a rectangle th - ry tall, with an ellipse centred on its
        // bottom edge. For size 32: ry = 2.88, th = 7.04, and the drums start at y = 5.76, 12.8
        // and 19.84. The lowest ellipse reaches 29.76, so it stays inside the image.
        double w = size * 0.7, cx = size / 2.0, rx = w / 2;
        double ry = size * 0.09, stackTop = size * 0.18, th = size * 0.22;
        for (int i = 0; i < 3; i++)
        {
            double ty = stackTop + th * i;
            dc.DrawRectangle(blue, null, new Rect(cx - rx, ty, w, th - ry));
            dc.DrawEllipse(blue, pen, new Point(cx, ty + th - ry), rx, ry);
        }
        // The top cap is drawn last so it lies over the first rectangle. Its light pen also draws
        // the outline that separates the cap from the body.
        dc.DrawEllipse(blue, pen, new Point(cx, stackTop), rx, ry);
    });

    /// <summary>Ojo de vista previa.</summary>
    public static ImageSource Ojo(int size) => Render(size, dc =>
    {
        var blue = new SolidColorBrush(Color.FromRgb(0x00, 0x7A, 0xCC));
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC)), size * 0.07)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        double cy = size / 2.0;
        double ry = size * 0.28;
        var left = new Point(size * 0.1, cy);
        var right = new Point(size * 0.9, cy);
        // The figure is two small arcs between the same two points, both swept clockwise. One runs
        // over the top and one under the bottom, which gives a lens with pointed ends.
        var fig = new PathFigure { StartPoint = left, IsClosed = true };
        // The half-chord is 0.4 size and the x radius 0.5 size, so the ellipse centre sits 0.168
        // size off the chord. Each arc therefore bulges only about 0.112 size, making the eye
        // roughly 0.22 size tall.
        fig.Segments.Add(new ArcSegment(right, new Size(size * 0.5, ry), 0, false, SweepDirection.Clockwise, true));
        fig.Segments.Add(new ArcSegment(left, new Size(size * 0.5, ry), 0, false, SweepDirection.Clockwise, true));
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
        // The pupil is a filled disc of radius 0.11 size with no outline, placed at the exact
        // centre.
        dc.DrawEllipse(blue, null, new Point(size / 2.0, cy), size * 0.11, size * 0.11);
    });

    /// <summary>Flecha circular de recarga.</summary>
    public static ImageSource Refresh(int size) => Render(size, dc =>
    {
        var blue = new SolidColorBrush(Color.FromRgb(0x5A, 0xAA, 0xFF));
        var pen = new Pen(blue, size * 0.1)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        double cx = size / 2.0, cy = size / 2.0;
        double r = size * 0.3;
        // The arc runs from three o'clock to twelve o'clock around the centre. A counterclockwise,
        // non-large sweep between these points is a quarter circle. For size 32: from (25.6, 16)
        // to (16, 6.4).
        var start = new Point(cx + r, cy);
        var end = new Point(cx, cy - r);
        var fig = new PathFigure { StartPoint = start, IsClosed = false };
        fig.Segments.Add(new ArcSegment(end, new Size(r, r), 0, false, SweepDirection.Counterclockwise, true));
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
        double head = size * 0.11;
        var arrow = new StreamGeometry();
        using (StreamGeometryContext ctx = arrow.Open())
        {
            // The arrowhead is a filled, closed triangle built from offsets of the arc's end
            // point, scaled by head = 0.11 size. It is filled with the same brush and has no pen.
            ctx.BeginFigure(new Point(end.X - head, end.Y - head * 0.3), true, true);
            ctx.PolyLineTo(new[]
            {
                new Point(end.X + head * 0.2, end.Y - head),
                new Point(end.X + head * 0.3, end.Y + head * 0.4)
            }, true, false);
        }
        arrow.Freeze();
        dc.DrawGeometry(blue, null, arrow);
    });

    /// <summary>Estilo visual: disco con cuatro puntos de color.</summary>
    public static ImageSource Estilo(int size) => Render(size, dc =>
    {
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC)), size * 0.05);
        // The disc is wider than tall (0.42 versus 0.34 of size), filled, and outlined with a
        // light pen.
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0x4B, 0x55, 0x64)), pen,
            new Point(size / 2.0, size / 2.0), size * 0.42, size * 0.34);
        var colores = new[]
        {
            Color.FromRgb(0xE7, 0x4C, 0x3C), Color.FromRgb(0xF1, 0xC4, 0x0F),
            Color.FromRgb(0x2E, 0xCC, 0x71), Color.FromRgb(0x34, 0x98, 0xDB)
        };
        var centros = new[]
        {
            new Point(size * 0.32, size * 0.36), new Point(size * 0.62, size * 0.30),
            new Point(size * 0.70, size * 0.58), new Point(size * 0.40, size * 0.66)
        };
        // Each colour goes with the centre at the same index. The loop length comes from colores,
        // so both arrays must keep the same number of entries.
        for (int i = 0; i < colores.Length; i++)
            dc.DrawEllipse(new SolidColorBrush(colores[i]), null, centros[i],
                size * 0.08, size * 0.08);
    });

    /// <summary>Icono de ribbon para la primera vista: carpeta.</summary>
    public static ImageSource Carpeta(int size) => Render(size, dc =>
    {
        var gray = new SolidColorBrush(Color.FromRgb(0x96, 0x96, 0x96));
        // For size 32: the body spans y 8.96 to 25.6. The tab spans y 5.76 to 9.6, so it overlaps
        // the body by 0.02 size, leaving no seam, and it is 45 % of the body's width.
        double x = size * 0.1, y = size * 0.28;
        double w = size * 0.8, h = size * 0.52;
        dc.DrawRectangle(gray, null, new Rect(x, y - size * 0.1, w * 0.45, size * 0.12));
        dc.DrawRectangle(gray, null, new Rect(x, y, w, h));
    });

    /// <summary>Icono de ribbon para la segunda vista: tabla (informe).</summary>
    public static ImageSource Tabla(int size) => Render(size, dc =>
    {
        var gray = new Pen(new SolidColorBrush(Color.FromRgb(0x96, 0x96, 0x96)), size * 0.05);
        double pad = size * 0.12;
        double top = size * 0.16, w = size * 0.76, h = size * 0.68;
        // Outline only. The frame spans 0.12 to 0.88 of size horizontally and 0.16 to 0.84
        // vertically.
        dc.DrawRectangle(null, gray, new Rect(pad, top, w, h));
        dc.DrawLine(gray, new Point(pad, top + h / 3), new Point(pad + w, top + h / 3));
        dc.DrawLine(gray, new Point(pad, top + 2 * h / 3), new Point(pad + w, top + 2 * h / 3));
        // The vertical divider starts at the first third, not at the top. The header row spans the
        // full width and the two lower rows are split into two columns.
        dc.DrawLine(gray, new Point(pad + w / 2, top + h / 3), new Point(pad + w / 2, top + h));
    });

    /// <summary>Icono de ribbon para Info: círculo azul con "i" blanco.</summary>
    public static ImageSource Info(int size) => Render(size, dc =>
    {
        var blue = new SolidColorBrush(Color.FromRgb(0x34, 0x98, 0xDB));
        var white = new SolidColorBrush(Colors.White);
        double cx = size / 2.0, cy = size / 2.0;
        double r = size * 0.42;
        dc.DrawEllipse(blue, null, new Point(cx, cy), r, r);
        double dotR = size * 0.07;
        // The dot sits 0.2 size above the centre and the bar starts 0.02 size above it. For size
        // 32 the dot covers y 7.36 to 11.84 and the bar starts at 15.36, so a gap stays between
        // them.
        dc.DrawEllipse(white, null, new Point(cx, cy - size * 0.2), dotR, dotR);
        double barW = size * 0.13, barH = size * 0.3;
        double barTop = cy - size * 0.02;
        dc.DrawRectangle(white, null, new Rect(cx - barW / 2, barTop, barW, barH));
    });

    /// <summary>Icono de ribbon para Licencia al cliente: llave dorada.</summary>
    public static ImageSource Llave(int size) => Render(size, dc =>
    {
        var gold = new Pen(new SolidColorBrush(Color.FromRgb(0xDA, 0xA5, 0x20)), size * 0.14)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        double cx = size * 0.3, cy = size * 0.3, r = size * 0.18;
        dc.DrawEllipse(null, gold, new Point(cx, cy), r, r);
        // The shaft starts 0.75 r along each axis from the ring centre, about 1.06 r away, so it
        // begins on the ring's stroke. For size 32: start (13.92, 13.92), end (28.16, 28.16).
        var start = new Point(cx + r * 0.75, cy + r * 0.75);
        var end = new Point(size * 0.88, size * 0.88);
        dc.DrawLine(gold, start, end);
        var dir = end - start;
        // Start and end never coincide for a positive size, so the vector being normalized is
        // never zero.
        dir.Normalize();
        // Rotating the direction by 90 degrees gives the side the teeth stick out on. One tooth
        // sits at the tip and the other 0.16 size back along the shaft, each 0.12 size long.
        var perp = new Vector(-dir.Y, dir.X);
        double t = size * 0.12;
        var b1 = end - dir * (size * 0.16);
        dc.DrawLine(gold, b1, b1 + perp * t);
        dc.DrawLine(gold, end, end + perp * t);
    });

    /// <summary>Icono de ribbon para panel de Ubicación: pin rojo con círculo blanco.</summary>
    public static ImageSource Ubicacion(int size) => Render(size, dc =>
    {
        var red = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
        var white = new SolidColorBrush(Colors.White);

        double cx = size / 2.0;
        double r = size * 0.3;
        double cy = size * 0.38;

        var fig = new StreamGeometry();
        using (StreamGeometryContext ctx = fig.Open())
        {
            // The triangle's top edge lies inside the circle drawn next, so only the point shows
            // below the head. For size 32: top edge at y 16.96 from x 7.84 to 24.16, tip at (16,
            // 28.16).
            ctx.BeginFigure(new Point(cx - r * 0.85, cy + r * 0.5), true, true);
            ctx.LineTo(new Point(cx + r * 0.85, cy + r * 0.5), true, false);
            ctx.LineTo(new Point(cx, size * 0.88), true, false);
        }
        fig.Freeze();
        dc.DrawGeometry(red, null, fig);

        // The head is drawn after the triangle so its round outline covers the triangle's top
        // corners. The white hole has 42 % of the head's radius.
        dc.DrawEllipse(red, null, new Point(cx, cy), r, r);
        dc.DrawEllipse(white, null, new Point(cx, cy), r * 0.42, r * 0.42);
    });

    /// <summary>Icono del botón "Nuevo sondeo": disco azul con insignia "+" verde.</summary>
    public static ImageSource SondeoNuevo(int size) => Render(size, dc =>
    {
        var blue = new SolidColorBrush(Color.FromRgb(0x29, 0x80, 0xB9));
        double cx = size * 0.44, cy = size * 0.42;
        double r = size * 0.30;
        var fig = new StreamGeometry();
        using (StreamGeometryContext ctx = fig.Open())
        {
            // The first wedge goes centre → top → clockwise arc to the right → centre, filling the
            // upper-right quadrant.
            ctx.BeginFigure(new Point(cx, cy), true, true);
            ctx.LineTo(new Point(cx, cy - r), true, false);
            ctx.ArcTo(new Point(cx + r, cy), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(cx, cy), true, false);

            // The second wedge does the same from the bottom to the left, filling the lower-left
            // quadrant. The other two quadrants stay empty.
            ctx.BeginFigure(new Point(cx, cy), true, true);
            ctx.LineTo(new Point(cx, cy + r), true, false);
            ctx.ArcTo(new Point(cx - r, cy), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(cx, cy), true, false);
        }
        fig.Freeze();
        dc.DrawGeometry(blue, null, fig);
        var pen = new Pen(blue, size * 0.07);
        // The full-circle outline, in the same blue, closes the shape around the two empty
        // quadrants.
        dc.DrawEllipse(null, pen, new Point(cx, cy), r, r);

        var green = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x71));
        double br = size * 0.2;
        double bcx = size * 0.78, bcy = size * 0.76;
        // The badge is drawn last so it lies over the disc's lower-right edge. The plus arms reach
        // half the badge radius each way from its centre.
        dc.DrawEllipse(green, null, new Point(bcx, bcy), br, br);
        var white = new Pen(Brushes.White, size * 0.045)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawLine(white, new Point(bcx - br * 0.5, bcy), new Point(bcx + br * 0.5, bcy));
        dc.DrawLine(white, new Point(bcx, bcy - br * 0.5), new Point(bcx, bcy + br * 0.5));
    });

    /// <summary>Icono del botón "Nueva sección": línea H-H' con círculo de nuevo.</summary>
    public static ImageSource SeccionNueva(int size) => Render(size, dc =>
    {
        var blue = new Pen(new SolidColorBrush(Color.FromRgb(0x34, 0x98, 0xDB)), size * 0.08)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        double yLine = size * 0.42;
        // The section line is a horizontal stroke from 0.12 to 0.68 of size, with upward end ticks
        // 0.16 size long.
        dc.DrawLine(blue, new Point(size * 0.12, yLine), new Point(size * 0.68, yLine));
        double tick = size * 0.16;
        dc.DrawLine(blue, new Point(size * 0.12, yLine), new Point(size * 0.12, yLine - tick));
        dc.DrawLine(blue, new Point(size * 0.68, yLine), new Point(size * 0.68, yLine - tick));

        var green = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x71));
        double br = size * 0.2;
        double bcx = size * 0.78, bcy = size * 0.76;
        // The badge repeats SondeoNuevo's numbers exactly, so both icons show the same badge.
        dc.DrawEllipse(green, null, new Point(bcx, bcy), br, br);
        var white = new Pen(Brushes.White, size * 0.045)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawLine(white, new Point(bcx - br * 0.5, bcy), new Point(bcx + br * 0.5, bcy));
        dc.DrawLine(white, new Point(bcx, bcy - br * 0.5), new Point(bcx, bcy + br * 0.5));
    });

    /// <summary>Icono del botón "Generar perfil": figura de perfil con estratos.</summary>
    public static ImageSource SeccionGenerar(int size) => Render(size, dc =>
    {
        // Línea de terreno y estratos apilados
        var gray = new Pen(new SolidColorBrush(Color.FromRgb(0x96, 0x96, 0x96)), size * 0.06);
        // The ground line is at 0.8 size, and the column below is built upward from that same
        // height so it stands on the line.
        dc.DrawLine(gray, new Point(size * 0.08, size * 0.8), new Point(size * 0.92, size * 0.8));

        double x = size * 0.5;
        double top = size * 0.22;
        double w = size * 0.24;
        var colors = new[]
        {
            Color.FromRgb(0xE7, 0xC5, 0x8E),
            Color.FromRgb(0x97, 0x65, 0x00),
            Color.FromRgb(0x6E, 0x6E, 0x6E)
        };
        // The column runs from 0.22 to 0.8 of size in three equal strata. For size 32, each is
        // about 6.19 high and the lowest covers y 19.41 to 25.6.
        double strataHeight = (size * 0.8 - top) / 3;
        double yBase = size * 0.8;
        // The loop counts down and moves yBase upward after each band. colors[2] ends at the
        // bottom and colors[0] on top, the same order as Perfil.
        for (int i = 2; i >= 0; i--)
        {
            double yTop = yBase - strataHeight;
            dc.DrawRectangle(new SolidColorBrush(colors[i]), null,
                new Rect(x - w / 2, yTop, w, strataHeight));
            yBase = yTop;
        }
    });

    /// <summary>Icono del botón "Editar": sección con un lápiz encima.</summary>
    public static ImageSource SeccionEditar(int size) => Render(size, dc =>
    {
        // Línea de sección (H-H') como base
        var blue = new Pen(new SolidColorBrush(Color.FromRgb(0x34, 0x98, 0xDB)), size * 0.08)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // Same section line and ticks as SeccionNueva.
        double yLine = size * 0.42;
        dc.DrawLine(blue, new Point(size * 0.12, yLine), new Point(size * 0.68, yLine));
        double tick = size * 0.16;
        dc.DrawLine(blue, new Point(size * 0.12, yLine), new Point(size * 0.12, yLine - tick));
        dc.DrawLine(blue, new Point(size * 0.68, yLine), new Point(size * 0.68, yLine - tick));

        // Lápiz diagonal en la esquina inferior derecha
        var yellow = new SolidColorBrush(Color.FromRgb(0xF1, 0xC4, 0x0F));
        var gray = new SolidColorBrush(Color.FromRgb(0x78, 0x78, 0x78));
        double cx = size * 0.76, cy = size * 0.76;
        double pW = size * 0.14, pL = size * 0.44;
        // The rectangles below are laid out as an upright pencil centred on (cx, cy). The 45°
        // rotation about that point, clockwise on screen, turns the body toward the upper right
        // and the tip toward the lower left.
        dc.PushTransform(new RotateTransform(45, cx, cy));
        // The body takes the upper 75 % of pL and the tip the remaining 25 %, so the whole pencil
        // spans cy ± pL/2 before rotation.
        dc.DrawRectangle(yellow, null, new Rect(cx - pW / 2, cy - pL / 2, pW, pL * 0.75));       // cuerpo amarillo
        dc.DrawRectangle(gray, null, new Rect(cx - pW / 2, cy - pL / 2 + pL * 0.75, pW, pL * 0.25)); // punta gris
        // Pop undoes the PushTransform, keeping the push/pop pair balanced on the context.
        dc.Pop();
    });

    /// <summary>Icono del botón "Punto de referencia": círculo con cruz de coordenadas.</summary>
    public static ImageSource PuntoReferencia(int size) => Render(size, dc =>
    {
        var blue = new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0xB0, 0xF0)), size * 0.08)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        double cx = size * 0.34, cy = size * 0.56, r = size * 0.18;
        dc.DrawEllipse(null, blue, new Point(cx, cy), r, r);
        // The cross arms reach 1.7 r from the centre, so they stick out 0.7 r beyond the circle.
        // For size 32: r = 5.76, and the horizontal arm runs from x 1.09 to 20.67.
        dc.DrawLine(blue, new Point(cx - r * 1.7, cy), new Point(cx + r * 1.7, cy));
        dc.DrawLine(blue, new Point(cx, cy - r * 1.7), new Point(cx, cy + r * 1.7));

        var gray = new Pen(new SolidColorBrush(Color.FromRgb(0x96, 0x96, 0x96)), size * 0.07)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // Two grey strokes of different lengths (0.30 and 0.20 of size) sit to the upper right of
        // the target.
        dc.DrawLine(gray, new Point(size * 0.62, size * 0.30), new Point(size * 0.92, size * 0.30));
        dc.DrawLine(gray, new Point(size * 0.62, size * 0.44), new Point(size * 0.82, size * 0.44));
    });

    /// <summary>Icono de ribbon para "Agregar cotas de curvas": tres curvas de nivel con cota vertical.</summary>
    public static ImageSource CotaCurvas(int size) => Render(size, dc =>
    {
        var green = new Pen(new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x43)), size * 0.07)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

        // Tres curvas de nivel (líneas sinusoidales).
        foreach (double yFrac in new[] { 0.30, 0.52, 0.74 })
        {
            var geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                // The figure is neither filled nor closed, so only the pen draws the curve.
                ctx.BeginFigure(new Point(size * 0.08, size * yFrac), false, false);
                // The first segment runs from x 0.08 to 0.52 of size. One control point is 0.12
                // size above the base height and the other 0.12 below, which makes one S-shaped
                // wave.
                ctx.BezierTo(
                    new Point(size * 0.22, size * (yFrac - 0.12)),
                    new Point(size * 0.38, size * (yFrac + 0.12)),
                    new Point(size * 0.52, size * yFrac),
                    true, true);
                // The second, shorter segment runs to x 0.66. Both control points lie above the
                // base height, so it adds a small bump. The smooth-join flag avoids a sharp corner
                // between the two segments.
                ctx.BezierTo(
                    new Point(size * 0.58, size * (yFrac - 0.06)),
                    new Point(size * 0.62, size * (yFrac - 0.04)),
                    new Point(size * 0.66, size * yFrac),
                    true, true);
            }
            geo.Freeze();
            dc.DrawGeometry(null, green, geo);
        }

        // Cota vertical (línea con flechas en los extremos) al lado derecho.
        var orange = new Pen(new SolidColorBrush(Color.FromRgb(0xE6, 0x7E, 0x22)), size * 0.08)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        double x = size * 0.84;
        // The vertical dimension line at x 0.84 runs from 0.86 up to 0.16 of size.
        dc.DrawLine(orange, new Point(x, size * 0.86), new Point(x, size * 0.16));
        // This and the next stroke both start at the line's upper end and slant down and outward
        // by 0.10 size. Together they form a single arrowhead at the top.
        dc.DrawLine(orange, new Point(x, size * 0.16), new Point(x - size * 0.10, size * 0.28));
        dc.DrawLine(orange, new Point(x, size * 0.16), new Point(x + size * 0.10, size * 0.28));
    });
}
