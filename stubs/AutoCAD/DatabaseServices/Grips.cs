// Stand-in de AutoCAD: grips y GripOverrule; el base de cada método pasa al siguiente overrule de la cadena
// o, al final, a los grips propios de la entidad (vértices, extremos, centro, punto de inserción).
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [System.Flags] public enum GetGripPointsFlags { GripPointsOnly = 1 }
    [System.Flags] public enum MoveGripPointsFlags { }

    public class GripData
    {
        public enum Status { GripStart = 0, GripEnd = 1, GripAbort = 2 }
        public Point3d GripPoint { get; set; }
        public virtual void OnGripStatusChanged(ObjectId entityId, Status newStatus) { }
    }

    /// <summary>Grip propio de una entidad sin overrule: su número de punto.</summary>
    internal sealed class GripPropio : GripData
    {
        public GripPropio(Entity entidad, int indice) { Entidad = entidad; Indice = indice; }
        public Entity Entidad { get; }
        public int Indice { get; }
    }

    public class GripDataCollection : List<GripData> { }

    public abstract class GripOverrule : Overrule
    {
        public virtual void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize,
                                          Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            var o = Siguiente<GripOverrule>(entity, this);
            if (o != null) o.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
            else entity.GripsPropios(grips);
        }

        public virtual void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            var o = Siguiente<GripOverrule>(entity, this);
            if (o != null) o.MoveGripPointsAt(entity, grips, offset, bitFlags);
            else entity.MoverGripsPropios(grips, offset);
        }
    }
}
