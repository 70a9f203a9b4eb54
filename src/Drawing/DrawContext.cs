/*
 * Bundles the open transaction, the target block table record and the profile's layout, options,
 * text styles and maximum depth, so drawing code can build entities and add them in one place. The
 * Make methods only create entities; each one still has to pass through Add while the transaction
 * is open to end up in the drawing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Math = System.Math;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Contexto de dibujo INMUTABLE (Tr, Btr, Layout, Opciones, Posiciones,
/// Styles, ProfMax) con utilidades para crear y añadir entidades
/// (Add, YProf, MakeText, MakeCenteredText, MakeRect, MakeRoundedRect).
/// </summary>
public class DrawContext
{
    public Transaction Tr { get; }
    public BlockTableRecord Btr { get; }
    public PerfilLayout Layout { get; }
    public PerfilOpciones Opciones { get; }
    public LayoutPosiciones Posiciones { get; }
    public TextStyles Styles { get; }
    public double ProfMax { get; }

    public DrawContext(Transaction tr, BlockTableRecord btr, PerfilLayout layout,
        PerfilOpciones opciones, TextStyles styles, double profMax)
    {
        Tr = tr;
        Btr = btr;
        Layout = layout;
        Opciones = opciones;
        // Positions are derived once from the layout and options given here, so they stay
        // consistent with those properties for the life of the context.
        Posiciones = new LayoutPosiciones(layout, opciones);
        Styles = styles;
        ProfMax = profMax;
    }

    public void Add(Entity e)
    {
        // Appending alone is not enough: registering the entity with the transaction lets it be
        // committed or aborted together with the rest of the work.
        Btr.AppendEntity(e);
        Tr.AddNewlyCreatedDBObject(e, true);
    }

    /// <summary>
    /// Depth grows downward: 2.5 m with a vertical scale of 10 gives y = -25.
    /// </summary>
    public double YProf(double profundidadMetros) => -profundidadMetros * Layout.EscalaVertical;

    public DBText MakeText(string text, ObjectId styleId, double height, Point3d pos) => new()
    {
        TextString = text,
        Height = height,
        Position = pos,
        TextStyleId = styleId
    };

    /// <summary>
    /// With centre/middle justification AutoCAD places the text by AlignmentPoint, so it gets the
    /// same point as Position.
    /// </summary>
    public DBText MakeCenteredText(string text, ObjectId styleId, double height, Point3d pos) => new()
    {
        TextString = text,
        Height = height,
        Position = pos,
        TextStyleId = styleId,
        HorizontalMode = TextHorizontalMode.TextCenter,
        VerticalMode = TextVerticalMode.TextVerticalMid,
        AlignmentPoint = pos
    };

    public Polyline MakeRect(double x1, double y1, double x2, double y2)
    {
        var pl = new Polyline();
        pl.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(x2, y1), 0, 0, 0);
        pl.AddVertexAt(2, new Point2d(x2, y2), 0, 0, 0);
        pl.AddVertexAt(3, new Point2d(x1, y2), 0, 0, 0);
        pl.Closed = true;
        return pl;
    }

    /// <summary>
    /// Rectángulo con las esquinas redondeadas: un cuarto de circunferencia
    /// en cada vértice.
    /// </summary>
    /// <remarks>
    /// El abultamiento de un arco entre dos vértices es la tangente de un
    /// cuarto de su ángulo: tg 22,5° = √2 − 1.
    /// </remarks>
    public Polyline MakeRoundedRect(double x1, double y1, double x2, double y2, double radius)
    {
        // Corners are sorted first, so the points may come in any order; the radius is clamped to
        // half the shorter side and to zero: 0,0 to 10,4 with radius 3 gives r = 2.
        double izq = Math.Min(x1, x2), der = Math.Max(x1, x2);
        double abajo = Math.Min(y1, y2), arriba = Math.Max(y1, y2);
        double r = Math.Max(0, Math.Min(radius, Math.Min((der - izq) / 2, (arriba - abajo) / 2)));

        if (r <= 1e-9) return MakeRect(izq, abajo, der, arriba);

        const double bulge = 0.41421356237309503;
        var pl = new Polyline();
        // Vertices run counterclockwise, two per side; the positive bulge on the vertex ending
        // each straight side turns the next segment into an outward quarter arc.
        pl.AddVertexAt(0, new Point2d(izq + r, abajo), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(der - r, abajo), bulge, 0, 0);
        pl.AddVertexAt(2, new Point2d(der, abajo + r), 0, 0, 0);
        pl.AddVertexAt(3, new Point2d(der, arriba - r), bulge, 0, 0);
        pl.AddVertexAt(4, new Point2d(der - r, arriba), 0, 0, 0);
        pl.AddVertexAt(5, new Point2d(izq + r, arriba), bulge, 0, 0);
        pl.AddVertexAt(6, new Point2d(izq, arriba - r), 0, 0, 0);
        pl.AddVertexAt(7, new Point2d(izq, abajo + r), bulge, 0, 0);
        pl.Closed = true;
        return pl;
    }
}
