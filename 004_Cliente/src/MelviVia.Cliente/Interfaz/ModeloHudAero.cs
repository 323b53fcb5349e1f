/*
 * Declares the HUD's enums for actions, equipment slots, panels, friend filters and orders, hints,
 * tactic icons and stroke kinds. Each numbers its members from zero in declaration order.
 */
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Covers open, toggle, use and minimap actions. No member has an explicit value, so inserting one
/// renumbers every later member.
/// </summary>
public enum TipoAccionHud
{
    AbrirEstado,
    AlternarBolsa,
    AlternarMochila,
    AlternarGrupo,
    AlternarPrivacidad,
    AlternarAjustes,
    Combate,
    Escudo,
    Brujula,
    Mapa,
    MinimapaAcercar,
    MinimapaAlejar,
    MinimapaCentrar,
    MinimapaAlternar,
    UsarHotbar,
    UsarInventario,
    Desequipar,
    AbrirBolsaGrande,
    AbrirAmigos,
    AbrirVivienda,
    AbrirMenu
}

/// <summary>
/// Unlike the public enums here, this and TipoTrazoHud are internal and usable only inside this
/// assembly.
/// </summary>
internal enum TipoHuecoEquipoHud
{
    Casco,
    Collar,
    Armadura,
    Arma,
    Escudo,
    Piernas,
    Botas,
    Anillo
}

public enum TipoPanelHud
{
    Estado,
    Amigos,
    Gremio,
    Vivienda,
    Mercado,
    Contenedor,
    Ajustes,
    Fabricacion,
    Personalizar,
    Tienda,
    Diario
}

public enum FiltroPresenciaAmigos
{
    Todos,
    EnLinea,
    Desconectados,
    Ocupados,
    Ausentes
}

/// <summary>
/// Nombre is member zero and therefore the default ordering value.
/// </summary>
public enum OrdenAmigos
{
    Nombre,
    Nivel,
    Estado,
    UltimaConexion
}

public enum Pista
{
    EsquivarTelegrafia,
    Recuperarse,
    Moverse,
    Equiparse,
    HablarConNpc,
    FijarObjetivo,
    UsarHabilidad,
    AbrirBolsa,
    VerDiario
}

public enum IconoTactica
{
    Equilibrada,
    Ofensiva,
    Defensiva,
    MantenerPosicion,
    Perseguir,
    ModoSeguro
}

internal enum TipoTrazoHud
{
    FondoOpaco,
    Borde,
    Texto,
    Icono,
    Silueta,
    Minimapa,
    MarcaJugador,
    ControlMinimapa,
    BarraEstado,
    CubetaEstado,
    Ranura,
    RanuraHotbar,
    Divisor
}
