using MelviVia.VisualGodot;

namespace MelviVia.Cliente.Arte;

/// <summary>Traduce la clase portable de sprites a las políticas GPU usadas por
/// Godot: solo el pixel art usa el vecino más cercano; el resto se muestrea lineal.</summary>
internal static class PoliticaMuestreoSprites
{
    /// <summary>
    /// Only SpriteAnimado gets nearest-neighbour sampling. Any class not listed here, including
    /// ones added later, falls through to linear.
    /// </summary>
    internal static MuestreoTextura Resolver(ClaseTexturaCliente clase) => clase switch
    {
        ClaseTexturaCliente.SpriteAnimado => MuestreoTextura.VecinoMasCercano,
        ClaseTexturaCliente.Watercolor => MuestreoTextura.Lineal,
        ClaseTexturaCliente.TerrainSeamless => MuestreoTextura.Lineal,
        ClaseTexturaCliente.HudOrnamentado => MuestreoTextura.Lineal,
        _ => MuestreoTextura.Lineal,
    };
}
