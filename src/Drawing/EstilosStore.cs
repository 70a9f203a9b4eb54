using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SelraRix.AutoCAD.Drawing
{
    /// <summary>
    /// Estilos de vista guardados EN EL DIBUJO (bajo el nombre "SelraRix" del diccionario de objetos con
    /// nombre), para que la biblioteca viaje con cada .dwg. Va dentro de un ÚNICO registro Xrecord (no uno por
    /// estilo) para mantener el formato plano y simple.
    ///
    /// Codificación dentro del XRecord: código 70 = versión del esquema (primer valor); después pares
    /// (1, clave) + (tipo, valor): "E{i}N" → string (nombre del estilo); "E{i}{campo}" → double (40) para las
    /// alturas, separaciones, ancho de columna y escala vertical, e int16 (70) para los interruptores de
    /// visibilidad (1/0), para i = 0..n-1 (índice en la lista).
    ///
    /// Migración (sólo lectura): el formato previo guardaba una altura de texto única (E{i}ALG) y una distancia
    /// de grilla (E{i}DG). Si el registro tiene E{i}ALG, el estilo se deriva de esos valores con
    /// <see cref="EstiloVista.Derivar"/> y después se aplican las claves propias que haya. El guardado
    /// siempre escribe el esquema propio.
    /// </summary>
    public static class EstilosStore
    {
        /// <summary>
        /// Existing drawings are found by these two names and only this one Xrecord. Renaming
        /// either leaves the stored styles unread.
        /// </summary>
        private const string DictName = "SelraRix";
        private const string Key = "EstilosVista";
        /// <summary>
        /// Written as the first value, but Leer only checks that the first code is 70 and never
        /// compares the number.
        /// </summary>
        private const short Version = 1;

        /// <summary>
        /// Index and suffix are joined without a separator, e.g. "E0N" or "E12SX". Suffixes must be
        /// distinct and must not start with a digit, or index 1 + "2N" would read as index 12.
        /// </summary>
        private static string Clave(int i, string campo) => $"E{i}{campo}";

        // Sufijos (por estilo, bajo la clave "E{i}{sufijo}").
        private const string SufNombre = "N";
        private const string SufSepX = "SX";
        private const string SufSepY = "SY";
        private const string SufAltInferior = "AIN";
        private const string SufSepInferior = "SIN";
        private const string SufAltLateral = "ALA";
        private const string SufSepLateral = "SLA";
        private const string SufAltTitulo = "ATI";
        private const string SufSepTitulo = "STI";
        private const string SufSepSubtitulo = "SSU";
        private const string SufAltInterno = "ALI";
        private const string SufAnchoCol = "ANC";
        private const string SufEscalaV = "EV";
        private const string SufVerNombre = "VNS";
        private const string SufVerMaterial = "VMA";
        private const string SufVerSuperficie = "VSU";
        private const string SufVerPuntoRef = "VPR";
        private const string SufVerNF = "VNF";
        // Formato previo (sólo lectura): distancia de grilla y altura de texto única.
        private const string SufDeltaLegado = "DG";
        private const string SufAltGrillaLegado = "ALG";

        /// <summary>Lee los estilos del dibujo (lista vacía si no hay ninguno / esquema no reconocido).</summary>
        public static List<EstiloVista> Leer(Database db)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var res = Leer(tr, db);
            tr.Commit();
            return res;
        }

        /// <summary>Igual que Leer(Database) pero dentro de una transacción ya abierta.</summary>
        public static List<EstiloVista> Leer(Transaction tr, Database db)
        {
            var res = new List<EstiloVista>();
            var dictOn = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!dictOn.Contains(DictName)) return res;
            var dictTl = (DBDictionary)tr.GetObject(dictOn.GetAt(DictName), OpenMode.ForRead);
            if (!dictTl.Contains(Key)) return res;
            var xr = (Xrecord)tr.GetObject(dictTl.GetAt(Key), OpenMode.ForRead);
            var vals = xr.Data?.AsArray();
            // No dictionary, no Xrecord, empty data, or a first value that isn't code 70 all give
            // an empty list, never an exception.
            if (vals == null || vals.Length == 0 || vals[0].TypeCode != 70) return res;

            var campos = new Dictionary<string, object>(StringComparer.Ordinal);
            // Pairs start after the version value. An unpaired trailing value is ignored, and the
            // scan stops at the first key not stored as code 1, dropping everything after it. A
            // repeated key keeps its last value.
            for (int k = 1; k + 1 < vals.Length; k += 2)
            {
                if (vals[k].TypeCode != 1) break;
                campos[vals[k].Value as string ?? ""] = vals[k + 1].Value;
            }

            // Lee un campo double; si la clave no aparece, devuelve el valor por defecto pasado.
            double Num(string suf, double porDefecto, int i) => campos.TryGetValue(Clave(i, suf), out var v)
                ? XrecordConversores.ADoublePositivo(v, porDefecto) : porDefecto;
            // Bool guardado como entero (1/0); si falta la clave o es nula, el valor por defecto.
            bool Ver(string suf, bool porDefecto, int i) => campos.TryGetValue(Clave(i, suf), out var v) && v is not null
                ? Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture) != 0 : porDefecto;

            int i = 0;
            // Styles must be numbered contiguously from E0. The first missing E{i}N ends the read,
            // so entries after a gap are never seen.
            while (campos.ContainsKey(Clave(i, SufNombre)))
            {
                var nombre = (XrecordConversores.TextoONull(campos[Clave(i, SufNombre)]) ?? "");
                EstiloVista v;
                // A legacy record derives every size from ALG and DG. Any current-schema keys
                // present then override the derived values below.
                if (campos.ContainsKey(Clave(i, SufAltGrillaLegado)))
                {
                    // DG becomes SeparacionY and twice DG becomes SeparacionX. E.g. DG 5 gives Y 5
                    // and X 10.
                    v = EstiloVista.Derivar(nombre, Num(SufAltGrillaLegado, 0.25, i), Num(SufDeltaLegado, 5d, i),
                        Num(SufDeltaLegado, 5d, i) * 2d, Num(SufAltInterno, 0.25, i), Num(SufAnchoCol, 1.5, i));
                }
                else
                {
                    v = new EstiloVista();
                    v.Nombre = nombre;
                }
                v.SeparacionX = Num(SufSepX, v.SeparacionX, i);
                v.SeparacionY = Num(SufSepY, v.SeparacionY, i);
                v.SeparacionInferior = Num(SufSepInferior, v.SeparacionInferior, i);
                v.SeparacionLateral = Num(SufSepLateral, v.SeparacionLateral, i);
                v.SeparacionTitulo = Num(SufSepTitulo, v.SeparacionTitulo, i);
                v.SeparacionSubtitulo = Num(SufSepSubtitulo, v.SeparacionSubtitulo, i);
                v.AlturaTextoInferior = Num(SufAltInferior, v.AlturaTextoInferior, i);
                v.AlturaTextoLateral = Num(SufAltLateral, v.AlturaTextoLateral, i);
                v.AlturaTextoTitulo = Num(SufAltTitulo, v.AlturaTextoTitulo, i);
                v.AlturaTextoInterno = Num(SufAltInterno, v.AlturaTextoInterno, i);
                v.AnchoColumna = Num(SufAnchoCol, v.AnchoColumna, i);
                v.EscalaVertical = Num(SufEscalaV, v.EscalaVertical, i);
                v.MostrarNombreSondeo = Ver(SufVerNombre, v.MostrarNombreSondeo, i);
                v.MostrarMaterial = Ver(SufVerMaterial, v.MostrarMaterial, i);
                v.MostrarSuperficie = Ver(SufVerSuperficie, v.MostrarSuperficie, i);
                v.MostrarRotuloPuntoRef = Ver(SufVerPuntoRef, v.MostrarRotuloPuntoRef, i);
                v.MostrarProfundidadNF = Ver(SufVerNF, v.MostrarProfundidadNF, i);
                // A blank name skips only this entry. The index still advances, so later styles
                // are still read.
                if (!string.IsNullOrWhiteSpace(v.Nombre)) res.Add(v);
                i++;
            }
            return res;
        }

        /// <summary>Como <see cref="Leer(Transaction, Database)"/> pero devuelve siempre algo: si el dibujo no tiene estilos guardados, los predeterminados.</summary>
        public static List<EstiloVista> LeerConPredeterminados(Transaction tr, Database db)
        {
            var res = Leer(tr, db);
            // Unlike AsegurarPredeterminados, this does not write the defaults into the drawing.
            if (res.Count == 0) res.AddRange(EstiloVista.Predeterminados());
            return res;
        }

        public static List<EstiloVista> LeerConPredeterminados(Database db)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var res = LeerConPredeterminados(tr, db);
            tr.Commit();
            return res;
        }

        /// <summary>Guarda la lista completa de estilos en el dibujo (reemplaza lo anterior). Bloquea el documento antes de abrir la transacción.</summary>
        public static void Guardar(Document doc, IEnumerable<EstiloVista> estilos)
        {
            // Declared before the transaction, so it is disposed after it and the lock covers the
            // commit.
            using var _ = doc.LockDocument();
            Database db = doc.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            DBDictionary dictTl;
            if (nod.Contains(DictName)) dictTl = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);
            else { dictTl = new DBDictionary(); nod.SetAt(DictName, dictTl); tr.AddNewlyCreatedDBObject(dictTl, true); }

            // Leer rejects any record whose first value is not code 70, so this must stay first.
            var valores = new List<TypedValue> { new TypedValue(70, Version) };
            // Every key goes out as code 1 because Leer stops at the first key with another code.
            void Str(string clave, string valor) { valores.Add(new TypedValue((int)DxfCode.Text, clave)); valores.Add(new TypedValue((int)DxfCode.Text, valor)); }
            void Dbl(string clave, double valor) { valores.Add(new TypedValue((int)DxfCode.Text, clave)); valores.Add(new TypedValue((int)DxfCode.Real, valor)); }
            // Stored as Int16 1/0. Leer treats any nonzero value as true.
            void Bool(string clave, bool valor) { valores.Add(new TypedValue((int)DxfCode.Text, clave)); valores.Add(new TypedValue((int)DxfCode.Int16, (short)(valor ? 1 : 0))); }

            // The index restarts at 0 and rises by one per style, giving the contiguous numbering
            // Leer needs. The whole record is rebuilt, so removed styles and legacy keys
            // disappear.
            int i = 0;
            foreach (var v in estilos)
            {
                Str(Clave(i, SufNombre), v.Nombre);
                Dbl(Clave(i, SufSepX), v.SeparacionX);
                Dbl(Clave(i, SufSepY), v.SeparacionY);
                Dbl(Clave(i, SufAltInferior), v.AlturaTextoInferior);
                Dbl(Clave(i, SufSepInferior), v.SeparacionInferior);
                Dbl(Clave(i, SufAltLateral), v.AlturaTextoLateral);
                Dbl(Clave(i, SufSepLateral), v.SeparacionLateral);
                Dbl(Clave(i, SufAltTitulo), v.AlturaTextoTitulo);
                Dbl(Clave(i, SufSepTitulo), v.SeparacionTitulo);
                Dbl(Clave(i, SufSepSubtitulo), v.SeparacionSubtitulo);
                Dbl(Clave(i, SufAltInterno), v.AlturaTextoInterno);
                Dbl(Clave(i, SufAnchoCol), v.AnchoColumna);
                Dbl(Clave(i, SufEscalaV), v.EscalaVertical);
                Bool(Clave(i, SufVerNombre), v.MostrarNombreSondeo);
                Bool(Clave(i, SufVerMaterial), v.MostrarMaterial);
                Bool(Clave(i, SufVerSuperficie), v.MostrarSuperficie);
                Bool(Clave(i, SufVerPuntoRef), v.MostrarRotuloPuntoRef);
                Bool(Clave(i, SufVerNF), v.MostrarProfundidadNF);
                i++;
            }
            var data = new ResultBuffer(valores.ToArray());
            // An existing Xrecord is overwritten in place rather than replaced.
            if (dictTl.Contains(Key)) ((Xrecord)tr.GetObject(dictTl.GetAt(Key), OpenMode.ForWrite)).Data = data;
            else { var xr = new Xrecord { Data = data }; dictTl.SetAt(Key, xr); tr.AddNewlyCreatedDBObject(xr, true); }
            tr.Commit();
        }

        /// <summary>Devuelve los estilos del dibujo; si no hay ninguno, guarda los predeterminados y los devuelve.</summary>
        public static List<EstiloVista> AsegurarPredeterminados(Document doc)
        {
            var existentes = Leer(doc.Database);
            if (existentes.Count > 0) return existentes;
            // The list returned is the same set of instances that was just saved.
            var pred = EstiloVista.Predeterminados().ToList();
            Guardar(doc, pred);
            return pred;
        }

        /// <summary>El estilo del dibujo con ese nombre, o null.</summary>
        public static EstiloVista Buscar(IEnumerable<EstiloVista> estilos, string nombre) =>
            string.IsNullOrWhiteSpace(nombre) ? null : estilos.FirstOrDefault(e => string.Equals(e.Nombre, nombre, StringComparison.OrdinalIgnoreCase));

        /// <summary>El nombre base si está libre; si no, el primero de la forma "Base (n)" que no esté usado en la lista.</summary>
        public static string PrimerNombreLibre(IEnumerable<EstiloVista> estilos, string baseNombre)
        {
            // Comparison ignores case, so "sección 1:100" counts as taken for "Sección 1:100",
            // giving "Sección 1:100 (1)". The loop always ends because the set is finite.
            var usados = new HashSet<string>(estilos.Select(e => e.Nombre), StringComparer.OrdinalIgnoreCase);
            if (!usados.Contains(baseNombre)) return baseNombre;
            for (int n = 1; ; n++) { var cand = $"{baseNombre} ({n})"; if (!usados.Contains(cand)) return cand; }
        }
    }
}
