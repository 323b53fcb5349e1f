namespace MelviVia.Reglas.Controles;

/// <summary>
/// Clasificación del atajo numérico: una habilidad de la barra, un equipo
/// que se equipa o ninguna acción.
/// </summary>
public enum AccionAtajoNumerico
{
    /// <summary>
    /// Ninguna is zero, so an unassigned shortcut resolves to no action.
    /// </summary>
    Ninguna = 0,
    Habilidad = 1,
    Equipar = 2,
}
