using System.Collections.Generic;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Planta común del HUD. La presentación la pinta; este plano decide su lugar.
/// </summary>
internal sealed record PlanoAccesosPanelHud(
    RectanguloHud Banda,
    IReadOnlyDictionary<TipoPanelHud, RectanguloHud> Zonas,
    RectanguloHud PanelDerecho,
    RectanguloHud Minimapa,
    RectanguloHud EquipoInventario,
    RectanguloHud ContenidoMinimapa,
    IReadOnlyList<RectanguloHud> ControlesMinimapa,
    RectanguloHud Mundo);

/// <summary>
/// Funciones lanzables que gobiernan cada panel público.
/// </summary>
public static class FuncionesPanelHud
{
    /// <returns>La función que gobierna el panel, o nulo cuando no exige ninguna.</returns>
    public static MelviVia.Reglas.Protocolo.FuncionJuego? De(TipoPanelHud tipo) => tipo switch
    {
        TipoPanelHud.Gremio => MelviVia.Reglas.Protocolo.FuncionJuego.Gremios,
        TipoPanelHud.Vivienda => MelviVia.Reglas.Protocolo.FuncionJuego.Vivienda,
        TipoPanelHud.Mercado => MelviVia.Reglas.Protocolo.FuncionJuego.Mercado,
        _ => null,
    };

    /// <summary>
    /// A panel with no governing function is always available. Otherwise the launch profile must
    /// have that function active.
    /// </summary>
    public static bool Disponible(TipoPanelHud tipo, MelviVia.Reglas.Protocolo.PerfilLanzamiento perfil)
        => De(tipo) is not { } funcion || perfil.Activa(funcion);
}

internal readonly record struct RectanguloHud(float X, float Y, float Ancho, float Alto)
{
    internal float Derecha => X + Ancho;
    internal float Abajo => Y + Alto;
    /// <summary>
    /// Edges are half-open, so two rectangles that only touch along a side do not intersect.
    /// </summary>
    internal bool Interseca(RectanguloHud otro) => X < otro.Derecha && Derecha > otro.X && Y < otro.Abajo && Abajo > otro.Y;
}

internal readonly record struct HuecoEquipoHud(TipoHuecoEquipoHud Que, RectanguloHud Caja, Reglas.Objetos.RanuraEquipo? Ranura);
