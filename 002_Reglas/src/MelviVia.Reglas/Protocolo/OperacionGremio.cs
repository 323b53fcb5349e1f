/*
 * Declares the guild operation kinds, the byte result codes returned for them, and the kinds of
 * change reported on a stock entry. No member has an explicit value, so each takes its position
 * counted from zero, and inserting or reordering members renumbers every later one.
 */
namespace MelviVia.Reglas.Protocolo;

/// <summary>Familia solicitada de una gestión de gremio.</summary>
public enum OperacionGremio : byte
{
    Crear,
    Disolver,
    Invitar,
    AceptarInvitacion,
    RechazarInvitacion,
    Expulsar,
    Salir,
    TraspasarLiderazgo,
    CrearRango,
    CambiarNombreRango,
    CambiarPermisosRango,
    EliminarRango,
    CambiarRangoMiembro,
    DeclararLimiteRetirada,
    CambiarLimiteRetirada,
    QuitarLimiteRetirada,
    DepositarAlmacen,
    RetirarAlmacen,
}

/// <summary>Código estable de resultado para una gestión de gremio.</summary>
public enum MotivoOperacionGremio : byte
{
    /// <summary>
    /// As the zero value, Permitida is also what default(MotivoOperacionGremio) yields, so an unset
    /// result reads as allowed.
    /// </summary>
    Permitida,
    IdentificadorInvalido,
    NombreInvalido,
    NombreYaUsado,
    YaPerteneceAGremio,
    GremioNoEncontrado,
    SoloLiderPuedeDisolver,
    AlmacenNoVacio,
    SinPermisoInvitar,
    InvitacionPropia,
    InvitadoYaPerteneceAGremio,
    InvitacionCaducada,
    InvitacionNoEncontrada,
    SinPermisoExpulsar,
    MiembroNoEncontrado,
    LiderDebeTraspasarAntes,
    SoloLiderActualPuedeTraspasar,
    NuevoLiderNoEsMiembro,
    ErrorPersistencia,
    MotivoInvalido,
    NombreRangoInvalido,
    NombreRangoYaUsado,
    RangoNoEncontrado,
    SoloLiderPuedeAdministrarRangos,
    RangoEnUso,
    LimiteRetiradaYaDeclarado,
    LimiteRetiradaNoEncontrado,
    ObjetoInvalido,
    ObjetoNoEncontrado,
    CantidadInvalida,
    PeriodoInvalido,
    PersonajeNoPerteneceAlGremio,
    InstanciaNoEncontrada,
    ObjetoVinculado,
    ContenedorNoAdmitido,
    EstadoIndividualSinPieza,
    ExistenciaNoEncontrada,
    CantidadNoDisponible,
    SinPermisoRetirar,
    LimiteAgotado,
    /// <summary>
    /// Last of 41 members, value 40; codes appended after it leave earlier values unchanged.
    /// </summary>
    RangoSuperiorAlInvitador,
}

/// <summary>Naturaleza del cambio notificado sobre una existencia.</summary>
public enum TipoCambioSuelo : byte
{
    /// <summary>
    /// Alta is 0, Cantidad 1 and Baja 2.
    /// </summary>
    Alta,
    Cantidad,
    Baja,
}
