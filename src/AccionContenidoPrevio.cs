using System.Security.Cryptography;

namespace SelraRix.AutoCAD;

/// <summary>
/// Qué hacer con el contenido previo del dibujo antes de colocar.
/// </summary>
public enum AccionContenidoPrevio
{
    /// <summary>No se toca el contenido (por defecto).</summary>
    Cancelar,
    /// <summary>Se borra el contenido previo antes de colocar.</summary>
    Eliminar,
    /// <summary>Los símbolos nuevos se marcan respecto del contenido previo.</summary>
    Marcar,
    /// <summary>Los símbolos de sondeos ya existentes se sustituyen.</summary>
    Sustituir,
}
