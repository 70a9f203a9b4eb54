// Stand-in de AutoCAD: atributos de comando, aplicación de extensión y clases RX (Autodesk.AutoCAD.Runtime).
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Descriptor de clase en tiempo de ejecución: envuelve el tipo .NET.</summary>
    public sealed class RXClass
    {
        private static readonly Dictionary<Type, RXClass> Clases = new();
        private RXClass(Type tipo) { Tipo = tipo; }
        internal Type Tipo { get; }
        public string Name => "AcDb" + Tipo.Name;
        internal static RXClass De(Type tipo)
        {
            lock (Clases)
                return Clases.TryGetValue(tipo, out var c) ? c : Clases[tipo] = new RXClass(tipo);
        }
    }

    public abstract class RXObject : IDisposable
    {
        public static RXClass GetClass(Type type) => RXClass.De(type);
        public virtual void Dispose() { }
    }
}
