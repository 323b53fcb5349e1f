using System.Text.RegularExpressions;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Qué sombra dibuja cada pieza del mundo: decisión por prefijo
/// del nombre del asset, sin mirar el alfa real. Puro y headless: nombre del asset → corta/copa.
///
/// · ÁRBOL → corta + COPA.
/// · APOYADOS (toneles, bancos, tocones, carros, pozos…) → corta.
/// · El resto → sin sombra.
///
/// AUTORIDAD NULA: solo decoración local.
/// </summary>
internal readonly record struct SombraPieza(bool Corta, bool Copa);

internal static class PoliticaSombraPieza
{
    internal const float AnchoCorta = 1f;
    internal const float AnchoCopa = 1.7f;
    internal const float CopaDx = 0.35f;
    internal const float OpacidadCopa = 0.9f;

    /// <summary>
    /// Strips a trailing "_c&lt;n&gt;f&lt;n&gt;" chunk suffix so every chunk of a split piece
    /// resolves to its base name. For example, "albor_pine_c0f2" becomes "albor_pine".
    /// </summary>
    private static readonly Regex Trozo = new(@"^(?<base>.+)_c\d+f\d+$",
        RegexOptions.CultureInvariant);

    // Bases que llevan COPA, por prefijo de nombre: las piezas de árbol.
    private static readonly string[] Arboles = ["albor_forest_oak", "albor_pine", "albor_sauce"];

    // Bases apoyadas en el suelo: llevan sombra corta.
    private static readonly string[] Apoyados =
    [
        "albor_barrel", "albor_bush", "albor_rock_",
        "albor_banco", "albor_stump", "albor_fallen_log", "albor_lenera",
        "albor_carro", "albor_almiar", "albor_colmenas", "albor_pozo", "albor_standing_stone",
        "albor_rubble", "albor_cactus", "albor_brasero", "albor_farol", "albor_estandarte",
        "albor_cartel",
    ];

    /// <summary>Desplazamientos verticales de la copa, en casillas.</summary>
    internal static readonly float[] CopaDy = [0.05f, 0.40f];

    internal static SombraPieza De(string asset)
    {
        // Null throws instead of quietly meaning "no shadow".
        ArgumentNullException.ThrowIfNull(asset);
        string nombre = Trozo.Match(asset) is { Success: true } t ? t.Groups["base"].Value : asset;
        // Trees are tested first, so a name that matches both lists gets the canopy.
        if (Empieza(nombre, Arboles)) return new(true, true);
        return new(Empieza(nombre, Apoyados), false);
    }

    /// <summary>
    /// The 0.01 margin lets a foot anchor that sits at the height only through float rounding still
    /// count as touching the ground.
    /// </summary>
    internal static bool TocaElSuelo(float anclaPiesY, float alto)
        => anclaPiesY <= alto + 0.01f;

    private static bool Empieza(string nombre, string[] prefijos)
    {
        foreach (string p in prefijos)
        {
            // Ordinal prefix match. "albor_rock_" keeps its underscore, so it only matches names
            // that continue after it.
            if (nombre.StartsWith(p, StringComparison.Ordinal)) return true;
        }

        return false;
    }
}
