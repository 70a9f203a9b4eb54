// Stand-in de AutoCAD: registro de overrules (Autodesk.AutoCAD.Runtime.Overrule).
// Consulta para el anfitrión (edición por grips, dibujo):
//   public static IEnumerable<Overrule> Overrule.Registrados(RXObject subject)
// devuelve, en el orden de la cadena, los overrules registrados para la clase del objeto (o una base)
// cuyo IsApplicable(subject) es true; vacío si Overruling es false. Entity.GetGripPoints/MoveGripPointsAt
// y Drawable.WorldDraw ya recorren esa cadena (el base.X de cada overrule pasa al siguiente).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Runtime
{
    public abstract class Overrule : RXObject
    {
        private static readonly List<(RXClass Clase, Overrule Regla)> Registro = new();

        public static bool Overruling { get; set; }

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool addAtLast)
        {
            if (addAtLast) Registro.Add((targetClass, overrule));
            else Registro.Insert(0, (targetClass, overrule));
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule) =>
            Registro.RemoveAll(r => r.Clase == targetClass && r.Regla == overrule);

        public virtual bool IsApplicable(RXObject overruledSubject) => true;

        public static IEnumerable<Overrule> Registrados(RXObject subject)
        {
            if (!Overruling) return Enumerable.Empty<Overrule>();
            return Registro.Where(r => r.Clase.Tipo.IsInstanceOfType(subject)).Select(r => r.Regla)
                           .Distinct().Where(o => o.IsApplicable(subject)).ToList();
        }

        /// <summary>El overrule de tipo T que sigue a <paramref name="despues"/> en la cadena (el primero si es null).</summary>
        internal static T? Siguiente<T>(RXObject subject, Overrule? despues) where T : Overrule
        {
            var cadena = Registrados(subject).OfType<T>().ToList();
            int i = despues == null ? 0 : cadena.IndexOf((T)despues) + 1;
            return (despues != null && i == 0) || i >= cadena.Count ? null : cadena[i];
        }
    }
}
