using System;
using System.Collections.Generic;
using System.Linq;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD.Drawing
{
    /// <summary>
    /// Reparto de los sondeos en GRUPOS y orden de los grupos en la vista: primero los de estado de obra en el
    /// orden En progreso → Planeados → Pausados → Completados → Cancelados, luego el resto por nombre, y
    /// <see cref="SinGrupo"/> al final. Dentro de cada grupo se conserva el orden de entrada. Puro (sin AutoCAD).
    /// </summary>
    public static class GruposSondeo
    {
        /// <summary>
        /// Serves both as a group name and as the marker sorted last. A group column value equal to
        /// it, in any case, joins this group.
        /// </summary>
        public const string SinGrupo = "Sin grupo";

        /// <summary>
        /// Array position is the display order used by Orden. Status codes are matched ignoring
        /// case after trimming.
        /// </summary>
        private static readonly (string estado, string nombre)[] Estados = new[]
        {
            ("in_progress", "En progreso"),
            ("planned", "Planeados"),
            ("paused", "Pausados"),
            ("completed", "Completados"), ("cancelled", "Cancelados"),
        };

        /// <summary>Grupo al que pertenece un sondeo: si hay columna de grupo, su valor (o <see cref="SinGrupo"/> si está vacío); si no, el nombre del estado de obra; si no se reconoce, <see cref="SinGrupo"/>.</summary>
        public static string Resolver(bool hayColumnaGrupo, string grupo, string estado)
        {
            // With a group column the status is ignored, even a recognized one.
            if (hayColumnaGrupo) return string.IsNullOrWhiteSpace(grupo) ? SinGrupo : grupo.Trim();
            var e = (estado ?? "").Trim();
            foreach (var (est, nom) in Estados)
                if (string.Equals(est, e, StringComparison.OrdinalIgnoreCase)) return nom;
            return SinGrupo;
        }

        /// <summary>Reparte los sondeos en grupos. Los grupos de estado van en el orden de los estados, el resto por nombre y los sin grupo al final. Dentro de cada grupo se conserva el orden de entrada.</summary>
        public static IEnumerable<(string Nombre, List<Sondeo> Miembros)> Agrupar(IEnumerable<Sondeo> sondeos) =>
            sondeos.GroupBy(s => s.Grupo, StringComparer.OrdinalIgnoreCase)
                   .OrderBy(g => Orden(g.Key))
                   .ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                   .Select(g => (g.Key, g.ToList()));

        /// <summary>Estilo del grupo: el guardado si existe; si no, el predeterminado.</summary>
        public static EstiloGrupo Estilo(IEnumerable<EstiloGrupo> guardados, string grupo) =>
            guardados.FirstOrDefault(e => string.Equals(e.Grupo, grupo, StringComparison.OrdinalIgnoreCase)) ?? Predeterminado(grupo);

        public static EstiloGrupo Predeterminado(string grupo) =>
            new EstiloGrupo { Grupo = grupo, ColorPorDefecto = true, Simbolo = SimboloPunto.CirculoCruz };

        // Grupos de estado en el orden de Estados → el resto; Sin grupo al final de todo.
        internal static int Orden(string g)
        {
            if (string.Equals(g, SinGrupo, StringComparison.OrdinalIgnoreCase)) return int.MaxValue;
            // Exact, case-sensitive match on the display name. Any other spelling gets
            // Estados.Length (5) and sorts with the named groups.
            var i = Array.FindIndex(Estados, e => e.nombre == g);
            return i >= 0 ? i : Estados.Length;
        }
    }
}
