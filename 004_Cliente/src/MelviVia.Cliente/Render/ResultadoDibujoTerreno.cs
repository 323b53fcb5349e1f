/*
 * Byte-sized terrain drawing outcome; Ausente is zero, the default.
 */
using Godot;

namespace MelviVia.Cliente.Render;

internal enum ResultadoDibujoTerreno : byte
{
    Ausente,
    SueloLegacy,
    StampSimple,
    StampAtlas
}
