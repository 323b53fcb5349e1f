using Godot;
using MelviVia.Mundo;

namespace MelviVia.Cliente.Render;

internal enum ResultadoDibujoTerreno : byte
{
    Ausente,
    SueloLegacy,
    StampSimple,
    StampAtlas
}
