// Stand-in de AutoCAD: dibujo de entidades (Autodesk.AutoCAD.GraphicsInterface); sin pantalla, solo registra las llamadas.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum FillType { FillAlways = 1, FillNever = 2 }

    public abstract class Drawable : RXObject
    {
        /// <summary>Dibuja pasando por la cadena de DrawableOverrule aplicables; sin ellos, el dibujo propio.</summary>
        public bool WorldDraw(WorldDraw wd) =>
            Overrule.Siguiente<DrawableOverrule>(this, null)?.WorldDraw(this, wd) ?? DibujoPropio(wd);

        internal bool DibujoPropio(WorldDraw wd)
        {
            wd.Registro.Add(GetType().Name);
            return true;
        }
    }

    public class DrawableOverrule : Overrule
    {
        public virtual bool WorldDraw(Drawable drawable, WorldDraw wd) =>
            Siguiente<DrawableOverrule>(drawable, this)?.WorldDraw(drawable, wd) ?? drawable.DibujoPropio(wd);
    }

    public class WorldDraw
    {
        public WorldDraw() { Geometry = new WorldGeometry(Registro); }
        /// <summary>Lo dibujado, una línea por llamada ("Polygon 3", "WorldLine …", "Text …", nombre de entidad).</summary>
        public List<string> Registro { get; } = new();
        public WorldGeometry Geometry { get; }
        public SubEntityTraits SubEntityTraits { get; } = new();
    }

    public class WorldGeometry
    {
        private readonly List<string> _registro;
        internal WorldGeometry(List<string> registro) { _registro = registro; }
        public bool Polygon(Point3dCollection points) { _registro.Add("Polygon " + string.Join(" ", points.Select(p => p.ToString()))); return true; }
        public bool WorldLine(Point3d startPoint, Point3d endPoint) { _registro.Add("WorldLine " + startPoint + " " + endPoint); return true; }
        /// <summary>
        /// Nothing is drawn: only the message and position are recorded, and normal, direction,
        /// height, width and oblique are ignored.
        /// </summary>
        public bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message)
        {
            _registro.Add("Text " + message + " " + position);
            return true;
        }
    }

    public class SubEntityTraits
    {
        public FillType FillType { get; set; } = FillType.FillNever;
    }
}
