using System.Collections.Generic;

namespace SelraRix.AutoCAD.Drawing
{
    /// <summary>Configuración de una vista de sección, guardada en la definición de su bloque
    /// (<see cref="VistaSeccionStore"/>).</summary>
    public class VistaSeccionConfig
    {
        public static VistaSeccionConfig Default => new VistaSeccionConfig();

        public string Nombre { get; set; } = "Vista";
        /// <summary>Nombre del <see cref="EstiloVista"/>; "" = sin estilo.</summary>
        public string Estilo { get; set; } = "";
        /// <summary>Ancho total de la fajilla en metros, mitad a cada lado de la línea.</summary>
        public double BufferAncho { get; set; } = 20d;
        public List<SuperficieConfig> Superficies { get; set; } = new List<SuperficieConfig>();
        public bool ElevacionManual { get; set; }
        /// <summary>Límites de la grilla en elevación manual; Superior &lt;= Inferior = sin rango guardado.</summary>
        public double CotaSuperior { get; set; }
        public double CotaInferior { get; set; }
        /// <summary>Tamaños resueltos (separaciones, alturas, ancho de columna, escala vertical, rótulos), para que
        /// el bloque los conserve aunque no tenga estilo.</summary>
        public EstiloVista Tamanos { get; set; } = new EstiloVista();

        public void CopiarTamanosDe(EstiloVista e) => Tamanos = e.Clonar();

        /// <summary>El estilo con el nombre de <see cref="Estilo"/>; si no existe, uno con los tamaños guardados.</summary>
        public EstiloVista Resolver(List<EstiloVista> estilos)
        {
            var e = EstilosStore.Buscar(estilos, Estilo);
            if (e != null) return e;
            var propio = Tamanos.Clonar();
            propio.Nombre = Estilo;
            return propio;
        }
    }
}
