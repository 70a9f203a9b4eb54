// Stand-in de SharpVectors (no se sirve en NuGet aquí): solo FileSvgReader y WpfDrawingSettings,
// como los llama BrandIcons. Lee el tamaño del SVG y devuelve un dibujo vacío de ese tamaño.
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace SharpVectors.Renderers.Wpf
{
    /// <summary>Stand-in: ajustes del render WPF (ninguno se usa).</summary>
    public sealed class WpfDrawingSettings
    {
    }
}

namespace SharpVectors.Converters
{
    using SharpVectors.Renderers.Wpf;

    /// <summary>Stand-in: lector de SVG que solo conserva el tamaño del documento.</summary>
    public sealed class FileSvgReader
    {
        public FileSvgReader(WpfDrawingSettings settings, bool isEmbedded) { }

        public DrawingGroup Read(Stream stream)
        {
            XElement svg = XDocument.Load(stream).Root!;
            double ancho = Medida((string?)svg.Attribute("width"));
            double alto = Medida((string?)svg.Attribute("height"));
            var grupo = new DrawingGroup();
            // Un rectángulo transparente fija los límites del dibujo vacío.
            grupo.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new Rect(0, 0, ancho, alto))));
            return grupo;
        }

        private static double Medida(string? texto)
        {
            texto = (texto ?? "").Trim().Replace("px", "");
            return double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
        }
    }
}
