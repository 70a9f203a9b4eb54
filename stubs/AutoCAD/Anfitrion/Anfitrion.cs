// Parte del stand-in de AutoCAD: el anfitrión. Abre dibujos, carga el plug-in (sus [CommandMethod] y su
// IExtensionApplication) y hace de línea de comandos: ejecuta comandos por nombre, más LIST, NEW, CLOSE y
// GRIPS (este último solo existe en el stand-in: hace lo que haría la edición con pinzamientos de AutoCAD).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using WinApp = System.Windows.Forms.Application;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Anfitrion
    {
        private static readonly Dictionary<string, MethodInfo> Comandos = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<IExtensionApplication> Extensiones = new List<IExtensionApplication>();
        private static readonly Queue<string> Respuestas = new Queue<string>();
        private static readonly Queue<string> Pendientes = new Queue<string>();
        private static readonly StringBuilder _salida = new StringBuilder();
        // Mientras corre Correr: las líneas que lee el hilo de la entrada (null = fin de la entrada).
        private static BlockingCollection<string?>? _entrada;
        private static bool _fin, _eco;

        public static string Salida => _salida.ToString();
        public static void LimpiarSalida() => _salida.Clear();

        // Deja el anfitrión como recién abierto, con un dibujo nuevo. El plug-in cargado antes se termina
        // (Terminate, como al salir de AutoCAD) para que vuelva a registrarse limpio.
        public static Document Iniciar()
        {
            foreach (var ext in Extensiones)
            {
                try { ext.Terminate(); } catch { }
            }
            Extensiones.Clear();
            Comandos.Clear();
            Respuestas.Clear();
            Pendientes.Clear();
            _salida.Clear();
            AcApp.Reiniciar();
            return AcApp.DocumentManager.Abrir();
        }

        public static void CargarPlugin(Assembly asm)
        {
            Type[] tipos;
            try { tipos = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { tipos = ex.Types.Where(t => t != null).ToArray()!; }
            var extensiones = new List<Type>();
            foreach (var t in tipos)
            {
                // Bajo Mono no cargan los tipos que tocan WPF: se saltan, no son comandos ni la aplicación.
                try
                {
                    if (t.IsAbstract || !(t.IsPublic || t.IsNestedPublic)) continue;
                    if (t.GetInterfaces().Contains(typeof(IExtensionApplication))) extensiones.Add(t);
                    foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                        if (m.GetCustomAttribute<CommandMethodAttribute>() is CommandMethodAttribute cm)
                            Comandos[cm.GlobalName] = m;
                }
                catch (TypeLoadException) { }
            }
            foreach (var t in extensiones)
            {
                var ext = (IExtensionApplication)Activator.CreateInstance(t)!;
                Extensiones.Add(ext);
                ext.Initialize();
            }
            AcApp.LanzarIdle();
        }

        public static void Responder(params string[] lineas)
        {
            foreach (var l in lineas) Respuestas.Enqueue(l);
        }

        public static void Ejecutar(string linea)
        {
            EjecutarUno(linea);
            while (Pendientes.Count > 0) EjecutarUno(Pendientes.Dequeue());
        }

        // Línea de comandos interactiva: lee la entrada estándar en otro hilo y la atiende en este (STA) sin dejar
        // de procesar los mensajes de WinForms, para que la paleta no modal siga viva.
        public static void Correr()
        {
            var cola = new BlockingCollection<string?>();
            var hilo = new Thread(() =>
            {
                string? l;
                while ((l = Console.In.ReadLine()) != null) cola.Add(l);
                cola.Add(null);
            }) { IsBackground = true };
            _entrada = cola;
            _fin = false;
            _eco = Console.IsInputRedirected;
            hilo.Start();
            try
            {
                Escribir("\nComando: ");
                while (true)
                {
                    string? linea = Pendientes.Count > 0 ? Pendientes.Dequeue() : Leer(true);
                    if (linea is null) { if (_fin) break; continue; }
                    Ejecutar(linea);
                    Escribir("\nComando: ");
                }
                Escribir("\n");
            }
            finally { _entrada = null; }
        }

        internal static void Escribir(string texto)
        {
            Console.Out.Write(texto);
            Console.Out.Flush();
            _salida.Append(texto);
        }

        // La respuesta siguiente: de la entrada de Correr (esperando sin bloquear WinForms) o, fuera de
        // Correr, de las líneas de Responder. null = no hay más.
        internal static string? LeerLinea() => Leer(false);

        // enComando: a la espera de un comando, un comando encolado (SendStringToExecute) corta la espera.
        private static string? Leer(bool enComando)
        {
            if (_entrada is null) return Respuestas.Count > 0 ? Respuestas.Dequeue() : null;
            string? linea = null;
            WinApp.DoEvents();   // lo diferido (BeginInvoke) corre antes de la línea siguiente, como en AutoCAD
            while (!_fin && !_entrada.TryTake(out linea, 20))
            {
                WinApp.DoEvents();
                if (enComando && Pendientes.Count > 0) return null;
            }
            if (linea is null) { _fin = true; return null; }
            if (_eco) Escribir(linea);
            return linea;
        }

        internal static void Encolar(string texto) => Pendientes.Enqueue(texto.TrimStart('\u0003').TrimEnd(' ', '\n', '\r'));

        // Una excepción que escapa del comando se informa y la línea de comandos sigue.
        private static void EjecutarUno(string linea)
        {
            string nombre = linea.Trim();
            if (nombre.Length == 0) return;
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            try
            {
                switch (nombre.ToUpperInvariant())
                {
                    case "LIST": if (doc is not null) Escribir("\n" + Listado.Describir(doc.Database)); return;
                    case "NEW": AcApp.DocumentManager.Abrir(); return;
                    case "CLOSE": AcApp.DocumentManager.CerrarActivo(); return;
                    case "GRIPS": if (doc is not null) Pinzamientos.Editar(doc); return;
                }
                if (!Comandos.TryGetValue(nombre, out var m))
                    Escribir($"\nComando desconocido \"{nombre}\".\n");
                else
                    m.Invoke(m.IsStatic ? null : Activator.CreateInstance(m.DeclaringType!), null);
            }
            catch (System.Exception ex)
            {
                var causa = ex is TargetInvocationException { InnerException: { } interna } ? interna : ex;
                Escribir($"\nError en el comando {nombre}: {causa.Message}\n");
            }
        }
    }
}
