// Parte del stand-in de AutoCAD: el comando GRIPS, que solo existe en el stand-in. Hace lo que hace la
// edición con pinzamientos de AutoCAD al arrastrar un pinzamiento: pide la entidad (handle), el número del
// pinzamiento (desde 0, en el orden en que los da la entidad, es decir sus GripOverrule registrados o sus
// pinzamientos propios) y el punto de destino, y
// llama a los overrules como AutoCAD (GetGripPoints, GripStart, MoveGripPointsAt, GripEnd).
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    internal static class Pinzamientos
    {
        internal static void Editar(Document doc)
        {
            var ed = doc.Editor;
            var per = ed.GetEntity(new PromptEntityOptions("\nSeleccione el objeto: "));
            if (per.Status != PromptStatus.OK) return;

            using var tr = doc.Database.TransactionManager.StartTransaction();
            var ent = (Entity)tr.GetObject(per.ObjectId, OpenMode.ForWrite);
            // La entidad pasa por la cadena de GripOverrule registrados (Overrule.Registrados) o da los suyos.
            var lista = new GripDataCollection();
            ent.GetGripPoints(lista, 1.0, 5, new Vector3d(0, 0, 1), GetGripPointsFlags.GripPointsOnly);
            if (lista.Count == 0)
            {
                ed.WriteMessage("\nEl objeto no tiene pinzamientos.");
                return;
            }
            for (int i = 0; i < lista.Count; i++)
            {
                var p = lista[i].GripPoint;
                ed.WriteMessage(string.Format(CultureInfo.InvariantCulture, "\n  {0}: {1:0.####},{2:0.####},{3:0.####}", i, p.X, p.Y, p.Z));
            }

            var pn = ed.GetDouble(new PromptDoubleOptions($"\nPinzamiento [0-{lista.Count - 1}]: ") { AllowNegative = false });
            if (pn.Status != PromptStatus.OK) return;
            int n = (int)pn.Value;
            if (n >= lista.Count)
            {
                ed.WriteMessage("\nNo hay ese pinzamiento.");
                return;
            }
            var grip = lista[n];
            var pd = ed.GetPoint(new PromptPointOptions("\nPunto de destino: ") { UseBasePoint = true, BasePoint = grip.GripPoint });
            if (pd.Status != PromptStatus.OK) return;

            grip.OnGripStatusChanged(per.ObjectId, GripData.Status.GripStart);
            ent.MoveGripPointsAt(new GripDataCollection { grip }, pd.Value - grip.GripPoint, default);
            tr.Commit();
            grip.OnGripStatusChanged(per.ObjectId, GripData.Status.GripEnd);
        }
    }
}
