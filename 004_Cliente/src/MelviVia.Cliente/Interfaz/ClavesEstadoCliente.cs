/*
 * Holds the status panel's string keys as compile-time constants, all under the shared prefix
 * panel_estado. Callers name a member instead of repeating the literal, so a key changes in one
 * place. Being const, each value is copied into every call site when that code is compiled.
 */
using Godot;

namespace MelviVia.Cliente.Interfaz;

internal static class ClavesEstadoCliente
{
    internal const string Abrir = "panel_estado.abrir";
    internal const string Titulo = "panel_estado.titulo";
    internal const string Nivel = "panel_estado.nivel";
    /// <summary>
    /// Combat state has one key for each case rather than one key with a flag.
    /// </summary>
    internal const string EnCombate = "panel_estado.en_combate";
    internal const string FueraCombate = "panel_estado.fuera_combate";
    internal const string Nucleo = "panel_estado.nucleo";
    internal const string Vida = "panel_estado.vida";
    internal const string Vigor = "panel_estado.vigor";
    internal const string Experiencia = "panel_estado.experiencia";
    internal const string Carga = "panel_estado.carga";
    internal const string NivelMaximo = "panel_estado.nivel_maximo";
    internal const string Bonificaciones = "panel_estado.bonificaciones";
    internal const string Dano = "panel_estado.dano";
    internal const string Armadura = "panel_estado.armadura";
    internal const string VidaEquipo = "panel_estado.vida_equipo";
    internal const string RecursoEquipo = "panel_estado.recurso_equipo";
    internal const string FuenteEquipo = "panel_estado.fuente_equipo";
    internal const string Sincronizando = "panel_estado.sincronizando";
}
