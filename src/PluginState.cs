using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD
{
    /// <summary>
    /// Session-wide state shared by commands and dialogs. Because it is static, every open drawing
    /// sees the same values until they are reassigned.
    /// </summary>
    public static class PluginState
    {
        /// <summary>
        /// Defaults to false. The dialogs read LicenciaEsPrueba and LicenciaVence only while this
        /// is true.
        /// </summary>
        public static bool   LicenciaActiva { get; set; } = false;
        public static string? CorreoLicencia  { get; set; }

        /// <summary>
        /// True si la licencia activa es una clave de prueba temporal (no de compra).
        /// Se evalua al arranque. Condiciona la vigencia sin tocar LicenciaActiva.
        /// </summary>
        public static bool LicenciaEsPrueba { get; set; } = false;

        /// <summary>
        /// Fecha de vencimiento cuando la licencia es de prueba; null si es de compra.
        /// </summary>
        public static DateTime? LicenciaVence { get; set; } = null;

        public static List<Sondeo> Sondeos { get; set; } = new List<Sondeo>();
        public static List<Sondeo> SondeosADibujar { get; set; } = new List<Sondeo>();
        public static Sondeo? SondeoSeleccionado { get; set; }
        /// <summary>
        /// ObjectId.Null means no section line is preselected.
        /// </summary>
        public static ObjectId LineaSeccionPreseleccionada { get; set; } = ObjectId.Null;

        // Estado del proyecto. El archivo Excel se maneja desde aqui, NO desde el panel:
        // limpiar el panel no debe modificar estas propiedades.
        public static string? RutaExcelActual   { get; set; } = null;

        // Metadatos del proyecto, leidos desde la hoja "SelraRix_Proyecto" del Excel cargado.
        // Nombre es el que se usa para el plano y para los CSV de puntos de interes.
        public static Proyecto? Proyecto { get; set; }
        /// <summary>
        /// A blank project name falls back to the Excel file name, extension included. For example,
        /// Nombre "  " and a path ending in "puente.xlsx" give "puente.xlsx". With neither set, the
        /// result is "(sin nombre)".
        /// </summary>
        public static string NombreProyecto =>
            Proyecto?.Nombre?.Trim() is { Length: > 0 } n ? n :
            (!string.IsNullOrWhiteSpace(RutaExcelActual) ? System.IO.Path.GetFileName(RutaExcelActual) : "(sin nombre)");

        // Opciones de visualizacion del perfil, cargadas desde la hoja SelraRix_Opciones
        // del Excel del proyecto (o defaults silenciosos si falta o esta corrupta).
        public static PerfilOpciones Opciones { get; set; } = new PerfilOpciones();

        /// <summary>
        /// Unidades de las medidas de profundidad en el Excel ("ft" o "m"), mapeadas por
        /// sinónimos canónicos ("profundidad", "descargaprof", "nivelagua"). La app nunca
        /// asume unidad por su cuenta: usa exactamente lo que declara el header de cada hoja.
        /// </summary>
        public static Dictionary<string, string> Unidades { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Campos que deben mapearse como numericos o como texto en el dropdown de
        /// seleccion de litologias, segun el header del Excel.
        /// </summary>
        public static List<string> CamposNumericos { get; set; } = new List<string>();
        public static List<string> CamposTexto { get; set; } = new List<string>();

        /// <summary>
        /// Estilo de material cargado desde la hoja SelraRix_Materiales del Excel del
        /// proyecto, keyed por el texto exacto que aparece en la columna "litologia" del
        /// perfil. Lookup case-insensitive; si un material de los Sondeos no figura aqui se
        /// usa un color neutro + "Sin clasificar" (sin error). Vacio en proyectos sin la hoja.
        /// </summary>
        public static Dictionary<string, MaterialEstilo> Materiales { get; set; }
            = new Dictionary<string, MaterialEstilo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tuneables del perfil (anchos de columna). Cargado del Excel en CargarExcel con
        /// los defaults de V1; clamp + resolucion de "auto" en la propia clase, garantizando
        /// nunca valores fuera de rango.
        /// </summary>
        public static PerfilLayout Layout { get; set; } = PerfilLayout.Default;

        /// <summary>
        /// Configuración de las lecturas de ubicación en el plano. Cargada en el
        /// arranque desde %ProgramData%\TerrioLabs\config.json y luego refrescada por
        /// sondeo con los overrides del Excel del proyecto actual.
        /// </summary>
        public static UbicacionConfig Ubicacion { get; set; } = UbicacionConfig.Default;
    }
}
