namespace MelviVia.Reglas.Grupos;

/// <summary>
/// Regla de reparto del botín del grupo.
/// </summary>
public enum ReglaBotin
{
    /// <summary>Necesidad gana; si nadie la pidió, Codicia; y entre iguales, el que saca mayor número.</summary>
    NecesidadCodicia = 0,
    /// <summary>Orden fijo de turnos.</summary>
    Turnos = 1,
    /// <summary>El líder reparte ítem por ítem.</summary>
    Asignacion = 2,
    /// <summary>Reparto libre.</summary>
    Libre = 3,
}

/// <summary>
/// Interés de un miembro sobre un objeto del botín.
/// </summary>
public enum Interes
{
    /// <summary>
    /// Ascending priority: Necesidad beats Codicia, and Codicia beats Pasa, as the NecesidadCodicia
    /// rule requires.
    /// </summary>
    Pasa = 0,
    Codicia = 1,
    Necesidad = 2,
}

/// <summary>
/// Por qué se rechazó una operación de grupo.
/// </summary>
public enum MotivoGrupo
{
    /// <summary>Operación completada o invitación enviada.</summary>
    Permitido = 0,
    /// <summary>
    /// Permitido is zero, so a default MotivoGrupo reads as success.
    /// </summary>
    GrupoLleno = 1,
    YaEnUnGrupo = 2,
    NoEsMiembro = 3,
    NoLidera = 4,
    EncuentroActivo = 5,
    NoTeInvitaron = 6,
    NoEstaCerca = 7,
    ReglaNoOperativa = 8,
}
