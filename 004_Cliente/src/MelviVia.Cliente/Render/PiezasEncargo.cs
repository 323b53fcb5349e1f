using System;
using System.Collections.Generic;

namespace MelviVia.Cliente.Render;

/// <summary>Las piezas tridimensionales de las marcas de encargo: el tablón, las seis figuras que lo
/// sustituyen cuando el objetivo tiene una materialidad de la zona y el montículo de rocas de un
/// encuentro.</summary>
public static class PiezasEncargo
{
    /// <summary>
    /// These names must match keys of Tamanos. Otherwise Tamano, Ruta and RutasDeTrozos give
    /// nothing for them.
    /// </summary>
    public const string Tablon = "albor_tablon_encargos";
    public const string Encuentro = "albor_boar_burrow";

    /// <summary>De dónde salen las imágenes de las piezas.</summary>
    public const string Carpeta = "res://Arte/mapa";

    /// <summary>
    /// A piece of (2, 2) casillas thus spans 128 by 128 pixels.
    /// </summary>
    public const int PixelesPorCasilla = 64;

    /// <summary>El tamaño de cada pieza en casillas.</summary>
    private static readonly Dictionary<string, (int Ancho, int Alto)> Tamanos = new(StringComparer.Ordinal)
    {
        ["albor_tablon_encargos"]   = (1, 2),
        ["albor_mesa_piedra"]       = (2, 2),
        ["albor_standing_stone"]    = (1, 2),
        ["albor_spore_mushrooms"]   = (2, 2),
        ["albor_flint_outcrop"]     = (2, 2),
        ["albor_forge_hearth"]      = (1, 2),
        ["albor_hide_tent_closed"]  = (2, 2),
        ["albor_boar_burrow"]       = (2, 2),
    };

    /// <summary>
    /// Cada pieza por la materialidad del objetivo, y solo donde el objetivo tiene una materialidad
    /// que mirar: un objetivo sin ella o con una que no figura en la lista sigue marcado con el tablón.
    /// </summary>
    private static readonly Dictionary<string, string> PorObjeto = new(StringComparer.Ordinal)
    {
        ["documento"]    = "albor_mesa_piedra",
        ["hito"]         = "albor_standing_stone",
        ["muestra"]      = "albor_spore_mushrooms",
        ["veta"]         = "albor_flint_outcrop",
        ["herramientas"] = "albor_forge_hearth",
        ["campamento"]   = "albor_hide_tent_closed",
    };

    /// <summary>Todas las piezas conocidas.</summary>
    public static IReadOnlyCollection<string> Todas => Tamanos.Keys;

    /// <summary>
    /// La pieza de un objetivo: la de su materialidad cuando la tiene, la de un encuentro en los
    /// objetivos que lo llevan, y el tablón en los que no tienen ninguna de las dos.
    /// </summary>
    public static string ParaObjetivo(string? objeto, string? encuentroId) =>
        objeto is not null && PorObjeto.TryGetValue(objeto, out var pieza) ? pieza
        : encuentroId is not null ? Encuentro
        : Tablon;

    /// <summary>El tamaño en casillas de la pieza que se llame así, o nada si no se conoce.</summary>
    public static (int Ancho, int Alto)? Tamano(string? nombre) =>
        nombre is not null && Tamanos.TryGetValue(nombre, out var tamano) ? tamano : null;

    /// <summary>La ruta de la imagen entera de la pieza.</summary>
    public static string? Ruta(string? nombre) =>
        Tamano(nombre) is not null ? $"{Carpeta}/{nombre}.png" : null;

    /// <summary>
    /// Cada trozo de tamaño casilla por su casilla, fila a fila, cada uno con la ruta que le toca:
    /// <c>_c{columna}f{fila}.png</c>.
    /// </summary>
    public static IEnumerable<(int Columna, int Fila, string Ruta)> RutasDeTrozos(string? nombre)
    {
        // A null or unknown name yields no trozos at all, not even one.
        if (Tamano(nombre) is not (int ancho, int alto)) yield break;
        // Rows go outside and columns inside, so a (2, 2) piece yields c0f0, c1f0, c0f1, c1f1.
        for (int fila = 0; fila < alto; fila++)
            for (int columna = 0; columna < ancho; columna++)
                yield return (columna, fila, $"{Carpeta}/{nombre}_c{columna}f{fila}.png");
    }

    /// <summary>
    /// Las casillas que ocupa una pieza cuyo ángulo bajo hacia la cámara está en (X, Y): extendiéndose
    /// hacia X creciente y hacia Y decreciente. Una pieza desconocida ocupa una sola casilla.
    /// </summary>
    public static IEnumerable<(int X, int Y)> Casillas(string? nombre, int x, int y)
    {
        // An unknown piece still occupies its own casilla. For example, a (2, 2) piece at (5, 9)
        // covers (5, 9), (6, 9), (5, 8), (6, 8).
        var (ancho, alto) = Tamano(nombre) ?? (1, 1);
        for (int z = 0; z < alto; z++)
            for (int c = 0; c < ancho; c++)
                yield return (x + c, y - z);
    }
}
