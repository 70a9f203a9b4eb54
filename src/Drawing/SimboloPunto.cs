namespace SelraRix.AutoCAD.Drawing;

/// <summary>Símbolo del punto de ubicación.</summary>
public enum SimboloPunto
{
    /// <summary>Círculo + cruz.</summary>
    CirculoCruz,
    /// <summary>Cuadrado + cruz.</summary>
    CuadradoCruz,
    /// <summary>Sólo círculo, sin cruz.</summary>
    Circulo,
    /// <summary>Sólo cuadrado, sin cruz.</summary>
    Cuadrado
}
