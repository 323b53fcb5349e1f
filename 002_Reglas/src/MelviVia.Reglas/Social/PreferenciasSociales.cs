/*
 * Immutable record of social settings: three visibility levels, three permission flags and a
 * language-filter flag set, plus one shared preset.
 */
namespace MelviVia.Reglas.Social;

public sealed record PreferenciasSociales(
    VisibilidadSocial Presencia,
    VisibilidadSocial Ubicacion,
    VisibilidadSocial Actividad,
    bool PermitirSolicitudesAmistad,
    bool PermitirInvitacionesGrupo,
    bool PermitirPrivadosDesconocidos,
    CategoriasFiltroLenguaje FiltroLenguaje
)
{
    /// <summary>
    /// Preset built once: every visibility is Amigos, only PermitirPrivadosDesconocidos is false,
    /// and two filter categories are OR-ed.
    /// </summary>
    public static PreferenciasSociales Conservadoras { get; } = new(
        VisibilidadSocial.Amigos,
        VisibilidadSocial.Amigos,
        VisibilidadSocial.Amigos,
        true,
        true,
        false,
        CategoriasFiltroLenguaje.InsultoFuerte | CategoriasFiltroLenguaje.VulgaridadLeve
    );
}
