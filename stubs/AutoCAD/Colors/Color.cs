// Stand-in de AutoCAD: color de entidad (Autodesk.AutoCAD.Colors), por índice ACI o RGB.
using System.Globalization;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195 }

    public sealed class Color
    {
        private Color(ColorMethod metodo, short indice, byte r, byte g, byte b)
        {
            ColorMethod = metodo; ColorIndex = indice; Red = r; Green = g; Blue = b;
        }

        public ColorMethod ColorMethod { get; }
        /// <summary>0 = PorBloque, 256 = PorCapa; en un color RGB vale 7 (sin tabla ACI en el stand-in).</summary>
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;

        public static Color FromColorIndex(ColorMethod method, short index) =>
            method == ColorMethod.ByLayer || index == 256 ? new(ColorMethod.ByLayer, 256, 0, 0, 0)
            : method == ColorMethod.ByBlock || index == 0 ? new(ColorMethod.ByBlock, 0, 0, 0, 0)
            : new(ColorMethod.ByAci, index, 0, 0, 0);

        public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, 7, red, green, blue);

        public override string ToString() => ColorMethod switch
        {
            ColorMethod.ByLayer => "BYLAYER",
            ColorMethod.ByBlock => "BYBLOCK",
            ColorMethod.ByColor => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", Red, Green, Blue),
            _ => ColorIndex.ToString(CultureInfo.InvariantCulture)
        };
    }
}
