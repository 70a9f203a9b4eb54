using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Disposición de varias vistas en el plano.
/// Las vistas se van colocando en línea; a partir del número máximo se apilan
/// hacia el lado indicado por <see cref="Sentido"/>.
/// </summary>
/// <remarks>
/// El resultado es la posición de cada rótulo d×p en el mismo sistema que
/// los tamaños recibidos.
/// </remarks>
public class DisposicionVistas
{
    public int MaximoPorLinea { get; set; } = 3;

    public double SeparacionEnLinea { get; set; } = 20;

    public double SeparacionEntreLineas { get; set; } = 20;

    public SentidoApilado Sentido { get; set; }

    public static DisposicionVistas Default => new();

    /// <summary>
    /// Posición (esquina izquierda) de cada vista, según su tamaño d×p.
    /// </summary>
    public List<Point2d> Colocar(IReadOnlyList<(double d, double p)> tamanos)
    {
        List<Point2d> posiciones = new(tamanos.Count);
        // A zero or negative maximum counts as one view per line, so both loops always advance and
        // never divide by zero.
        int max = System.Math.Max(1, MaximoPorLinea);

        if (Sentido == SentidoApilado.Horizontal)
        {
            // Líneas horizontales: la profundidad crece hacia abajo y la
            // separación se mide entre el borde inferior de una línea y el
            // superior de la siguiente.
            double yTope = 0;
            for (int i = 0; i < tamanos.Count; i += max)
            {
                int hasta = System.Math.Min(i + max, tamanos.Count);
                double alto = 0;
                for (int k = i; k < hasta; k++) alto = System.Math.Max(alto, tamanos[k].p);

                // Views in a line share their lower edge, set by the deepest one: depths 30 and 50
                // under yTope 0 both get y = -50.
                double y = yTope - alto;
                double x = 0;
                for (int k = i; k < hasta; k++)
                {
                    posiciones.Add(new Point2d(x, y));
                    x += tamanos[k].d + SeparacionEnLinea;
                }
                // With SeparacionEntreLineas 20, a line of depth 50 hung from 0 leaves the next
                // yTope at -70.
                yTope = y - SeparacionEntreLineas;
            }
        }
        else
        {
            // Líneas verticales: el DFP crece hacia la derecha y la separación
            // se mide entre el borde derecho de una línea y el izquierdo de la
            // siguiente.
            double xTope = 0;
            for (int i = 0; i < tamanos.Count; i += max)
            {
                int hasta = System.Math.Min(i + max, tamanos.Count);
                double y = 0, ancho = 0;
                for (int k = i; k < hasta; k++)
                {
                    // The stored point is the lower-left corner, so the depth is subtracted before
                    // adding the position and the gap only after it.
                    y -= tamanos[k].p;
                    posiciones.Add(new Point2d(xTope, y));
                    y -= SeparacionEnLinea;
                    ancho = System.Math.Max(ancho, tamanos[k].d);
                }
                // A column is as wide as its widest view, so the next column never overlaps it.
                xTope += ancho + SeparacionEntreLineas;
            }
        }
        return posiciones;
    }
}
