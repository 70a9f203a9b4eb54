using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Lleva a su esquema actual los bloques del complemento cuyo nombre sigue el
/// estilo viejo y que <see cref="NombreBloque.Analizar"/> ya no reconoce.
///
/// <para>La traducción nombre→nombre:</para>
/// <list type="bullet">
///   <item><description>
///     Una cola igual al nombre de un sondeo pasa a ser su perfil.
///   </description></item>
///   <item><description>
///     <c>Punto_*</c> pasa a ser el punto del sondeo, sólo si ese sondeo existe.
///   </description></item>
///   <item><description>
///     <c>Seccion_*</c> → <c>SelraRix_section_*</c>: la sección sí lleva
///     código, el texto de la etiqueta <i>es</i> el identificador.
///   </description></item>
///   <item><description>
///     <c>Convenciones</c> y <c>TablaCoordenadas</c> pasan a ser la leyenda y la
///     tabla de coordenadas.
///   </description></item>
///   <item><description>
///     Lo que no casa con ninguna forma, o cuyo nombre nuevo ya existe, no se
///     toca y se informa: un identificador inventado es peor que uno viejo.
///   </description></item>
/// </list>
/// </summary>
public static class MigracionEsquema
{
    /// <summary>Símbolo de los puntos del estilo viejo.</summary>
    private const string ViejoPunto = "Punto_";

    /// <summary>Símbolo de las secciones del estilo viejo.</summary>
    private const string ViejoSeccion = "Seccion_";

    /// <summary>Nombre heredado de la leyenda.</summary>
    private const string ViejaLeyenda = "Convenciones";

    /// <summary>Nombre heredado de la tabla de coordenadas.</summary>
    private const string ViejaTabla = "TablaCoordenadas";

    /// <summary>
    /// Recorre los bloques del dibujo y renombra los del estilo viejo.
    /// </summary>
    /// <param name="doc">Dibujo activo.</param>
    /// <param name="sondeos">Sondeos del dibujo — sus nombres hacen falta para emparejar los puntos.</param>
    public static Resultado Migrar(Document doc, IEnumerable<Sondeo> sondeos)
    {
        var resultado = new Resultado();
        var db = doc.Database;

        // Saneados igual que se sanean al escribir, o un sondeo con Ctrl no se
        // emparejaría con el símbolo que se le generó.
        var nombresSondeo = new HashSet<string>(
            sondeos.Select(s => NombreBloque.Sanear(s.Nombre)),
            StringComparer.OrdinalIgnoreCase);

        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

        // Candidates are gathered in a first pass and renamed in a second, so no record is renamed
        // while the block table is still being enumerated.
        var candidatos = new List<(ObjectId id, string nombre)>();
        foreach (ObjectId id in bt)
        {
            var reg = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            var nombre = reg.Name;

            // The prefix match ignores case, so SELRARIX_ names are examined too.
            if (!nombre.StartsWith(NombreBloque.Prefijo, StringComparison.OrdinalIgnoreCase)) continue;

            // Del propio dibujo, no del dato del usuario.
            if (NombreBloque.EsDelDibujo(nombre)) continue;

            // Ya lleva su esquema: nada que hacer ni nada que reportar.
            if (NombreBloque.Analizar(nombre) != null) continue;

            candidatos.Add((id, nombre));
        }

        // The early return commits as well, because a transaction disposed by the using without
        // Commit is aborted.
        if (candidatos.Count == 0)
        {
            tr.Commit();  // nada por tocar
            return resultado;
        }

        foreach (var (id, nombre) in candidatos)
        {
            // Nombre sin el prefijo del complemento.
            var cola = nombre[NombreBloque.Prefijo.Length..];

            // A tail with no translation, or whose new name is already in the table, is only
            // reported. Renames made earlier in this loop are already in the table, so when two
            // old names map to the same new one, the first is renamed and the second is reported.
            if (Traducir(cola, nombresSondeo) is not { } nuevo
                || bt.Has(nuevo))                       // un bloque existente nunca se pisa
            {
                resultado.NoResueltos.Add(nombre);
                continue;
            }

            // The table is upgraded to write only on the first rename, so a drawing with nothing
            // translatable is only ever opened for read.
            if (!bt.IsWriteEnabled) bt.UpgradeOpen();

            var reg = (BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite);
            reg.Name = nuevo;

            BloqueBuilder.NotificarReferencias(tr, reg);

            resultado.Migrados.Add(nombre + " → " + nuevo);
        }

        tr.Commit();
        return resultado;
    }

    /// <summary>
    /// Nuevo nombre de un bloque del estilo viejo, o <c>null</c> si no se
    /// puede decidir sin inventar.
    /// </summary>
    /// <param name="cola">Nombre sin el prefijo del complemento.</param>
    private static string? Traducir(string cola, HashSet<string> nombresSondeo)
    {
        // El sondeo da la pista gorda: la cola entera era su nombre.
        if (nombresSondeo.Contains(cola))
            return NombreBloque.Perfil(cola);

        // This test runs after the sondeo-name match. With sondeo S1, SelraRix_Punto_S1 becomes
        // SelraRix_point_S1, but if a sondeo is literally named Punto_S1, the same block becomes
        // that sondeo's profile.
        if (cola.StartsWith(ViejoPunto, StringComparison.OrdinalIgnoreCase))
        {
            var sondeo = cola[ViejoPunto.Length..];

            // Sin sondeo detrás emparejado no hay a quién preguntar: el resto
            // podía ser un código cualquiera, y dárselo a un sondeo sería
            // mentir en la leyenda.
            return nombresSondeo.Contains(sondeo) ? NombreBloque.Punto(sondeo) : null;
        }

        // El identificador de la sección es lo que el usuario leía en la línea:
        // se conserva tal cual.
        if (cola.StartsWith(ViejoSeccion, StringComparison.OrdinalIgnoreCase))
            return NombreBloque.PrefijoDe(NombreBloque.TipoSeccion) + cola[ViejoSeccion.Length..];

        if (string.Equals(cola, ViejaLeyenda, StringComparison.OrdinalIgnoreCase))
            return NombreBloque.Leyenda();

        if (string.Equals(cola, ViejaTabla, StringComparison.OrdinalIgnoreCase))
            return NombreBloque.TablaCoordenadas();

        // Any other tail stays untranslated and ends up in NoResueltos.
        return null;
    }

    /// <summary>Qué se renombró y qué no se pudo decidir.</summary>
    public sealed class Resultado
    {
        /// <summary>Pares <c>nombre viejo → nombre nuevo</c> ya aplicados.</summary>
        public List<string> Migrados { get; } = new();

        /// <summary>Bloques del complemento cuyo nombre no se pudo traducir sin inventar.</summary>
        public List<string> NoResueltos { get; } = new();

        /// <summary>
        /// Si se renombró algo o quedó algo sin resolver.
        /// <c>false</c> en el caso normal: un dibujo ya actualizado.
        /// </summary>
        public bool HuboAlgo => Migrados.Count > 0 || NoResueltos.Count > 0;
    }
}
