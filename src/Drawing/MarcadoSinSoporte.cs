using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Marca dentro del propio bloque, junto a la geometria que lo representa, lo
/// que no tiene soporte — un punto sin Z, un perfil sin profundidad.
/// </summary>
/// <remarks>
/// La marca queda en el plano, en su propia capa, y no solo como aviso en la
/// linea de comandos.
/// </remarks>
public static class MarcadoSinSoporte
{
    public const string Capa = "TL-SinSoporte";
    const short ColorAci  = 1;
    const string Titulo   = "SIN SOPORTE";

    public sealed class Resultado
    {
        public List<string> Marcados { get; } = new List<string>();
        public int Generacion { get; set; }
    }

    /// <summary>
    /// Renombra los bloques que no tienen soporte y dibuja la marca dentro, sin
    /// romper los inserts existentes.
    /// </summary>
    /// <remarks>
    /// Se cambia la definicion del bloque y no cada INSERT: lo que ya esta
    /// colocado en el plano conserva su sitio y sus atributos y muestra la marca
    /// en todos a la vez.
    /// </remarks>
    /// <param name="tr">Transaccion abierta con permiso de escritura</param>
    /// <param name="db">Base de datos que la origina</param>
    /// <param name="nombres">Nombres de los bloques a marcar</param>
    /// <param name="motivo">
    /// Razon de por que no los tiene: se escribe en el plano junto al titulo. Si
    /// llega en blanco se queda solo el titulo.
    /// </param>
    public static Resultado Marcar(Transaction tr, Database db, IEnumerable<string> nombres,
                                   string motivo)
    {
        var resultado = new Resultado();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

        var a_marcar = new List<(string nombre, NombreBloque.Partes partes)>();
        // Duplicate names are skipped regardless of case, and names missing from the table are
        // ignored.
        foreach (string nombre in nombres.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!bt.Has(nombre)) continue;
            var p = NombreBloque.Analizar(nombre);
            // Names that do not parse, or that are already marked as unsupported, are left alone.
            if (p != null && !p.SinSoporte) a_marcar.Add((nombre, p));
        }
        // When nothing qualifies, the table is never opened for write and Generacion stays 0.
        if (a_marcar.Count == 0) return resultado;

        bt.UpgradeOpen();
        // One generation is used for the whole call, and it is computed before any rename.
        resultado.Generacion = SiguienteGeneracion(tr, bt);
        AsegurarCapa(tr, db);

