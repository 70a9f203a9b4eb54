using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD.Drawing
{
    /// <summary>Estilo asignado a un grupo de sondeos: color (o el color por defecto) y símbolo de los puntos.</summary>
    public class EstiloGrupo
    {
        public string Grupo { get; set; } = "";
        public bool ColorPorDefecto { get; set; } = true;
        public byte R { get; set; } = 0;
        public byte G { get; set; } = 0;
        public byte B { get; set; } = 0;
        public SimboloPunto Simbolo { get; set; }
        /// <summary>
        /// Shallow copy. The color and flag members are value types, so changing them on the clone
        /// leaves the original unchanged.
        /// </summary>
        public EstiloGrupo Clonar() => (EstiloGrupo)MemberwiseClone();
    }
}
