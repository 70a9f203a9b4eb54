/*
 * Draws a borehole location marker into the given block table record inside the caller's
 * transaction, with all coordinates relative to (0,0). The symbol is a circle or a square. With a
 * cross, it gets the outline, two cross lines and two opposite filled quadrants; without a cross,
 * it is filled solid. The borehole name goes to the right and, optionally, easting, northing and
 * elevation lines go below it. Entities are only appended and registered with the transaction, so
 * nothing persists unless the caller commits.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD.Drawing.Components;

/// <summary>
/// Punto de ubicación: símbolo (círculo o cuadrado, con o sin cruz) + nombre
/// del sondeo a la derecha y, opcionalmente, sus coordenadas.
/// </summary>
public static class PuntoUbicacionComponent
{
    private const double FactorCruz = 2.0;
    private const double FactorCirculo = 0.75;
    private const double Interlineado = 1.3;

    public static void Dibujar(
        Transaction tr, BlockTableRecord btr, TextStyles styles,
        Sondeo sondeo, EstiloGrupo estilo, double escala,
        double altoTextoPrincipal, bool mostrarCoordenadas, double altoTextoCoordenadas)
    {
        // Both sizes scale with escala, and radio is also the square's half-side. For example,
        // escala 2 gives radio 1.5 and lado 2, so the cross overhangs the symbol by 0.5 on each
        // side.
        var radio = FactorCirculo * escala;
        var lado = FactorCruz * escala / 2.0;

        var color = estilo.ColorPorDefecto
            ? Color.FromColorIndex(ColorMethod.ByAci, 7)
            : Color.FromRgb(estilo.R, estilo.G, estilo.B);

        bool cuadrado = estilo.Simbolo == SimboloPunto.CuadradoCruz
                     || estilo.Simbolo == SimboloPunto.Cuadrado;
        bool conCruz = estilo.Simbolo == SimboloPunto.CirculoCruz
                    || estilo.Simbolo == SimboloPunto.CuadradoCruz;

        // Geometría del símbolo centrado en (0, 0) (relativa al punto).
        Entity simbolo = cuadrado
            ? Rectangulo(-radio, -radio, radio, radio, color)
            : new Circle(Point3d.Origin, Vector3d.ZAxis, radio) { Color = color };

        // Texto captures x, so x must be assigned before the first Texto call.
        double x;

        void Add(Entity e)
        {
            btr.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }

        // Position and AlignmentPoint are set to the same point so that left/baseline alignment
        // does not shift the text.
        DBText Texto(string s, double altura, double y) => new()
        {
            TextString = s,
            Height = altura,
            Position = new Point3d(x, y, 0),
            TextStyleId = styles.Dato,
            VerticalMode = TextVerticalMode.TextBase,
            HorizontalMode = TextHorizontalMode.TextLeft,
            AlignmentPoint = new Point3d(x, y, 0),
        };

        // Símbolo: figura con cruz y dos cuadrantes opuestos rellenos,
        // o sólido limpio.
        if (conCruz)
        {
            // In this branch the outline is added directly; Rellenar receives only separate
            // quadrant outlines, so the symbol is not appended twice.
            Add(simbolo);
            var cruz1 = new Line(new Point3d(-lado, 0, 0), new Point3d(lado, 0, 0))
            { Color = color };
            Add(cruz1);
            var cruz2 = new Line(new Point3d(0, -lado, 0), new Point3d(0, lado, 0))
            { Color = color };
            Add(cruz2);
            if (cuadrado)
            {
                // These fill the upper-right and lower-left quarters, each as its own outline plus
                // hatch.
                Rellenar(tr, btr, Rectangulo(0, 0, radio, radio, color), color);
                Rellenar(tr, btr, Rectangulo(-radio, -radio, 0, 0, color), color);
            }
            else
            {
                // Bulge de un cuarto de circunferencia: tan(π/8).
                const double cuartoArco = 0.41421356237309503;
                // A positive bulge arcs counterclockwise, so (r,0)→(0,r) closes the upper-right
                // quarter and (-r,0)→(0,-r) closes the lower-left quarter.
                Rellenar(tr, btr, Cuadrante(
                    new Point2d(radio, 0), new Point2d(0, radio), cuartoArco, color), color);
                Rellenar(tr, btr, Cuadrante(
                    new Point2d(-radio, 0), new Point2d(0, -radio), cuartoArco, color), color);
            }
        }
        else
        {
            // Here the symbol itself becomes the hatch boundary, and Rellenar appends it.
            Rellenar(tr, btr, simbolo, color);
        }

        // Posición del texto a la derecha del símbolo.
        x = lado * 1.25;

        Add(Texto(sondeo.Nombre, altoTextoPrincipal, 0));

        if (mostrarCoordenadas)
        {
            // Each line drops by its height times 1.3. With a main height of 2 and a coordinate
            // height of 1.5, the lines sit at y -2.6, -4.55 and -6.5.
            double y = -altoTextoPrincipal * Interlineado;
            Add(Texto(FormatearValor(sondeo.Easting, "E ", ""), altoTextoCoordenadas, y));
            y -= altoTextoCoordenadas * Interlineado;
            Add(Texto(FormatearValor(sondeo.Northing, "N ", ""), altoTextoCoordenadas, y));
            y -= altoTextoCoordenadas * Interlineado;
            Add(Texto(FormatearValor(sondeo.Elevacion, "Elev ", " m"), altoTextoCoordenadas, y));
        }
    }

    private static Polyline Rectangulo(double x0, double y0, double x1, double y1, Color color)
    {
        var p = new Polyline();
        p.Color = color;
        p.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);
        p.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
        p.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0);
        p.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
        p.Closed = true;
        return p;
    }

    /// <summary>
    /// Sector de circunferencia entre dos puntos: (0,0) → pIni → (arco) → pFin
    /// → cierre. El bulge del vértice pIni = tan(ángulo del arco / 4).
    /// </summary>
    private static Polyline Cuadrante(Point2d pIni, Point2d pFin, double bulge, Color color)
    {
        var p = new Polyline();
        p.Color = color;
        p.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
        p.AddVertexAt(1, pIni, bulge, 0, 0);
        p.AddVertexAt(2, pFin, 0, 0, 0);
        p.Closed = true;
        return p;
    }

    /// <summary>
    /// Relleno macizo por hatch SOLID, no asociativo, con el borde como
    /// contorno exterior. Borde y hatch se añaden al dibujo.
    /// </summary>
    private static void Rellenar(Transaction tr, BlockTableRecord btr, Entity borde, Color color)
    {
        void Add(Entity e)
        {
            btr.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }
        // The border must be in the database first, because the hatch loop refers to its ObjectId.
        Add(borde);

        var h = new Hatch();
        // The hatch is appended before its loop and pattern are set, and EvaluateHatch comes last
        // to compute the fill.
        Add(h);
        h.SetDatabaseDefaults();
        h.Associative = false;
        h.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { borde.ObjectId });
        h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
        h.PatternScale = 1.0;
        h.PatternAngle = 0.0;
        h.Color = color;
        h.EvaluateHatch(true);
    }

    /// <summary>
    /// A null value gives the prefix plus an em dash, with no suffix. Otherwise the value is
    /// rounded to two decimals without trailing zeros and uses the current culture's separator:
    /// 12.345 gives "E 12.35" and 100 gives "E 100".
    /// </summary>
    internal static string FormatearValor(double? v, string prefijo, string sufijo = "") =>
        v.HasValue ? $"{prefijo}{v.Value:0.##}{sufijo}" : $"{prefijo}—";
}
