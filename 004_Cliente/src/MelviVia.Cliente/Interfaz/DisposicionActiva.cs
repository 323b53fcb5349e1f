using System;
using System.Diagnostics.CodeAnalysis;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Disposición que el <see cref="HudCanvas"/> pinta y por la que el juego
/// encamina la entrada: la maqueta en el entorno real y la heredada en los
/// entornos tempranos que la conservan.
/// </summary>
internal readonly record struct DisposicionActiva(
    Rect2 Mundo,
    Rect2 Hotbar,
    Rect2 RielIzquierdo,
    Rect2 Minimapa,
    Rect2? TiradorContenedor,
    DisposicionMaqueta? Maqueta,
    bool MochilaAbierta,
    bool EquipoRecogido = false)
{
    public Rect2 Mundo { get; init; } = Mundo;
    public Rect2 Hotbar { get; init; } = Hotbar;
    public Rect2 RielIzquierdo { get; init; } = RielIzquierdo;
    public Rect2 Minimapa { get; init; } = Minimapa;
    public Rect2? TiradorContenedor { get; init; } = TiradorContenedor;
    public DisposicionMaqueta? Maqueta { get; init; } = Maqueta;
    public bool MochilaAbierta { get; init; } = MochilaAbierta;
    public bool EquipoRecogido { get; init; } = EquipoRecogido;

    /// <summary>
    /// Only the minimap's Marco is kept. The handle stays null because this layout has none.
    /// </summary>
    public static DisposicionActiva DeMaqueta(
        DisposicionMaqueta maqueta,
        bool mochilaAbierta,
        bool equipoRecogido = false)
    {
        ArgumentNullException.ThrowIfNull(maqueta);
        return new DisposicionActiva(
            maqueta.Mundo,
            maqueta.Hotbar,
            maqueta.RielIzquierdo,
            maqueta.Minimapa.Marco,
            null,
            maqueta,
            mochilaAbierta,
            equipoRecogido);
    }

    /// <summary>
    /// The legacy layout always reports the backpack closed, the equipment not collapsed and no
    /// Maqueta, so TapaElMundo never blocks for it.
    /// </summary>
    public static DisposicionActiva DeHeredada(DisposicionHud heredada)
    {
        ArgumentNullException.ThrowIfNull(heredada);
        return new DisposicionActiva(
            heredada.Mundo,
            heredada.Hotbar,
            heredada.RielIzquierdo,
            heredada.Minimapa,
            heredada.TiradorContenedor,
            null,
            false);
    }

    /// <summary>El mundo no recibe clics sobre el HUD pintado encima.</summary>
    public bool TapaElMundo(Vector2 punto)
    {
        DisposicionMaqueta? maqueta = Maqueta;
        if (maqueta is null)
        {
            return false;
        }

        // The backpack frame blocks only while it is open.
        if (MochilaAbierta && maqueta.Mochila.Marco.HasPoint(punto))
        {
            return true;
        }

        // Any hit blocks, so the order of TapanElMundo does not matter. Rect2 compares by value,
        // so any entry equal to the equipment frame is skipped.
        foreach (Rect2 tapa in maqueta.TapanElMundo)
        {
            // Con el equipo recogido su caja no tapa el mundo.
            if (EquipoRecogido && tapa == maqueta.Equipo.Marco)
            {
                continue;
            }
            if (tapa.HasPoint(punto))
            {
                return true;
            }
        }

        return false;
    }
}
