namespace SelraRix.AutoCAD.Drawing
{
    /// <summary>Estilo de vista: define los tamaños del dibujo (separaciones, alturas de los textos, ancho de columna,
    /// escala vertical) y qué rótulos se muestran. Los predeterminados son tres: 1:100, 1:200 y 1:500.</summary>
    public class EstiloVista
    {
        /// <summary>Copia independiente (para no mutar el objeto original).</summary>
        public EstiloVista Clonar() => new EstiloVista
        {
            EscalaVertical = EscalaVertical,
            MostrarNombreSondeo = MostrarNombreSondeo, MostrarMaterial = MostrarMaterial,
            MostrarSuperficie = MostrarSuperficie, MostrarRotuloPuntoRef = MostrarRotuloPuntoRef, MostrarProfundidadNF = MostrarProfundidadNF,
            Nombre = Nombre, SeparacionX = SeparacionX, SeparacionY = SeparacionY,
            AlturaTextoInferior = AlturaTextoInferior, SeparacionInferior = SeparacionInferior,
            AlturaTextoLateral = AlturaTextoLateral, SeparacionLateral = SeparacionLateral,
            AlturaTextoTitulo = AlturaTextoTitulo, SeparacionTitulo = SeparacionTitulo,
            SeparacionSubtitulo = SeparacionSubtitulo, AlturaTextoInterno = AlturaTextoInterno,
            AnchoColumna = AnchoColumna,
        };

        /// <summary>Estilo nuevo a partir de una altura de texto única: las alturas inferior y lateral la toman tal cual, el título es 10/7 de ella y las separaciones se derivan de ella.</summary>
        public static EstiloVista Derivar(string nombre, double alturaTexto, double separacionY, double separacionX, double alturaInterno, double anchoColumna)
        {
            // Bottom, side and subtitle spacing all share this one value. The title spacing uses
            // its own factor.
            var sep = alturaTexto * MedidasPapel.FactorSeparacionValores * MedidasPapel.AjusteSeparacion;
            return new EstiloVista
            {
                Nombre = nombre,
                SeparacionX = separacionX,
                SeparacionY = separacionY,
                AlturaTextoInferior = alturaTexto,
                SeparacionInferior = sep,
                AlturaTextoLateral = alturaTexto,
                SeparacionLateral = sep,
                AlturaTextoTitulo = alturaTexto * MedidasPapel.FactorTitulo,
                SeparacionTitulo = alturaTexto * MedidasPapel.FactorSeparacionTitulo * MedidasPapel.AjusteSeparacion,
                SeparacionSubtitulo = sep,
                AlturaTextoInterno = alturaInterno,
                AnchoColumna = anchoColumna,
            };
        }

        /// <summary>
        /// Builds a new array of new objects on every call, so callers can edit or save the result
        /// freely. Text height and column width grow with the scale: 0.35/1 at 1:100, 0.7/2 at
        /// 1:200, 1.75/5 at 1:500. The X/Y separations (5/2, 10/5, 25/10) follow their own steps.
        /// </summary>
        public static EstiloVista[] Predeterminados() => new[]
        {
            Derivar("Sección 1:100", 0.35, 2d, 5d, 0.35, 1d),
            Derivar("Sección 1:200", 0.7, 5d, 10d, 0.7, 2d),
            Derivar("Sección 1:500", 1.75, 10d, 25d, 1.75, 5d),
        };

        /// <summary>
        /// These initializers are what a plain new EstiloVista() gets. EstilosStore.Leer falls back
        /// to them for any key missing from the current schema, so they differ from Predeterminados
        /// (0.25 vs 0.35 text height). A new property must also be added to Clonar and to both Leer
        /// and Guardar in EstilosStore.
        /// </summary>
        public string Nombre { get; set; } = "";
        public double SeparacionX { get; set; } = 10d;
        public double SeparacionY { get; set; } = 5d;
        public double AlturaTextoInferior { get; set; } = 0.25d; 
        public double SeparacionInferior { get; set; } = 0.54d;
        public double AlturaTextoLateral { get; set; } = 0.25d; 
        public double SeparacionLateral { get; set; } = 0.54d;
        public double AlturaTextoTitulo { get; set; } = 0.36d; 
        public double SeparacionTitulo { get; set; } = 0.89d; 
        public double SeparacionSubtitulo { get; set; } = 0.54d; 
        public double AlturaTextoInterno { get; set; } = 0.25d; 
        public double AnchoColumna { get; set; } = 1.5d;
        /// <summary>Escala vertical de visualización.</summary>
        public double EscalaVertical { get; set; } = 1d;
        /// <summary>Interruptores de visibilidad del estilo: cada uno oculta sólo el texto correspondiente.</summary>
        public bool MostrarNombreSondeo { get; set; } = true;
        public bool MostrarMaterial { get; set; } = true;
        public bool MostrarSuperficie { get; set; } = true;
        public bool MostrarRotuloPuntoRef { get; set; } = true;
        public bool MostrarProfundidadNF { get; set; } = true;
    }
}
