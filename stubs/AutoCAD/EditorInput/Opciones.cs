// Parte del stand-in de AutoCAD: opciones y resultados de las peticiones del Editor (Prompt*Options,
// Prompt*Result, KeywordCollection, PromptStatus).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public class KeywordCollection
    {
        private readonly List<string> _claves = new List<string>();

        public void Add(string globalAndLocalName) => _claves.Add(globalAndLocalName);

        // La palabra clave escrita entera o por un prefijo que solo tenga ella (sin distinguir mayúsculas).
        internal string? Buscar(string texto)
        {
            var exacta = _claves.FirstOrDefault(k => string.Equals(k, texto, StringComparison.OrdinalIgnoreCase));
            if (exacta != null || texto.Length == 0) return exacta;
            var candidatas = _claves.Where(k => k.StartsWith(texto, StringComparison.OrdinalIgnoreCase)).ToList();
            return candidatas.Count == 1 ? candidatas[0] : null;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
    }

    public class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<(Type Tipo, bool Exacta)> Clases = new List<(Type, bool)>();
        internal string Rechazo = "\nObjeto no válido.";

        public PromptEntityOptions(string message) : base(message) { }
        public void SetRejectMessage(string message) => Rechazo = message;
        /// <summary>
        /// Adds the class without checking that a reject message was set, unlike AutoCAD, which
        /// throws when SetRejectMessage was not called first.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => Clases.Add((type, exactMatch));

        internal bool Admite(Type t) =>
            Clases.Count == 0 || Clases.Any(c => c.Exacta ? c.Tipo == t : c.Tipo.IsAssignableFrom(t));
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string texto, Point3d valor = default) : base(status, texto) { Value = valor; }
        public Point3d Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string texto, double valor = 0) : base(status, texto) { Value = valor; }
        public double Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string texto, ObjectId id = default) : base(status, texto) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }
}
