using Autodesk.AutoCAD.DatabaseServices;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD;

public static partial class DrawingService
{
    /// <summary>
    /// Lo que el dibujo ya tiene de sondeos: lo muestra el diálogo de conexión y lo cuenta el
    /// de cambio de proyecto. Las líneas de sección, sus vistas y los puntos de referencia
    /// son del dibujo, no del Excel, así que no cuentan como contenido.
    /// </summary>
    public class InventarioDibujo
    {
        /// <summary>Nombres (saneados) de los sondeos con punto o perfil dibujado.</summary>
        public HashSet<string> Sondeos { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Bloques de punto insertados en el dibujo.</summary>
        public List<string> Puntos { get; } = new();

        /// <summary>Bloques de perfil insertados en el dibujo.</summary>
        public List<string> Perfiles { get; } = new();

        /// <summary>Bloques marcados sin soporte: ya no se actualizan.</summary>
        public List<string> SinSoporte { get; } = new();

        /// <summary>Bloques con nombre de una versión anterior que la migración no resolvió.</summary>
        public List<string> Heredados { get; } = new();

        /// <summary>Si hay puntos, perfiles, leyenda o tabla de coordenadas insertados.</summary>
        public bool TieneContenido { get; set; }
    }

    /// <summary>Recorre las definiciones de bloque del dibujo, sin tocar nada.</summary>
    public static InventarioDibujo InventariarBloques(Database db)
    {
        var inv = new InventarioDibujo();
        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in bt)
        {
            var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            string nombre = btr.Name;
            if (!nombre.StartsWith(NombreBloque.Prefijo, StringComparison.OrdinalIgnoreCase)
                || NombreBloque.EsDelDibujo(nombre)) continue;

            var partes = NombreBloque.Analizar(nombre);
            if (partes == null) { inv.Heredados.Add(nombre); continue; }
            if (partes.SinSoporte) { inv.SinSoporte.Add(nombre); continue; }
            // Una definición sin referencias no está dibujada.
            if (btr.GetBlockReferenceIds(true, false).Count == 0) continue;

            switch (partes.Tipo)
            {
                case NombreBloque.TipoPerfil:
                    inv.Perfiles.Add(nombre);
                    inv.Sondeos.Add(partes.Resto);
                    break;
                case NombreBloque.TipoPunto:
                    inv.Puntos.Add(nombre);
                    inv.Sondeos.Add(partes.Resto);
                    break;
                case NombreBloque.TipoLeyenda:
                case NombreBloque.TipoCoords:
                    inv.TieneContenido = true;
                    break;
            }
        }
        tr.Commit();
        inv.TieneContenido |= inv.Puntos.Count > 0 || inv.Perfiles.Count > 0;
        return inv;
    }
}
