using Autodesk.AutoCAD.DatabaseServices;
using SelraRix.AutoCAD.Drawing;

namespace SelraRix.AutoCAD.Codigos;

/// <summary>Estilos de texto del complemento: se crean una vez por dibujo, si faltan.</summary>
public static class TextStyleManager
{
    private const string Fuente = "arial.ttf";

    /// <summary>Crea los estilos que falten en la tabla de estilos y devuelve sus ids.</summary>
    public static TextStyles Registrar(Transaction tr, Database db)
    {
        var tabla = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);

        ObjectId Estilo(string nombre)
        {
            if (tabla.Has(nombre)) return tabla[nombre];
            if (!tabla.IsWriteEnabled) tabla.UpgradeOpen();
            var estilo = new TextStyleTableRecord { Name = nombre, FileName = Fuente };
            ObjectId id = tabla.Add(estilo);
            tr.AddNewlyCreatedDBObject(estilo, true);
            return id;
        }

        return new TextStyles
        {
            Titulo = Estilo("SelraRix_Titulo"),
            Subtitulo = Estilo("SelraRix_Subtitulo"),
            Dato = Estilo("SelraRix_Dato"),
        };
    }
}
