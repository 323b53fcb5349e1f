namespace MelviVia.Cliente.Render;

/// <summary>
/// Qué sombras proyecta cada adorno legacy: **corta** = elipse bajo los pies, **larga** =
/// mancha desplazada a la derecha. El árbol lleva las dos; matorral y barril solo la corta;
/// el resto ninguna.
/// </summary>
internal readonly record struct SombraLegacy(bool Corta, bool Larga);

internal static class PoliticaSombraLegacy
{
    /// <summary>
    /// Matching is exact and case-sensitive. Any other name, including null, falls to the last
    /// branch and casts no shadow.
    /// </summary>
    internal static SombraLegacy DeAsset(string asset) => asset switch
    {
        "arbol" => new(true, true),
        "matorral" or "barril" => new(true, false),
        _ => new(false, false),
    };
}
