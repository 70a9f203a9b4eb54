using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD.Drawing
{
    /// <summary>Un sondeo proyectado sobre una sección: avance a lo largo de la línea (Abscisa), desviación
    /// perpendicular con signo, positiva a la izquierda (Offset), y si cae dentro de la fajilla.</summary>
    public sealed class ProyeccionSondeo
    {
        public ProyeccionSondeo(Sondeo sondeo, double abscisa, double offset, bool dentro)
        {
            Sondeo = sondeo;
            Abscisa = abscisa;
            Offset = offset;
            Dentro = dentro;
        }

        public Sondeo Sondeo { get; }
        public double Abscisa { get; }
        public double Offset { get; }
        public bool Dentro { get; }
    }
}
