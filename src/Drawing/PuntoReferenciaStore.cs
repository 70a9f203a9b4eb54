using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Puntos de referencia: referencias al bloque <see cref="NombreBloque.PuntoReferencia"/> en
/// (X, Y) del plano. La cota y el rótulo van como datos en un Xrecord de la referencia, no
/// como Z.
/// </summary>
public static class PuntoReferenciaStore
{
    private const string Clave = "SelraRix_PuntoRef";
    private const double Radio = 0.5;

    /// <summary>Inserta un punto en (X, Y) de <paramref name="punto"/> (WCS) con su cota y rótulo.</summary>
    public static ObjectId Crear(Transaction tr, Database db, Point3d punto, double cota, string rotulo)
    {
        var br = BloqueBuilder.InsertarEnModelo(tr, db, Definicion(tr, db), new Point3d(punto.X, punto.Y, 0.0));
        SeccionStore.GuardarEnExtension(tr, br.ObjectId, Clave, Datos(rotulo, cota));
        return br.ObjectId;
    }

    /// <summary>Todos los puntos de referencia del espacio modelo.</summary>
    public static IEnumerable<PuntoReferencia> Enumerar(Transaction tr, Database db)
    {
        var puntos = new List<PuntoReferencia>();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br
                || SeccionStore.LeerDeExtension(tr, id, Clave) is not { Length: >= 2 } datos)
            {
                continue;
            }

            puntos.Add(new PuntoReferencia
            {
                Id = id,
                X = br.Position.X,
                Y = br.Position.Y,
                Rotulo = datos[0].Value as string ?? "",
                Cota = Convert.ToDouble(datos[1].Value, System.Globalization.CultureInfo.InvariantCulture),
            });
        }

        return puntos;
    }

    /// <summary>Cambia rótulo y cota; false si el punto ya no está en el dibujo.</summary>
    public static bool Actualizar(Transaction tr, ObjectId id, string rotulo, double cota)
    {
        if (SeccionStore.LeerDeExtension(tr, id, Clave) is null) return false;
        SeccionStore.GuardarEnExtension(tr, id, Clave, Datos(rotulo, cota));
        return true;
    }

    private static ResultBuffer Datos(string rotulo, double cota) =>
        new(new TypedValue((int)DxfCode.Text, rotulo ?? ""), new TypedValue((int)DxfCode.Real, cota));

    /// <summary>La definición del bloque (un círculo con una cruz), creada la primera vez.</summary>
    private static ObjectId Definicion(Transaction tr, Database db)
    {
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (bt.Has(NombreBloque.PuntoReferencia)) return bt[NombreBloque.PuntoReferencia];

        bt.UpgradeOpen();
        var def = new BlockTableRecord { Name = NombreBloque.PuntoReferencia };
        ObjectId defId = bt.Add(def);
        tr.AddNewlyCreatedDBObject(def, true);
        Entity[] piezas =
        {
            new Circle(Point3d.Origin, Vector3d.ZAxis, Radio),
            new Line(new Point3d(-2 * Radio, 0, 0), new Point3d(2 * Radio, 0, 0)),
            new Line(new Point3d(0, -2 * Radio, 0), new Point3d(0, 2 * Radio, 0)),
        };
        foreach (Entity e in piezas)
        {
            def.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }

        return defId;
    }
}
