/*
 * Names the two inputs that open a context menu.
 */
using Godot;

namespace MelviVia.Cliente.Interfaz;

internal enum OrigenMenuContextual
{
    ClicDerecho,
    PulsacionLargaTactil
}
