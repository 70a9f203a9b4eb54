using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace SelraRix.AutoCAD.UI;

/// <summary>
/// Colores de la interfaz según el tema activo de AutoCAD. Con el tema oscuro la UI
/// adopta un aspecto coherente con el fondo oscuro del dibujo; con el claro, el aspecto
/// clásico de Windows Forms.
/// </summary>
public sealed class Tema
{
    /// <summary>Si el tema activo de AutoCAD es oscuro.</summary>
    public bool Dark { get; }

    /// <summary>Fondo de la ventana y de los paneles.</summary>
    public Color Bg { get; }
    /// <summary>Color de texto principal.</summary>
    public Color Fg { get; }
    /// <summary>Color de texto atenuado (aclaraciones).</summary>
    public Color Muted { get; }
    /// <summary>Fondo de cabecera de las tablas y de las secciones.</summary>
    public Color HeaderBg { get; }
    /// <summary>Color de texto de cabecera.</summary>
    public Color HeaderFg { get; }
    /// <summary>Color del contorno de las cajas y los botones.</summary>
    public Color Border { get; }
    /// <summary>Fondo de los botones secundarios.</summary>
    public Color BtnBg { get; }
    /// <summary>Color de acento (botón principal, selección).</summary>
    public Color Accent { get; }
    /// <summary>Fondo de las listas.</summary>
    public Color GridBg { get; }
    /// <summary>Color de las líneas de la rejilla de las listas.</summary>
    public Color GridLine { get; }
    /// <summary>Borde del "papel" de la vista previa.</summary>
    public Color PropBorder { get; }
    /// <summary>Color de las pestañas laterales de la vista previa (en reposo).</summary>
    public Color ThumbColor { get; }
    /// <summary>Color de las pestañas laterales de la vista previa (sobre ellas).</summary>
    public Color ThumbHover { get; }

    /// <summary>
    /// Instances are built only through Actual.
    /// </summary>
    private Tema(bool dark)
    {
        Dark = dark;
        // Light values use SystemColors, so they follow the Windows palette. Dark values are fixed
        // RGB.
        Bg = dark ? Color.FromArgb(59, 68, 83) : SystemColors.Control;
        Fg = dark ? Color.FromArgb(204, 204, 204) : SystemColors.ControlText;
        Muted = dark ? Color.FromArgb(150, 150, 150) : Color.Gray;
        HeaderBg = dark ? Color.FromArgb(48, 56, 70) : Color.FromArgb(230, 230, 235);
        HeaderFg = dark ? Color.FromArgb(230, 230, 230) : Color.Black;
        // In the dark theme Border and GridLine are the same colour.
        Border = dark ? Color.FromArgb(35, 42, 53) : Color.FromArgb(180, 180, 185);
        BtnBg = dark ? Color.FromArgb(75, 85, 100) : SystemColors.ButtonFace;
        Accent = dark ? Color.FromArgb(0, 122, 204) : Color.FromArgb(0, 100, 180);
        GridBg = dark ? Color.FromArgb(48, 56, 70) : SystemColors.Window;
        GridLine = dark ? Color.FromArgb(35, 42, 53) : Color.FromArgb(210, 210, 215);
        PropBorder = dark ? Color.FromArgb(28, 34, 44) : Color.FromArgb(85, 85, 90);
        ThumbColor = dark ? Color.FromArgb(95, 105, 120) : Color.FromArgb(160, 160, 165);
        ThumbHover = dark ? Color.FromArgb(140, 150, 165) : Color.FromArgb(120, 120, 125);
    }

    /// <summary>Tema activo según la variable de sistema <c>COLORTHEME</c>.</summary>
    public static Tema Actual() => new(EsOscuro());

    /// <summary>Si el tema activo de AutoCAD es oscuro (fuera de AutoCAD, el claro).</summary>
    public static bool EsOscuro()
    {
        try
        {
            // A value of 0 means dark. Any other value means light.
            return Convert.ToInt32(Application.GetSystemVariable("COLORTHEME")) == 0;
        }
        catch
        {
            // Any failure, for example running outside AutoCAD, falls back to the light theme.
            return false;
        }
    }
}
