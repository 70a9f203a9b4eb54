using Autodesk.AutoCAD.Windows;

namespace SelraRix.AutoCAD.UI;

/// <summary>La paleta "Tool Space" del plugin: aloja el árbol de sondeos y secciones.</summary>
public class SondeosPalette : PaletteSet
{
    public SondeosPaletteControl Control { get; }

    public SondeosPalette() : base("SelraRix", new Guid("6B1F3E2A-4C7D-4E8B-9A51-3D2C8F0E7B14"))
    {
        MinimumSize = new System.Drawing.Size(260, 300);
        Control = new SondeosPaletteControl();
        Add("Sondeos", Control);
    }
}
