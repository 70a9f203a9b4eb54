// Parte del stand-in de AutoCAD: documentos abiertos (DocumentCollection, Document, DocumentLock) y los
// argumentos de sus eventos. Los abre y cierra el anfitrión (Anfitrion: NEW, CLOSE).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public class DocumentCollection
    {
        private readonly List<Document> _documentos = new List<Document>();

        public event DocumentCollectionEventHandler? DocumentActivated;
        public event DocumentCollectionEventHandler? DocumentToBeDestroyed;

        public Document MdiActiveDocument { get; private set; } = null!;
        public int Count => _documentos.Count;

        internal void Reiniciar()
        {
            _documentos.Clear();
            MdiActiveDocument = null!;
            DocumentActivated = null;
            DocumentToBeDestroyed = null;
        }

        internal Document Abrir()
        {
            var doc = new Document();
            _documentos.Add(doc);
            MdiActiveDocument = doc;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        // Cierra el documento activo y activa el anterior, si queda alguno.
        internal void CerrarActivo()
        {
            var doc = MdiActiveDocument;
            if (doc is null) return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _documentos.Remove(doc);
            MdiActiveDocument = _documentos.Count > 0 ? _documentos[_documentos.Count - 1] : null!;
            if (MdiActiveDocument is not null)
                DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
        }
    }

    public class Document
    {
        internal Document()
        {
            Database = new Database();
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>
        /// The lock's Dispose is empty, so this stub blocks no other access; AutoCAD's LockDocument
        /// really locks the document until the lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();

        // El texto se ejecuta como comando en cuanto termina el actual (o enseguida, si no hay ninguno).
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
            => Anfitrion.Encolar(command);
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }
}
