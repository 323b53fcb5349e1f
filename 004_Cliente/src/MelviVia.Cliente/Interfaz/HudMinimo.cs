/*
 * Immutable HUD data: clickable actions with a Godot screen zone, tooltip texts for abilities and
 * objects, and a target's health card.
 */
using Godot;
using MelviVia.Reglas;

namespace MelviVia.Cliente.Interfaz;

public readonly record struct AccionHud(TipoAccionHud Tipo, Rect2 Zona, int Indice = -1)
{
    /// <summary>
    /// Actions start enabled; a `with` expression or initializer can set this to false.
    /// </summary>
    public bool Habilitada { get; init; } = true;
}

public sealed record TooltipHabilidadHud(string Nombre, string Descripcion, string Resumen);
public sealed record TooltipObjetoHud(string Nombre, string Resumen);
public sealed record FichaObjetivoHud(string Nombre, int Vida, int VidaMaxima);
