using Autodesk.AutoCAD.DatabaseServices;

namespace SelraRix.AutoCAD.Drawing;

/// <summary>Ids de los estilos de texto del complemento en un dibujo.</summary>
public class TextStyles
{
    public ObjectId Titulo { get; set; }
    public ObjectId Subtitulo { get; set; }
    public ObjectId Dato { get; set; }
}
