using System;
using System.Globalization;

namespace SelraRix.AutoCAD.Drawing
{
    /// <summary>Conversión de los valores leídos de un Xrecord (double, short, int o texto).</summary>
    public static class XrecordConversores
    {
        /// <summary>El valor como double positivo y finito; si no lo es, el valor por defecto.</summary>
        public static double ADoublePositivo(object valor, double porDefecto)
        {
            double d;
            try
            {
                d = valor is string s
                    ? double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)
                    : Convert.ToDouble(valor, CultureInfo.InvariantCulture);
            }
            catch { return porDefecto; }
            return double.IsNaN(d) || double.IsInfinity(d) || d <= 0 ? porDefecto : d;
        }

        /// <summary>El valor si es un texto no vacío; si no, null.</summary>
        public static string? TextoONull(object valor) => valor is string s && s.Length > 0 ? s : null;
    }
}
