namespace SelraRix.AutoCAD.Drawing
{
    /// <summary>Superficie de terreno de una vista de sección: la línea que pasa por los cruces de la sección con
    /// las curvas de nivel de sus capas (cota puesta con TLCOTACURVAS), dibujada en su color.</summary>
    public class SuperficieConfig
    {
        public string Nombre { get; set; } = "";
        /// <summary>Capa de las curvas de nivel (obligatoria).</summary>
        public string CapaPrincipal { get; set; } = "";
        /// <summary>Segunda capa de curvas, opcional (null si no hay).</summary>
        public string? CapaSecundaria { get; set; }
        public byte R { get; set; } = 0;
        public byte G { get; set; } = 160;
        public byte B { get; set; } = 0;

        public SuperficieConfig Clonar() => new SuperficieConfig
        {
            Nombre = Nombre, CapaPrincipal = CapaPrincipal, CapaSecundaria = CapaSecundaria, R = R, G = G, B = B,
        };
    }
}
