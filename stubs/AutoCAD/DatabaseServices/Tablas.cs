// Stand-in de AutoCAD: tablas de símbolos, diccionarios y Xrecords (datos con sus tipos exactos).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Tabla de registros con nombre; la búsqueda es por nombre actual sin mayúsculas, así un renombre re-indexa solo.</summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _registros = new();

        public bool Has(string name) => !Buscar(name).IsNull;
        public bool Has(ObjectId id) => _registros.Contains(id) && !id.IsErased;

        public ObjectId this[string name]
        {
            // Failures throw ArgumentException with the status name in the message, whereas
            // AutoCAD throws its Runtime.Exception carrying an ErrorStatus; the same holds in Add
            // and DBDictionary.GetAt.
            get { var id = Buscar(name); return id.IsNull ? throw new ArgumentException("eKeyNotFound: " + name) : id; }
        }

        public ObjectId Add(SymbolTableRecord value)
        {
            if (value is BlockTableRecord && value.Name == "*U")
            {
                int n = 1;
                while (Has("*U" + n)) n++;
                value.Name = "*U" + n;
            }
            if (string.IsNullOrEmpty(value.Name) || Has(value.Name)) throw new ArgumentException("eDuplicateRecordName: " + value.Name);
            Anotar();
            var id = Database.Asignar(value, ObjectId);
            _registros.Add(id);
            return id;
        }

        private ObjectId Buscar(string name) => this.FirstOrDefault(id =>
            string.Equals(De<SymbolTableRecord>(id)!.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<ObjectId> GetEnumerator() => _registros.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt";
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>Diccionario clave → objeto, sin distinguir mayúsculas; omite entradas borradas.</summary>
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly List<DBDictionaryEntry> _entradas = new();

        private int Indice(string key) => _entradas.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        private IEnumerable<DBDictionaryEntry> Vivas => _entradas.Where(e => !e.Value.IsErased);

        public bool Contains(string key) { int i = Indice(key); return i >= 0 && !_entradas[i].Value.IsErased; }
        public ObjectId GetAt(string key) => Contains(key) ? _entradas[Indice(key)].Value : throw new ArgumentException("eKeyNotFound: " + key);

        public ObjectId SetAt(string key, DBObject value)
        {
            if (ObjectId.IsNull) throw new InvalidOperationException("eNotInDatabase");
            Anotar();
            var id = value.ObjectId.IsNull ? Database.Asignar(value, ObjectId) : value.ObjectId;
            int i = Indice(key);
            if (i >= 0)
            {
                if (_entradas[i].Value != id) De<DBObject>(_entradas[i].Value)?.Erase();
                _entradas[i] = new DBDictionaryEntry(key, id);
            }
            else _entradas.Add(new DBDictionaryEntry(key, id));
            return id;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Vivas.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer? Data { get; set; }
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> _valores;
        public ResultBuffer(params TypedValue[] values) { _valores = new(values); }
        public TypedValue[] AsArray() => _valores.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _valores.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Empty in this stub; in AutoCAD, Dispose releases the buffer's native data.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Código DXF + valor; el valor conserva el tipo con que se creó (short sigue siendo short).</summary>
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    /// <summary>Vista (centro y tamaño en unidades del dibujo), la que Editor.GetCurrentView/SetCurrentView intercambian.</summary>
    public class ViewTableRecord : SymbolTableRecord
    {
        public Autodesk.AutoCAD.Geometry.Point2d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>
    /// Only three codes exist here, far fewer than in AutoCAD's DxfCode enum.
    /// </summary>
    public enum DxfCode { Text = 1, Real = 40, Int16 = 70 }
}
