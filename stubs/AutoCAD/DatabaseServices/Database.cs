// Stand-in de AutoCAD: base de datos en memoria con handles, ObjectIds y transacciones que deshacen al abortar.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        /// <summary>Hexadecimal en mayúsculas sin prefijo, como el "Handle = 2F" de LIST.</summary>
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
    }

    /// <summary>Identificador de un objeto: base de datos + handle. default(ObjectId) es Null.</summary>
    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database? _db;
        private readonly long _h;
        internal ObjectId(Database db, long h) { _db = db; _h = h; }

        public static ObjectId Null => default;
        public bool IsNull => _db == null;
        public Database Database => _db!;
        public Handle Handle => new(_h);
        public bool IsErased => _db != null && (Objeto == null || Objeto.IsErased);
        public Runtime.RXClass ObjectClass => Runtime.RXObject.GetClass(Objeto?.GetType() ?? typeof(DBObject));
        internal DBObject? Objeto => _db?.Buscar(_h);

        public bool Equals(ObjectId o) => ReferenceEquals(_db, o._db) && _h == o._h;
        public override bool Equals(object? o) => o is ObjectId id && Equals(id);
        public override int GetHashCode() => _h.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + _h + ")";
    }

    public class Database
    {
        private readonly Dictionary<long, DBObject> _objetos = new();
        private long _siguiente;

        /// <summary>
        /// A new stub database holds only the block, layer and text style tables and the named
        /// objects dictionary, with model and paper space, layer 0 and style Standard. AutoCAD's
        /// default drawing also holds linetype, dimension style and other symbol tables.
        /// </summary>
        internal Database()
        {
            TransactionManager = new TransactionManager();
            BlockTableId = Asignar(new BlockTable(), ObjectId.Null);
            LayerTableId = Asignar(new LayerTable(), ObjectId.Null);
            TextStyleTableId = Asignar(new TextStyleTable(), ObjectId.Null);
            NamedObjectsDictionaryId = Asignar(new DBDictionary(), ObjectId.Null);
            var bt = (BlockTable)Buscar(BlockTableId.Handle.Value)!;
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            ((LayerTable)Buscar(LayerTableId.Handle.Value)!).Add(new LayerTableRecord { Name = "0" });
            ((TextStyleTable)Buscar(TextStyleTableId.Handle.Value)!).Add(new TextStyleTableRecord { Name = "Standard" });
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            bool hay = _objetos.ContainsKey(handle.Value);
            id = hay ? new ObjectId(this, handle.Value) : ObjectId.Null;
            return hay;
        }

        internal DBObject? Buscar(long h) => _objetos.TryGetValue(h, out var o) ? o : null;
        internal IEnumerable<DBObject> Objetos => _objetos.Values;

        /// <summary>Hace residente un objeto: le da handle, dueño y lo anota en la transacción abierta.</summary>
        internal ObjectId Asignar(DBObject o, ObjectId dueño)
        {
            if (!o.ObjectId.IsNull) throw new InvalidOperationException("eAlreadyInDb");
            var id = new ObjectId(this, ++_siguiente);
            _objetos[_siguiente] = o;
            o.Residir(id, dueño);
            TransactionManager.TopTransaction?.Nuevos.Add(o);
            return id;
        }

        internal void Quitar(DBObject o) => _objetos.Remove(o.ObjectId.Handle.Value);
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) =>
            ((BlockTable)db.Buscar(db.BlockTableId.Handle.Value)!)[BlockTableRecord.ModelSpace];
    }

    public class TransactionManager
    {
        internal readonly List<Transaction> Pila = new();
        public Transaction StartTransaction()
        {
            var t = new Transaction(this);
            Pila.Add(t);
            return t;
        }
        internal Transaction? TopTransaction => Pila.Count == 0 ? null : Pila[Pila.Count - 1];
    }

    /// <summary>
    /// GetObject devuelve siempre la misma instancia. Los objetos abiertos para escritura (o modificados por
    /// métodos del stand-in) se copian antes del primer cambio; Abort o Dispose sin Commit restauran esas copias y
    /// quitan de la base los objetos creados en la transacción. Commit pasa lo anotado a la transacción de fuera.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager _tm;
        private bool _terminada;
        internal readonly List<DBObject> Nuevos = new();
        internal readonly Dictionary<DBObject, DBObject> Copias = new();
        internal Transaction(TransactionManager tm) { _tm = tm; }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            var o = id.Objeto ?? throw new InvalidOperationException(id.IsNull ? "eNullObjectId" : "eWasErased");
            if (o.IsErased) throw new InvalidOperationException("eWasErased");
            if (mode == OpenMode.ForWrite) o.UpgradeOpen();
            else o.IsWriteEnabled = false;
            return o;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && !obj.ObjectId.IsNull && !_tm.Pila.Any(t => t.Nuevos.Contains(obj))) Nuevos.Add(obj);
        }

        internal void Anotar(DBObject o)
        {
            if (!Nuevos.Contains(o) && !Copias.ContainsKey(o)) Copias[o] = o.Copia();
        }

        public void Commit()
        {
            if (_terminada) return;
            Terminar();
            var fuera = _tm.TopTransaction;
            if (fuera == null) return;
            foreach (var c in Copias)
                if (!fuera.Nuevos.Contains(c.Key) && !fuera.Copias.ContainsKey(c.Key)) fuera.Copias[c.Key] = c.Value;
            fuera.Nuevos.AddRange(Nuevos);
        }

        public void Abort()
        {
            if (_terminada) return;
            Terminar();
            foreach (var c in Copias) c.Key.Restaurar(c.Value);
            foreach (var o in Nuevos) o.Database?.Quitar(o);
        }

        private void Terminar()
        {
            _terminada = true;
            _tm.Pila.Remove(this);
        }

        public void Dispose() => Abort();
    }
}
