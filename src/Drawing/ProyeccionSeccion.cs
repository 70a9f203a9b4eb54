using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Proyección de los sondeos sobre una sección: convierte el centro de cada perfil
/// en dos números, la distancia recorrida a lo largo de la línea y la separación
/// lateral.
///
/// <para>
/// No depende de la interfaz de AutoCAD, sólo de su geometría, así que se puede
/// comprobar por separado.
/// </para>
/// </summary>
public static class ProyeccionSeccion
{
    /// <summary>
    /// Longitud mínima de la sección. Por debajo de esto los vértices son
    /// el mismo punto y la dirección sale de ruido.
    /// </summary>
    private const double Epsilon = 1e-9;

    /// <summary>
    /// Proyecta los sondeos sobre la línea <c>p1</c>-<c>p2</c>.
    /// </summary>
    /// <param name="p1">Primer vértice de la sección.</param>
    /// <param name="p2">Segundo vértice.</param>
    /// <param name="bufferAncho">
    /// Ancho total de la fajilla, en metros: mitad a cada lado de la línea.
    /// </param>
    /// <param name="sondeos">Sondeos a proyectar. Los que carecen de coordenadas se omiten.</param>
    public static List<ProyeccionSondeo> Proyectar(
        Point2d p1, Point2d p2, double bufferAncho, IEnumerable<Sondeo> sondeos)
    {
        var resultado = new List<ProyeccionSondeo>();

        Vector2d dir = p2 - p1;
        double longitud = dir.Length;

        // Sección degenerada: no hay a qué proyectar y no se pide un perfil sobre
        // un punto. El llamador recibe una lista vacía y lo notifica.
        if (longitud < Epsilon)
            return resultado;

        Vector2d uni = dir.GetNormal();
        // The normal is the unit direction turned a quarter turn counterclockwise, so dn is
        // positive to the left of p1→p2.
        Vector2d normal = new Vector2d(-uni.Y, uni.X);
        double semiancho = bufferAncho / 2.0;

        foreach (var sondeo in sondeos)
        {
            if (sondeo.Easting is not { } x || sondeo.Northing is not { } y)
                continue;  // sin coordenadas no hay proyección

            var v = new Point2d(x, y) - p1;

            // dt is measured from p1 along the line and can be negative or exceed its length.
            double dt = v.DotProduct(uni);
            double dn = v.DotProduct(normal);

            // Both bounds are inclusive. With p1 (0,0), p2 (10,0) and width 4, the point (5,-2)
            // gives dt 5 and dn -2 and is inside, while (12,0) gives dt 12 and is outside. A
            // negative width leaves every point outside.
            bool dentro = dt >= 0.0 && dt <= longitud && Math.Abs(dn) <= semiancho;

            // Sondeos outside the strip are kept with dentro false; only those without coordinates
            // are dropped.
            resultado.Add(new ProyeccionSondeo(sondeo, dt, dn, dentro));
        }

        return resultado;
    }

    /// <summary>
    /// Proyecta un único punto, sin necesidad de un <see cref="Sondeo"/>.
    /// </summary>
    /// <param name="p1">Primer vértice de la sección.</param>
    /// <param name="p2">Segundo vértice.</param>
    /// <param name="bufferAncho">Ancho total de la fajilla, en metros.</param>
    /// <param name="punto">Punto a proyectar, en coordenadas de mundo.</param>
    /// <returns><c>(Dt, Dn, Dentro)</c>: avance, desviación y si cae dentro de la fajilla.</returns>
    public static (double Dt, double Dn, bool Dentro) ProyectarPunto(
        Point2d p1, Point2d p2, double bufferAncho, Point2d punto)
    {
        Vector2d dir = p2 - p1;
        double longitud = dir.Length;

        // Unlike Proyectar, a degenerate section still yields a value here: zeros and outside.
        if (longitud < Epsilon)
            return (0.0, 0.0, false);

        Vector2d uni = dir.GetNormal();
        Vector2d normal = new Vector2d(-uni.Y, uni.X);

        var v = punto - p1;

        double dt = v.DotProduct(uni);
        double dn = v.DotProduct(normal);
        bool dentro = dt >= 0.0 && dt <= longitud && Math.Abs(dn) <= bufferAncho / 2.0;

        return (dt, dn, dentro);
    }
}
