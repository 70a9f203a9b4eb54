using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace SelraRix.AutoCAD.Drawing
{
    /// <summary>
    /// Configuración de una vista de sección, guardada en el diccionario de extensión de la DEFINICIÓN de su
    /// bloque (así viaja con el bloque). Un Xrecord "SelraRix_Vista": código 70 = versión, después pares
    /// (1, clave) + (tipo, valor), como <see cref="EstilosStore"/>. Los tamaños van con la clave "T" + el nombre de
    /// la propiedad de <see cref="EstiloVista"/>; las superficies con "S{i}N", "S{i}CP", "S{i}CS", "S{i}C" (RGB).
    /// </summary>
    public static class VistaSeccionStore
    {
        private const string Key = "SelraRix_Vista";
        private const short Version = 1;

        // Propiedades de tamaño y de rótulos del estilo (todas menos el nombre).
        private static readonly System.Reflection.PropertyInfo[] Tamanos = typeof(EstiloVista).GetProperties()
            .Where(p => p.PropertyType == typeof(double) || p.PropertyType == typeof(bool)).ToArray();

        /// <summary>La configuración guardada en la definición; null si no tiene.</summary>
        public static VistaSeccionConfig? Leer(Transaction tr, ObjectId btrId)
        {
            var vals = SeccionStore.LeerDeExtension(tr, btrId, Key);
            if (vals == null || vals.Length == 0 || vals[0].TypeCode != 70) return null;

            var campos = new Dictionary<string, object>(StringComparer.Ordinal);
            for (int k = 1; k + 1 < vals.Length; k += 2)
            {
                if (vals[k].TypeCode != 1) break;
                campos[vals[k].Value as string ?? ""] = vals[k + 1].Value;
            }
            string Texto(string clave) => campos.TryGetValue(clave, out var v) ? v as string ?? "" : "";
            double Num(string clave) => campos.TryGetValue(clave, out var v) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0;

            var cfg = new VistaSeccionConfig
            {
                Nombre = Texto("N"),
                Estilo = Texto("E"),
                BufferAncho = campos.ContainsKey("B") ? Num("B") : VistaSeccionConfig.Default.BufferAncho,
                ElevacionManual = Num("M") != 0,
                CotaSuperior = Num("CS"),
                CotaInferior = Num("CI"),
            };
            foreach (var p in Tamanos)
            {
                if (!campos.TryGetValue("T" + p.Name, out var v)) continue;
                p.SetValue(cfg.Tamanos, p.PropertyType == typeof(bool) ? Convert.ToInt16(v) != 0 : (object)Convert.ToDouble(v, CultureInfo.InvariantCulture));
            }
            for (int i = 0; campos.ContainsKey($"S{i}N"); i++)
            {
                int rgb = (int)Num($"S{i}C");
                string sec = Texto($"S{i}CS");
                cfg.Superficies.Add(new SuperficieConfig
                {
                    Nombre = Texto($"S{i}N"), CapaPrincipal = Texto($"S{i}CP"), CapaSecundaria = sec.Length > 0 ? sec : null,
                    R = (byte)((rgb >> 16) & 0xFF), G = (byte)((rgb >> 8) & 0xFF), B = (byte)(rgb & 0xFF),
                });
            }
            return cfg;
        }

        /// <summary>Guarda la configuración en la definición del bloque (reemplaza la anterior).</summary>
        public static void Guardar(Transaction tr, ObjectId btrId, VistaSeccionConfig cfg)
        {
            var valores = new List<TypedValue> { new TypedValue(70, Version) };
            void Par(string clave, int codigo, object valor) { valores.Add(new TypedValue((int)DxfCode.Text, clave)); valores.Add(new TypedValue(codigo, valor)); }
            Par("N", (int)DxfCode.Text, cfg.Nombre ?? "");
            Par("E", (int)DxfCode.Text, cfg.Estilo ?? "");
            Par("B", (int)DxfCode.Real, cfg.BufferAncho);
            Par("M", (int)DxfCode.Int16, (short)(cfg.ElevacionManual ? 1 : 0));
            Par("CS", (int)DxfCode.Real, cfg.CotaSuperior);
            Par("CI", (int)DxfCode.Real, cfg.CotaInferior);
            foreach (var p in Tamanos)
            {
                object v = p.GetValue(cfg.Tamanos)!;
                if (v is bool b) Par("T" + p.Name, (int)DxfCode.Int16, (short)(b ? 1 : 0));
                else Par("T" + p.Name, (int)DxfCode.Real, (double)v);
            }
            int i = 0;
            foreach (var s in cfg.Superficies)
            {
                Par($"S{i}N", (int)DxfCode.Text, s.Nombre ?? "");
                Par($"S{i}CP", (int)DxfCode.Text, s.CapaPrincipal ?? "");
                Par($"S{i}CS", (int)DxfCode.Text, s.CapaSecundaria ?? "");
                Par($"S{i}C", (int)DxfCode.Real, (double)((s.R << 16) | (s.G << 8) | s.B));
                i++;
            }
            SeccionStore.GuardarEnExtension(tr, btrId, Key, new ResultBuffer(valores.ToArray()));
        }
    }
}
