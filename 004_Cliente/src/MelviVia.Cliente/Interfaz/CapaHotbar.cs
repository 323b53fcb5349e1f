/*
 * Holds immutable Relleno and Filete colors, each paired with its own presence flag.
 */
using Godot;

namespace MelviVia.Cliente.Interfaz;

internal readonly record struct CapaHotbar(bool TieneRelleno, Color Relleno, bool TieneFilete, Color Filete)
{
    /// <summary>
    /// Shared value with both flags false and both colors transparent.
    /// </summary>
    internal static readonly CapaHotbar Ninguna = new(false, Colors.Transparent, false, Colors.Transparent);
}
