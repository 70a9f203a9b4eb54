namespace SelraRix.AutoCAD.Drawing;

/// <summary>
/// Config de una línea de sección: el nombre de su rótulo y la altura del texto, de la que
/// salen también los triángulos. Se guarda en la propia línea (<see cref="SeccionStore"/>).
/// </summary>
public class SeccionConfig
{
    public string Nombre { get; set; } = "";

    public double AlturaTexto { get; set; } = 2.5;

    /// <summary>Config por defecto: una instancia nueva en cada llamada.</summary>
    public static SeccionConfig Default => new();
}
