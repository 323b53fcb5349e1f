/*
 * Defines two plain enumerations for client notices: how a notice is displayed and which event
 * produced it.
 */
namespace MelviVia.Cliente.Red;

/// <summary>Con qué se ve un aviso.</summary>
public enum SeveridadAviso
{
    /// <summary>
    /// Members get implicit values from zero in declaration order, so reordering or inserting
    /// members changes their underlying numbers.
    /// </summary>
    Informacion,
    Logro,
    Advertencia,
    Rechazo,
}

/// <summary>Qué lo originó.</summary>
public enum TipoAviso
{
    NivelSubido,
    AccionRechazada,
    FaseJefe,
    CanalizacionJefe,
    CanalizacionRota,
    MejoraSubida,
    MejoraFallida,
    MejoraImposible,
    MovimientoContenedor,
    InvitacionGrupo,
    Cartel,
    DenunciaRecibida,
    AccionSocial,
    ResultadoInteraccion,
    Narrativa,
    MercadoConfirmado,
    EntradaZona,
    PrivadoRecibido,
    AccionTienda,
}
