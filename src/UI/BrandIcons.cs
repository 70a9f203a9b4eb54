using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.ApplicationServices;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace SelraRix.AutoCAD.UI
{
    /// <summary>
    /// Loads the brand icons from embedded SVG resources and keeps them in memory.
    /// </summary>
    internal static class BrandIcons
    {
        /// <summary>
        /// These values are manifest resource names. They must match the embedded names exactly, or
        /// loading throws.
        /// </summary>
        public const string Logo                = "SelraRix.Logo.svg";
        public const string OpenFolder          = "SelraRix.OpenFolder.svg";
        public const string Draw                = "SelraRix.Draw.svg";
        public const string Style               = "SelraRix.Style.svg";
        public const string Import              = "SelraRix.Import.svg";
        public const string Update              = "SelraRix.Update.svg";
        // Icono del botón "Ajustar Excel del proyecto".
        public const string Database            = "SelraRix.Database.svg";
        public const string SectionLine         = "SelraRix.SectionLine.svg";
        public const string SectionView         = "SelraRix.SectionView.svg";
        public const string SectionEdit         = "SelraRix.SectionEdit.svg";
        // Icono del botón "Todas las secciones": líneas de sección varias con
        // perfiles alrededor, indicando que dibuja todas las secciones en una sola pasada.
        public const string SectionMultiView    = "SelraRix.SectionMultiView.svg";
        public const string BoreholeLoc         = "SelraRix.BoreholeLoc.svg";
        // Icono del comando BH_NUEVO (inserción guiada de sondeo nuevo): misma
        // grilla de sondeo con un "+" verde superpuesto para diferenciarlo visualmente
        // de BH_UBICAR (inserción de ubicación en un bloque ya existente).
        public const string BoreholeNew         = "SelraRix.BoreholeNew.svg";
        // Icono del comando puntos de interés (punto de inspección/referencia genérico,
        // sin ligazón a sondeo): pin de mapa, visualmente distinto del icono de sondeo.
        public const string PointRef            = "SelraRix.PointRef.svg";

        private static System.Drawing.Icon? _logoIcon;
        /// <summary>
        /// After one failure, LogoIcon returns null without retrying or logging again.
        /// </summary>
        private static bool _iconoFallo;

        /// <summary>
        /// Rasteriza un recurso .svg embebido a un ImageSource del tamaño pedido.
        /// Cacheado en memoria por (recurso, tamaño); devuelve null si falla.
        /// </summary>
        public static ImageSource? Rasterizado(string recurso, int size)
        {
            // The size is part of the key, so the same SVG at 56 and 32 px gets separate entries.
            // Failures are not stored here, so a later call retries. CargarVector fails fast for a
            // resource that already failed, and each such call logs again.
            var clave = (recurso, size);
            if (Cache._rasterCache.TryGetValue(clave, out var ya)) return ya;
            try
            {
                var bmp = Rasterizar(CargarVector(recurso), size);
                Cache._rasterCache[clave] = bmp;
                return bmp;
            }
            catch (Exception ex) { LogFallo(recurso, ex); return null; }
        }

        /// <summary>
        /// Icono del plugin para la barra de título de los formularios: el mismo SVG
        /// del logo rasterizado a 32x32 y cacheado. Si el recurso no se puede cargar,
        /// devuelve null y el formulario queda con el ícono por defecto de WinForms.
        /// </summary>
        public static System.Drawing.Icon? LogoIcon()
        {
            if (_logoIcon != null) return _logoIcon;
            if (_iconoFallo) return null;
            try
            {
                _logoIcon = CrearLogoIcon();
                return _logoIcon;
            }
            catch (Exception ex)
            {
                _iconoFallo = true;
                LogFallo("icono de la barra de título", ex);
                return null;
            }
        }

        // Cuerpo WPF del icono, aparte para que un entorno sin WPF falle dentro del try de LogoIcon.
        private static System.Drawing.Icon CrearLogoIcon()
        {
            var rtb = Rasterizar(CargarVector(Logo), 32);
            // Se pasa por PNG para que el Bitmap de System.Drawing conserve el
            // canal alfa antes de generar el icono con GetHicon.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            ms.Position = 0;
            using var bmpTemp  = new System.Drawing.Bitmap(ms);
            // The icon wraps a GDI handle. It is built once and kept in _logoIcon for every form.
            return System.Drawing.Icon.FromHandle(bmpTemp.GetHicon());
        }

        /// <summary>
        /// Rasteriza un DrawingImage a un RenderTargetBitmap cuadrado del tamaño pedido,
        /// centrado y escalado conservando la proporción, en PixelFormats.Pbgra32 para
        /// conservar la transparencia.
        /// </summary>
        private static RenderTargetBitmap Rasterizar(DrawingImage vector, int tamaño)
        {
            var r     = vector.Drawing.Bounds;
            // With 100x50 bounds and size 32, the scale is 0.32, giving 32x16 drawn at x 0, y 8.
            // Empty or zero-sized bounds use a scale of 1.
            var escala = r.Width <= 0 || r.Height <= 0 ? 1.0 : Math.Min(tamaño / r.Width, tamaño / r.Height);
            double w = r.Width * escala, h = r.Height * escala;
            double x = (tamaño - w) / 2.0, y = (tamaño - h) / 2.0;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
                dc.DrawImage(vector, new System.Windows.Rect(x, y, w, h));
            // At 96 DPI one WPF unit equals one pixel, so the bitmap is exactly the requested
            // size.
            var rtb = new RenderTargetBitmap(tamaño, tamaño, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            // Freezing makes the bitmap read-only, so the cached instance can be shared by every
            // caller.
            rtb.Freeze();
            return rtb;
        }

        private static DrawingImage CargarVector(string recurso)
        {
            if (Cache._vectorCache.TryGetValue(recurso, out var ya)) return ya;
            // A resource that failed once is never read again; it throws immediately for the rest
            // of the session.
            if (_vectorFallo.Contains(recurso))
                throw new InvalidOperationException($"Carga de '{recurso}' ya falló antes.");
            try
            {
                using var stream = typeof(BrandIcons).Assembly.GetManifestResourceStream(recurso)
                    ?? throw new InvalidOperationException($"Recurso embebido '{recurso}' no encontrado.");
                var reader = new FileSvgReader(new WpfDrawingSettings(), false);
                var img    = new DrawingImage(reader.Read(stream));
                img.Freeze();
                Cache._vectorCache[recurso] = img;
                return img;
            }
            catch { _vectorFallo.Add(recurso); throw; }
        }

        private static void LogFallo(string que, Exception ex)
        {
            try
            {
                // With no active document nothing is written. The empty catch keeps a logging
                // failure from escaping the caller's own catch.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[🚀 SelraRix] No se pudo generar el {que}: {ex.Message}\n");
            }
            catch { }
        }

        /// <summary>
        /// Holds only strings, so it stays outside Cache.
        /// </summary>
        private static readonly HashSet<string>                  _vectorFallo = new();

        // Los cachés de tipos WPF van aparte: así BrandIcons se carga aunque no haya WPF (Mono).
        private static class Cache
        {
            /// <summary>
            /// Nested static fields are initialized on first use of Cache, so WPF types load only
            /// when an icon is actually requested.
            /// </summary>
            internal static readonly Dictionary<string, DrawingImage> _vectorCache = new();
            internal static readonly Dictionary<(string, int), ImageSource> _rasterCache = new();
        }
    }
}
