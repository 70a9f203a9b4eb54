using SelraRix.AutoCAD.Models;

namespace SelraRix.AutoCAD.Drawing.Components;

/// <summary>Componente que dibuja una capa del perfil de un sondeo.</summary>
public interface IComponentePerfil
{
    /// <summary>
    /// Adds this layer's entities for the given borehole through ctx.
    /// </summary>
    void Dibujar(DrawContext ctx, Sondeo sondeo);
}
