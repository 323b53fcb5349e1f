using System.Collections.Generic;
using System.Linq;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Las muestras de color de las opciones de la casa: primero el color de serie, luego
/// el que está puesto si no es de la paleta, y después la paleta corta de la pieza.</summary>
public static class PaletaPersonalizar
{
    private static readonly int[] Pelo =
    [
        0x1C1814, 0x3B2618, 0x5E3A22, 0x7A2E1E, 0xA3451F, 0x9C7A3C, 0xC9A55A, 0xB8AE8C,
        0x8E8A84, 0xD8D4CC,
    ];

    private static readonly int[] Tela =
    [
        0x8B1A1A, 0xC2662B, 0xB88A2E, 0x6B7A2E, 0x2E6B3A, 0x2E6B6B, 0x2E4F8B, 0x1F2E5A,
        0x5A2E6B, 0xD8CFB8, 0x22201E,
    ];

    private static readonly int[] Calzas =
    [
        0x4A3424, 0x6B5236, 0x3A3A3A, 0x1E1C1A, 0x22304E, 0x2E4030, 0x5A1E1E, 0x9C8A68,
        0x8A8A86, 0x5A5E32,
    ];

    private static readonly int[] Cuero =
    [
        0x1E1A16, 0x3E2A1C, 0x5E3E26, 0x7A5232, 0x9C7448, 0x6E2E1E, 0x5A5550, 0xC8BFA8,
    ];

    private static readonly int[] Metal =
    [
        0x6E7072, 0x8A9094, 0xB4B8BA, 0x3A3A3E, 0x8C6A3A, 0xA88A3A, 0x8E5034, 0x4E5A62,
    ];

    /// <summary>Las muestras de una pieza, con el color actual visto aunque no sea de la serie.</summary>
    public static IReadOnlyList<int> Para(string pieza, int serie, int? actual = null)
    {
        // Any piece name not listed here gets the cloth palette.
        int[] paleta = pieza switch
        {
            "pelo" or "barba" or "cabello" => Pelo,
            "pantalon" or "pantalones" or "calzas" => Calzas,
            "cuero" or "botas" or "guantes" or "cinturon" => Cuero,
            "casco" or "hombreras" => Metal,
            _ => Tela,
        };
        // The series color always comes first, masked to 24 bits.
        List<int> lista = [serie & 0xFFFFFF];
        // The current color is added only when it is neither the series color nor in the palette,
        // so no swatch repeats. Null adds nothing.
        if (actual is { } a && (a & 0xFFFFFF) != (serie & 0xFFFFFF) && !paleta.Contains(a & 0xFFFFFF))
        {
            lista.Add(a & 0xFFFFFF);
        }

        // For example, "botas" with series 0x5E3E26 gives that color first, then the seven other
        // leather colors.
        lista.AddRange(paleta.Where(c => c != (serie & 0xFFFFFF)));
        return lista;
    }
}
