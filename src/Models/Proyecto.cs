namespace SelraRix.AutoCAD.Models;

/// <summary>Metadatos del proyecto, de la hoja info del Excel.</summary>
public class Proyecto
{
    public string? Nombre { get; set; }
    public string? Id { get; set; }
}
