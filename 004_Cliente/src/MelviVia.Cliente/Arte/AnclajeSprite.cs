namespace MelviVia.Cliente.Arte;

/// <summary>
/// Dónde se pinta la sombra bajo un sprite según el <c>sombraDesplazamientoY</c> que escribe
/// el manifiesto.
/// </summary>
public static class AnclajeSprite
{
    /// <summary>El desplazamiento de sombra declarado manda; sin él, el desplazamiento vertical de la hoja.</summary>
    public static (float X, float Y) Sombra(float centroX, float piesY,
        float desplazamientoX, float desplazamientoY, float? sombraDesplazamientoY, float factor)
        => (centroX + desplazamientoX * factor, piesY + (sombraDesplazamientoY ?? desplazamientoY) * factor);
}
