using System;
using System.Collections.Generic;
using Godot;
using MelviVia.Cliente.Red;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// La foto del estado que dibuja el HUD en un fotograma: la reúne <c>Principal.FotoDelHud</c> y la leen
/// <see cref="HudEscritorio"/> y <see cref="HudMaqueta"/>.
/// </summary>
public sealed record EstadoHud
{
    /// <summary>
    /// A bar left unset keeps default(BarraHud): fraction 0 and a null Texto, not an empty string.
    /// </summary>
    public BarraHud Vida { get; init; }
    public BarraHud Vigor { get; init; }
    public BarraHud Experiencia { get; init; }
    public int Nivel { get; init; }
    public Direccion Orientacion { get; init; }
    public bool EnCombate { get; init; }
    public bool BolsaAbierta { get; init; }
    public bool MochilaAbierta { get; init; }
    public bool GrupoAbierta { get; init; }
    public bool PrivacidadAbierta { get; init; }
    public string TituloContenedor { get; init; } = "";
    public string TituloMinimapa { get; init; } = "";
    public string TituloEquipo { get; init; } = "";
    public string TituloMochila { get; init; } = "";
    public int CasillasAbiertas { get; init; }
    public long Monedas { get; init; }
    public string LetraOeste { get; init; } = "";
    /// <summary>
    /// A slot missing from the dictionary has no entry, and reading it with the indexer throws.
    /// </summary>
    public IReadOnlyDictionary<RanuraEquipo, CasillaHud> Equipado { get; init; } = new Dictionary<RanuraEquipo, CasillaHud>();
    public IReadOnlyList<CasillaHud> Inventario { get; init; } = [];
    /// <summary>
    /// PuedeHotbar treats any index outside this list, including -1, as unusable.
    /// </summary>
    public IReadOnlyList<CasillaHud> Hotbar { get; init; } = [];
    /// <summary>
    /// Here -1 means no slot, as in the other hover and selection indexes.
    /// </summary>
    public int HotbarHover { get; init; } = -1;
    public int HotbarPulsada { get; init; } = -1;
    public int HotbarSeleccionada { get; init; } = -1;

    /// <summary>Las acciones del marco que no se pueden usar ahora.</summary>
    public IReadOnlySet<TipoAccionHud> Deshabilitadas { get; init; } = new HashSet<TipoAccionHud>();
    /// <summary>
    /// This list is indexed like Hotbar. Missing entries mean no recharge, because RecargaHotbarEn
    /// returns default for them.
    /// </summary>
    public IReadOnlyList<EstadoRecargaHotbar> RecargasHotbar { get; init; } = [];
    public string TextoHabilidadUsada { get; init; } = "";
    public Texture2D? Minimapa { get; init; }
    public EncuadreMinimapaHud EncuadreMinimapa { get; init; }
    public IReadOnlyList<Vector2> ObjetivosMinimapa { get; init; } = [];
    public IReadOnlyList<Vector2> CaminoMinimapa { get; init; } = [];
    public string AvisoAccion { get; init; } = "";
    public SeveridadAviso SeveridadAvisoAccion { get; init; }
    public TooltipHabilidadHud? TooltipHabilidad { get; init; }
    public int MochilaHover { get; init; } = -1;
    public TooltipObjetoHud? TooltipObjeto { get; init; }

    /// <summary>Las casillas de la hotbar deshabilitadas a mano (la auditoría de estados).</summary>
    public IReadOnlySet<int> HotbarDeshabilitadas { get; init; } = new HashSet<int>();
    public bool EquipoRecogido { get; init; }
    public FichaObjetivoHud? FichaObjetivo { get; init; }
    /// <summary>
    /// It has the shape that ColaAnuncios.Vigente returns, and is null when no anuncio is showing.
    /// </summary>
    public (AnuncioCentral Anuncio, float ProgresoCierre)? Anuncio { get; init; }
    public int BarraHover { get; init; } = -1;
    public string FichaVigor { get; init; } = "";

    /// <summary>Si la acción del marco se puede usar.</summary>
    public bool Puede(TipoAccionHud accion) => !Deshabilitadas.Contains(accion);

    /// <summary>La recarga de la casilla de la hotbar; sin dato, ninguna.</summary>
    public EstadoRecargaHotbar RecargaHotbarEn(int indice) =>
        indice >= 0 && indice < RecargasHotbar.Count ? RecargasHotbar[indice] : default;

    /// <summary>Si la casilla de la hotbar tiene habilidad y se puede usar ya: ni deshabilitada ni recargando.</summary>
    public bool PuedeHotbar(int indice) =>
        indice >= 0 && indice < Hotbar.Count && !Hotbar[indice].Vacia
        && !HotbarDeshabilitadas.Contains(indice) && !RecargaHotbarEn(indice).Activa;
}
