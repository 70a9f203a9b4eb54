// Parte del stand-in de AutoCAD: el Editor (línea de comandos). Los mensajes salen por la salida estándar
// (y quedan en Anfitrion.Salida); cada petición lee la línea siguiente: un punto "x,y" o "x,y,z", un número,
// un texto, una palabra clave, o una entidad por su identificador (handle) en hexadecimal, como lo muestra
// LIST. Línea vacía = Intro, "^C" o fin de la entrada = Esc.
using System;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal Editor(Document document) { Document = document; }

        public Document Document { get; }
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        // Sin argumentos el mensaje sale tal cual (puede traer llaves del usuario).
        public void WriteMessage(string message, params object[] parameter) =>
            Anfitrion.Escribir(parameter.Length == 0 ? message : string.Format(message, parameter));

        public void Regen() { }
        public void UpdateScreen() { }

        // La vista actual del dibujo: GetCurrentView da una copia; SetCurrentView la fija.
        private ViewTableRecord _vista = new ViewTableRecord { Width = 100, Height = 100 };
        public ViewTableRecord GetCurrentView() => Copia(_vista);
        public void SetCurrentView(ViewTableRecord value) => _vista = Copia(value);
        private static ViewTableRecord Copia(ViewTableRecord v) =>
            new ViewTableRecord { CenterPoint = v.CenterPoint, Width = v.Width, Height = v.Height };

        public PromptPointResult GetPoint(PromptPointOptions options) =>
            Pedir(options, (s, t) => new PromptPointResult(s, t), null, linea =>
            {
                var partes = linea.Split(',');
                var v = new double[3];
                bool ok = partes.Length is 2 or 3;
                for (int i = 0; ok && i < partes.Length; i++)
                    ok = double.TryParse(partes[i].Trim(), NumberStyles.Float, Inv, out v[i]);
                if (ok) return new PromptPointResult(PromptStatus.OK, "", new Point3d(v[0], v[1], v[2]));
                Anfitrion.Escribir("\nSe requiere un punto o una palabra clave.");
                return null;
            });

        public PromptResult GetString(PromptStringOptions options) =>
            Pedir(options, (s, t) => new PromptResult(s, t), PromptStatus.OK,
                  linea => new PromptResult(PromptStatus.OK, options.AllowSpaces ? linea : linea.Split(' ')[0]));

        public PromptDoubleResult GetDouble(PromptDoubleOptions options) =>
            Pedir(options, (s, t) => new PromptDoubleResult(s, t), options.AllowNone ? PromptStatus.None : null, linea =>
            {
                string? aviso = null;
                if (!double.TryParse(linea, NumberStyles.Float, Inv, out double v)) aviso = "\nSe requiere un valor numérico.";
                else if (v < 0 && !options.AllowNegative) aviso = "\nEl valor debe ser positivo.";
                else if (v == 0 && !options.AllowZero) aviso = "\nEl valor debe ser distinto de cero.";
                if (aviso == null) return new PromptDoubleResult(PromptStatus.OK, "", v);
                Anfitrion.Escribir(aviso);
                return null;
            });

        public PromptResult GetKeywords(PromptKeywordOptions options) =>
            Pedir(options, (s, t) => new PromptResult(s == PromptStatus.Keyword ? PromptStatus.OK : s, t),
                  options.AllowNone ? PromptStatus.None : null, linea =>
                  {
                      Anfitrion.Escribir("\nPalabra clave no válida.");
                      return null;
                  });

        public PromptEntityResult GetEntity(PromptEntityOptions options) =>
            Pedir(options, (s, t) => new PromptEntityResult(s, t), PromptStatus.Error, linea =>
            {
                var db = Document.Database;
                if (!long.TryParse(linea, NumberStyles.HexNumber, Inv, out long h)
                    || !db.TryGetObjectId(new Handle(h), out ObjectId id) || id.IsErased)
                {
                    Anfitrion.Escribir("\nObjeto no encontrado.");
                    return null;
                }
                bool admitido;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var obj = tr.GetObject(id, OpenMode.ForRead);
                    admitido = obj is Entity && options.Admite(obj.GetType());
                    tr.Commit();
                }
                if (admitido) return new PromptEntityResult(PromptStatus.OK, "", id);
                Anfitrion.Escribir(options.Rechazo);
                return null;
            });

        // Muestra la petición y lee líneas hasta una respuesta válida. alVacio: estado que da Intro
        // (null: se vuelve a pedir). Una palabra clave da Keyword con su nombre en StringResult.
        private static T Pedir<T>(PromptOptions o, Func<PromptStatus, string, T> crear, PromptStatus? alVacio,
                                  Func<string, T?> interpretar) where T : PromptResult
        {
            while (true)
            {
                Anfitrion.Escribir(o.Message);
                string? linea = Anfitrion.LeerLinea()?.Trim();
                if (linea is null || linea == "^C")
                {
                    Anfitrion.Escribir("*Cancelar*");
                    return crear(PromptStatus.Cancel, "");
                }
                if (linea.Length == 0)
                {
                    if (alVacio is PromptStatus s) return crear(s, "");
                    continue;
                }
                if (o.Keywords.Buscar(linea) is string clave) return crear(PromptStatus.Keyword, clave);
                if (interpretar(linea) is T r) return r;
            }
        }
    }
}