        foreach (var (nombre, partes) in a_marcar)
        {
            string nuevo = NombreBloque.SinSoporte(partes, resultado.Generacion);
            // If the target name already exists, this block is left unchanged and is not reported
            // in Marcados.
            if (bt.Has(nuevo)) continue;

            var btr = (BlockTableRecord)tr.GetObject(bt[nombre], OpenMode.ForWrite);
            DibujarMarca(tr, btr, motivo, partes.Tipo);
            // Only the definition's name changes. Its ObjectId stays the same, so existing inserts
            // still point to it.
            btr.Name = nuevo;
            BloqueBuilder.NotificarReferencias(tr, btr);
            resultado.Marcados.Add(nuevo);
        }
        return resultado;
    }

    static int SiguienteGeneracion(Transaction tr, BlockTable bt)
    {
        int n = 0;
        foreach (ObjectId id in bt)
        {
            var p = NombreBloque.Analizar(((BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);
            // Example: blocks at generations 2 and 5 give 6. With none at all the result is 1.
            if (p?.Generacion is int g && g > n) n = g;
        }
        return n + 1;
    }

    static void DibujarMarca(Transaction tr, BlockTableRecord btr, string motivo, string tipo)
    {
        double xMin = double.MaxValue, xMax = double.MinValue;
        double yMin = double.MaxValue, yMax = double.MinValue;
        double altoTexto = 0, radioCirculo = 0;

        // Todo lo que se añade al bloque va a la capa de la marca.
        void Add(Entity e) { e.Layer = Capa; btr.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }

        foreach (ObjectId id in btr)
        {
            var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
            switch (e)
            {
                case DBText t:    altoTexto  = Math.Max(altoTexto, t.Height); break;
                case MText t:     altoTexto  = Math.Max(altoTexto, t.TextHeight); break;
                case Circle c:    radioCirculo = Math.Max(radioCirculo, c.Radius); break;
                case Polyline p when p.Closed && p.NumberOfVertices == 4:
                    // Un cuadrilatero cerrado cuenta como el icono: su medio ancho hace de radio.
                    try { var ep = p.GeometricExtents; radioCirculo = Math.Max(radioCirculo, (ep.MaxPoint.X - ep.MinPoint.X) / 2); } catch { }
                    break;
            }

            Extents3d eb;
            // An entity without extents still counts toward the text height and the radius, but
            // not toward the bounds.
            try { eb = e.GeometricExtents; } catch { continue; }
            xMin = Math.Min(xMin, eb.MinPoint.X); xMax = Math.Max(xMax, eb.MaxPoint.X);
            yMin = Math.Min(yMin, eb.MinPoint.Y); yMax = Math.Max(yMax, eb.MaxPoint.Y);
        }
        // The bounds stay inverted only when no entity had extents, and then nothing is drawn.
        if (xMin > xMax) return;

        // Sin medidas no se dibuja nada.
        var m = Medir(tipo, radioCirculo, altoTexto, xMax - xMin, yMax - yMin);
        if (m == null) return;

        var lineas = new List<(string, double)> { (Titulo, m.AltoTitulo) };
        if (!string.IsNullOrWhiteSpace(motivo)) lineas.Add((motivo.Trim(), m.AltoMotivo));

        // The gap above the block is 40% of the icon: an icon of 2 leaves 0.8.
        double pico = m.Icono * 0.4;
        double baseY = yMax + pico;

        // Apilado encima del bloque: el icono centrado y el texto encima de el.
        if (m.Apilado)
        {
            Triangulo(Add, m.XCentro - m.Icono / 2, baseY, m.Icono, m.Icono);
            double yT = baseY + m.Icono + pico;
            // The lines are placed from last to first, moving upward, so the title ends up on top.
            for (int i = lineas.Count - 1; i >= 0; i--)
            {
                Add(TextoCentrado(lineas[i].Item1, lineas[i].Item2, m.XCentro, yT));
                yT += lineas[i].Item2 * 1.35;
            }
            return;
        }

        // En linea: el icono a la izquierda y las lineas de texto a su derecha,
        // con la misma altura que el icono.
        double interlinea = m.AltoTitulo * 0.4;
        // Example: a title of 0.55, a reason of 0.38 and a spacing of 0.22 give a height of 1.15.
        double altoBloque = lineas.Sum(l => l.Item2) + interlinea * (lineas.Count - 1);
        // The icon's base is 1.1 times the height of the text block.
        double xIcono = altoBloque * 0.55;
        Triangulo(Add, xMin, baseY, xIcono * 2, altoBloque);
        double xT = xMin + xIcono * 2 + m.AltoTitulo * 0.6;
        double yTexto = baseY + altoBloque;
        foreach (var (texto, alto) in lineas)
        {
            yTexto -= alto;
            // Con alineacion Left la posicion es donde arranca la linea base.
            Add(new DBText { TextString = texto, Height = alto, Position = new Point3d(xT, yTexto, 0) });
            yTexto -= interlinea;
        }
    }

    /// <summary>Dimensiones de la placa para este tipo y para lo que ocupa el bloque.</summary>
    /// <returns>null si no se puede medir.</returns>
    static Metrica Medir(string tipo, double radioCirculo, double alturaTextoBloque,
                         double ancho, double alto)
    {
        // Punto: la placa se mide por el circulo del bloque y se apila encima.
        if (string.Equals(tipo, NombreBloque.TipoPunto, StringComparison.OrdinalIgnoreCase) && radioCirculo > 0)
        {
            double d = radioCirculo * 2;
            // Example: a radius of 3 gives d = 6, a title of 2 and a reason of 1.5.
            return new Metrica { Icono = radioCirculo, AltoTitulo = d / 3, AltoMotivo = d / 4,
                                 XCentro = 0, Apilado = true };
        }

        // Perfil: la placa se mide por el ancho de la columna estratigrafica del
        // layout, si lo hay, y se apila encima.
        if (string.Equals(tipo, NombreBloque.TipoPerfil, StringComparison.OrdinalIgnoreCase))
        {
            double anchoColumna = PluginState.Layout?.AnchoColumnaEstratigrafica ?? 0;
            // With no layout or a zero width, this falls through to the general case.
            if (anchoColumna > 0)
            {
                return new Metrica { Icono = anchoColumna / 2, AltoTitulo = anchoColumna / 3, AltoMotivo = anchoColumna / 4,
                                   XCentro = 0, Apilado = true };
            }
        }

        // Without text, 10% of the smaller side is used: a 20 by 5 block gives 0.5. An empty block
        // gives 0, which returns null.
        double altura = alturaTextoBloque > 0 ? alturaTextoBloque : 0.1 * Math.Min(ancho, alto);
        if (altura <= 0) return null;

        return new Metrica { Icono = altura, AltoTitulo = altura * 0.55, AltoMotivo = altura * 0.38,
                             Apilado = false };
    }

    sealed class Metrica
    {
        public double Icono, AltoTitulo, AltoMotivo, XCentro;
        public bool Apilado;
    }

    // Triangulo de aviso con un signo de exclamacion dentro.
    static void Triangulo(Action<Entity> Add, double x, double y, double baseTri,
                          double altoTri)
    {
        var tri = new Polyline();
        tri.AddVertexAt(0, new Point2d(x, y), 0, 0, 0);
        tri.AddVertexAt(1, new Point2d(x + baseTri, y), 0, 0, 0);
        tri.AddVertexAt(2, new Point2d(x + baseTri / 2, y + altoTri), 0, 0, 0);
        tri.Closed = true;
        Add(tri);
        // The "!" is 45% of the triangle's height and starts 22% of the way up.
        Add(TextoCentrado("!", altoTri * 0.45, x + baseTri / 2, y + altoTri * 0.22));
    }

    /// <summary>DBText centrado en horizontal sobre un punto.</summary>
    static DBText TextoCentrado(string texto, double altura, double x, double y)
    {
        var t = new DBText
        {
            TextString = texto, Height = altura,
            Position = new Point3d(x, y, 0),
            HorizontalMode = TextHorizontalMode.TextCenter
        };
        // For any alignment other than Left, AutoCAD places the text by AlignmentPoint. Without
        // this line the text would sit at the origin.
        t.AlignmentPoint = t.Position;
        return t;
    }

    static void AsegurarCapa(Transaction tr, Database db)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // The layer is created only once, and an existing one keeps its color.
        if (lt.Has(Capa)) return;

        lt.UpgradeOpen();
        var layer = new LayerTableRecord { Name = Capa, Color = Color.FromColorIndex(ColorMethod.ByAci, ColorAci) };
        lt.Add(layer);
        tr.AddNewlyCreatedDBObject(layer, true);
    }
}
