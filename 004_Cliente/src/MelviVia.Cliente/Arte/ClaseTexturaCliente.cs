/*
 * Declares two texture sampling modes and four client texture classes.
 */
namespace MelviVia.Cliente.Arte;

internal enum MuestreoTextura
{
    VecinoMasCercano,
    Lineal
}

internal enum ClaseTexturaCliente
{
    SpriteAnimado,
    HudOrnamentado,
    Watercolor,
    TerrainSeamless
}
