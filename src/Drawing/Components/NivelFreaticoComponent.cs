using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD.Drawing.Components;

/// <summary>
/// Franja azul desde el nivel freático hasta el fondo del sondeo y una marca
/// (línea, triángulo y profundidad) en cada medición.
/// </summary>
public class NivelFreaticoComponent : IComponentePerfil
{
    public void Dibujar(DrawContext ctx, Sondeo sondeo)
    {
        var niveles = sondeo.NivelesFreaticos;
        // With no measurements nothing is drawn, and niveles[0] below would not exist.
        if (niveles.Count == 0) return;

        var p = ctx.Posiciones;
        double x0 = p.XNFIni;
        double x1 = p.XNFFin;
        double yTope = 0; // cota 0
        // The first measurement is taken as the shallowest level, so the band's upper edge depends
        // on list order.
        double yNivel1 = ctx.YProf(niveles[0]);
        double yProfMax = ctx.YProf(sondeo.ProfundidadMax);

        var azul = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
            Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 5);
        var blanco = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
            Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);

        // Contorno desde cota 0 hasta el nivel freático más somero.
        if (yNivel1 < yTope)
        {
            // Drawn only when the first level lies below elevation 0. Otherwise the rectangle
            // would be empty or inverted.
            var franjaPre = ctx.MakeRect(x0, yNivel1, x1, yTope);
            franjaPre.Color = blanco;
            ctx.Add(franjaPre);
        }

        // This rectangle is both the visible outline and the hatch boundary. It is added to the
        // drawing so its ObjectId exists for AppendLoop.
        var franja = ctx.MakeRect(x0, yProfMax, x1, yNivel1);
        franja.Color = blanco;
        ctx.Add(franja);

        // Relleno azul entre el nivel freático y el fin del sondeo.
        var hatch = new Hatch();
        ctx.Add(hatch);
        hatch.SetDatabaseDefaults();
        // Non-associative, so the fill does not follow later edits to the outline.
        hatch.Associative = false;
        hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { franja.ObjectId });
        hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
        hatch.Color = azul;
        hatch.EvaluateHatch(true);

        // Marca en cada medición.
        foreach (double nivel in niveles)
        {
            // Every measurement gets a marker, including the first one, which bounds the band.
            DibujarMarca(ctx, x0, x1, nivel, blanco);
        }
    }

    /// <summary>
    /// The triangle base is 55% of the column width. For example, a width of 10 gives a base of 5.5
    /// and a height of about 4.79.
    /// </summary>
    private static void DibujarMarca(
        DrawContext ctx, double xIni, double xFin, double profundidad, Autodesk.AutoCAD.Colors.Color color)
    {
        var yMedicion = ctx.YProf(profundidad);
        var ancho = xFin - xIni;
        var cx = (xIni + xFin) / 2.0; // centro horizontal de la columna

        // Linea horizontal en la profundidad medida
        var linea = new Line(new Point3d(xIni, yMedicion, 0), new Point3d(xFin, yMedicion, 0))
        { Color = color };
        ctx.Add(linea);

        // Triángulo invertido con el vértice sobre la línea, escalado al ancho de columna.
        const double fraccionAncho = 0.55;
        var baseLado = ancho * fraccionAncho;
        // 0.87 approximates √3/2, the height-to-side ratio of an equilateral triangle.
        var altura = baseLado * 0.87; // casi equilátero
        var triangulo = new Polyline();
        triangulo.AddVertexAt(0, new Point2d(cx - baseLado / 2.0, yMedicion + altura), 0, 0, 0);
        triangulo.AddVertexAt(1, new Point2d(cx + baseLado / 2.0, yMedicion + altura), 0, 0, 0);
        triangulo.AddVertexAt(2, new Point2d(cx, yMedicion), 0, 0, 0);
        triangulo.Closed = true;
        triangulo.Color = color;
        ctx.Add(triangulo);

        // Profundidad a la derecha de la columna.
        var altoTexto = ctx.Layout.AltoTextoDato;
        // Depth is printed with two decimals, so 3.5 prints as 3.50. The text starts 0.4 text
        // heights right of the column and is centred vertically on the line.
        var texto = ctx.MakeText($"{profundidad:0.00}", ctx.Styles.Dato, altoTexto,
            new Point3d(xFin + altoTexto * 0.4, yMedicion - altoTexto / 2.0, 0));
        texto.Color = color;
        ctx.Add(texto);
    }
}
