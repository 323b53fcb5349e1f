using System.Linq;
using System.Text.RegularExpressions;

namespace MelviVia.Cliente.Render;

/// <summary>Transparencia del avatar propio cuando una hoja alta lo tapa: el punto es verlo.</summary>
/// <remarks>
/// La copa de un árbol es una pieza de varias casillas con el pivote en su centro: cubre al
/// que pasa por encima y no dice nada de él. La pieza real es el tronco — ancho de una casilla
/// y pivote en el suelo, donde es esa casilla. Se degrada a la pieza entera cuando el asset no
/// declara esos offsets, que son mapas antiguos menos legibles y nada más.
/// </remarks>
internal static class OclusionPropio
{
    /// <summary>
    /// Alpha applied to the player's avatar while it is covered.
    /// </summary>
    internal const float Opacidad = 0.45f;            // lo andable, pero alcanza a ver qué tapa
    internal const float AlturaTorso = 0.6f;    // a esta altura respecto a sus pies
    internal const float AlturaCabeza = 1.3f;         // y a esta, que ya es una persona más alta

    /// <summary>
    /// These are matched as whole '_'-separated tokens, not substrings.
    /// </summary>
    private static readonly string[] Copas = ["arbol", "oak", "pine", "tree"];

    private static readonly Regex Trozo = new(@"_c(\d+)f(\d+)\z", RegexOptions.CultureInvariant);

    internal static bool SeAclara(string asset)
    {
        // Example: "Oak_Big_c1f2" gives the tokens "oak", "big" and "c1f2", so it clears. An asset
        // that also has a "maceta" token never clears.
        var partes = asset.ToLowerInvariant().Split('_');
        return Copas.Any(partes.Contains) && !partes.Contains("maceta");
    }

    /// <summary>La pieza de verdad: el trozo bajo <c>_c{x}f{y}</c>; si el asset no lo declara, ella entera.</summary>
    internal static (string objeto, float x, float y) ObjetoDe(string asset, float x, float y)
    {
        var m = Trozo.Match(asset);
        if (!m.Success) return (asset, x, y);
        // The digits are parsed with the invariant culture, the same as the regex.
        var columna = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var fila = int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        // Example: "arbol_c2f3" at (10, 8) returns ("arbol", 7.5, 4.5): the chunk's column and
        // row, plus half a tile, are subtracted.
        return (asset[..m.Index], x - 0.5f - columna, y - 0.5f - fila);
    }

    /// <summary>
    /// ¿La pieza en destino cubre al que se paraba de pie en esos pies? Se prueban torso y cara:
    /// con solo la cara, una maceta se aclarara igual que una copa, y aclarar lo que no tapa es
    /// leer mal la escena. La pieza tiene que estar delante.
    /// </summary>
    internal static bool Tapa((float x, float y, float ancho, float alto) destino, float piesPieza,
                              (float x, float y) piesPropio, float casilla)
    {
        bool Dentro(float y) =>
            piesPropio.x >= destino.x && piesPropio.x < destino.x + destino.ancho
            && y >= destino.y && y < destino.y + destino.alto;
        // The piece must have its feet strictly lower on screen than the player's feet. A piece
        // level with them or behind never covers.
        if (piesPieza <= piesPropio.y) return false;
        // With a 96 px tile the torso sample is 57.6 px above the feet and the head sample is
        // 124.8 px above. Both x and y use half-open ranges.
        return Dentro(piesPropio.y - casilla * AlturaTorso)
            || Dentro(piesPropio.y - casilla * AlturaCabeza);
    }
}
