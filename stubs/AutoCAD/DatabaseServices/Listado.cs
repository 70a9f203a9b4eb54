// Stand-in de AutoCAD: lo que imprime el comando LIST, un bloque de líneas por entidad del espacio modelo
// (tipo, handle, capa, color si no es PorCapa, geometría, texto); de cada referencia a bloque, además, sus
// atributos y las entidades de su definición, una por línea tras "| ".
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public static class Listado
    {
        public static string Describir(Database db)
        {
            var sb = new StringBuilder();
            var ms = DBObject.De<BlockTableRecord>(SymbolUtilityServices.GetBlockModelSpaceId(db))!;
            foreach (var id in ms) Entidad(sb, DBObject.De<Entity>(id), "", 0);
            return sb.ToString();
        }

        /// <summary>
        /// Numbers always get three decimals and a point, whatever the drawing's linear precision
        /// setting, which AutoCAD's LIST follows.
        /// </summary>
        private static string N(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);
        private static string P(Point3d p) => "(" + N(p.X) + "," + N(p.Y) + "," + N(p.Z) + ")";
        private static string P(Point2d p) => "(" + N(p.X) + "," + N(p.Y) + ")";
        private static string G(double rad) => N(rad * 180 / Math.PI);

        private static void Entidad(StringBuilder sb, Entity? e, string s, int nivel)
        {
            if (e == null) return;
            string tipo = e switch
            {
                AttributeDefinition => "ATTDEF", AttributeReference => "ATTRIB", DBText => "TEXT",
                Line => "LINE", Polyline => "LWPOLYLINE", Circle => "CIRCLE", Solid => "SOLID", Hatch => "HATCH",
                BlockReference => "INSERT", _ => e.GetType().Name.ToUpperInvariant()
            };
            sb.Append(s).Append(tipo).Append("  Layer: \"").Append(e.Layer).Append("\"  Handle = ").Append(e.Handle);
            if (!e.Color.IsByLayer) sb.Append("  Color: ").Append(e.Color);
            // Arriba, los datos van en líneas sangradas; dentro de una definición, en la misma línea.
            string sangria = s + "  ";
            if (nivel == 0) sb.AppendLine();
            s = nivel == 0 ? sangria : "  ";
            switch (e)
            {
                case Line l:
                    // Points print as compact tuples, where AutoCAD's LIST writes labelled X=, Y=,
                    // Z= values.
                    sb.AppendLine($"{s}from {P(l.StartPoint)}  to {P(l.EndPoint)}");
                    break;
                case Polyline pl:
                    sb.Append(s).Append(pl.Closed ? "Closed" : "Open").Append("  Elevation ").Append(N(pl.Elevation)).Append("  vertices:");
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        sb.Append(' ').Append(P(pl.GetPoint2dAt(i)));
                        if (Math.Abs(pl.GetBulgeAt(i)) > 1e-12) sb.Append(" bulge ").Append(N(pl.GetBulgeAt(i)));
                    }
                    sb.AppendLine();
                    break;
                case Circle c:
                    sb.AppendLine($"{s}center {P(c.Center)}  radius {N(c.Radius)}");
                    break;
                case DBText t:
                    if (t is AttributeDefinition ad) sb.Append($"{s}tag \"{ad.Tag}\"{(ad.Constant ? "  constant" : "")}  default ");
                    else if (t is AttributeReference ar) sb.Append($"{s}tag \"{ar.Tag}\"  value ");
                    else sb.Append(s).Append("text ");
                    sb.Append($"\"{t.TextString}\"  height {N(t.Height)}  at {P(t.Justificado ? t.AlignmentPoint : t.Position)}");
                    if (t.Justificado) sb.Append($"  justify {t.HorizontalMode}/{t.VerticalMode}");
                    if (t.Rotation != 0) sb.Append("  rotation ").Append(G(t.Rotation));
                    sb.AppendLine();
                    break;
                case Solid so:
                    sb.AppendLine($"{s}corners {string.Join(" ", Enumerable.Range(0, 4).Select(i => P(so.GetPointAt((short)i))))}");
                    break;
                case Hatch h:
                    sb.AppendLine($"{s}pattern \"{h.PatternName}\"  scale {N(h.PatternScale)}  angle {G(h.PatternAngle)}  loops {h.NumberOfLoops}"
                                  + $"  boundary {string.Join(" ", h.Contornos.Select(id => id.Handle.ToString()))}");
                    break;
                case BlockReference br:
                    var sf = br.ScaleFactors;
                    sb.AppendLine($"{s}block \"{br.Name}\"  at {P(br.Position)}  rotation {G(br.Rotation)}  scale ({N(sf.X)},{N(sf.Y)},{N(sf.Z)})");
                    foreach (var a in br.AttributeCollection.Select(DBObject.De<AttributeReference>))
                        if (a != null) sb.AppendLine($"{sangria}attribute {a.Tag} = {a.TextString}");
                    var def = DBObject.De<BlockTableRecord>(br.BlockTableRecord);
                    // AutoCAD's LIST shows no entities of a block's definition; here they follow
                    // the reference, nested at most four levels deep.
                    if (def != null && nivel < 4)
                        foreach (var id in def) Entidad(sb, DBObject.De<Entity>(id), sangria + "| ", nivel + 1);
                    break;
            }
        }
    }
}
