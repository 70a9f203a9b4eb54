using System.Drawing;
using System.Drawing.Drawing2D;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD.UI;

/// <summary>
/// Vista previa GDI+ del símbolo en planta de un grupo, con las mismas proporciones que
/// <c>PuntoUbicacionComponent</c>: la cruz llega al borde de la caja y la figura
/// mide 0,75 de ella.
/// </summary>
internal static class SimboloGrupoGdi
{
    /// <summary>El color del estilo, o <paramref name="colorPorDefecto"/> si el grupo usa el color 7.</summary>
    public static Color ColorDe(EstiloGrupo e, Color colorPorDefecto) =>
        e.ColorPorDefecto ? colorPorDefecto : Color.FromArgb(e.R, e.G, e.B);

    /// <summary>Dibuja el símbolo centrado en <paramref name="caja"/>.</summary>
    public static void Dibujar(Graphics g, Rectangle caja, SimboloPunto s, Color c)
    {
        var suavizado = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        float cx = caja.X + caja.Width / 2f, cy = caja.Y + caja.Height / 2f;
        float lado = Math.Min(caja.Width, caja.Height) / 2f;
        float radio = lado * 0.75f;
        var figura = new RectangleF(cx - radio, cy - radio, radio * 2, radio * 2);
        bool cuadrado = s == SimboloPunto.CuadradoCruz || s == SimboloPunto.Cuadrado;

        using var pluma = new Pen(c, 1.5f);
        using var relleno = new SolidBrush(c);
        if (s == SimboloPunto.CirculoCruz || s == SimboloPunto.CuadradoCruz)
        {
            // Dos cuadrantes opuestos llenos: arriba a la derecha y abajo a la izquierda
            // (en GDI la y crece hacia abajo).
            if (cuadrado)
            {
                g.FillRectangle(relleno, cx, cy - radio, radio, radio);
                g.FillRectangle(relleno, cx - radio, cy, radio, radio);
                g.DrawRectangle(pluma, figura.X, figura.Y, figura.Width, figura.Height);
            }
            else
            {
                g.FillPie(relleno, figura.X, figura.Y, figura.Width, figura.Height, 270, 90);
                g.FillPie(relleno, figura.X, figura.Y, figura.Width, figura.Height, 90, 90);
                g.DrawEllipse(pluma, figura);
            }
            g.DrawLine(pluma, cx - lado, cy, cx + lado, cy);
            g.DrawLine(pluma, cx, cy - lado, cx, cy + lado);
        }
        else if (cuadrado)
            g.FillRectangle(relleno, figura);
        else
            g.FillEllipse(relleno, figura);

        g.SmoothingMode = suavizado;
    }
}
