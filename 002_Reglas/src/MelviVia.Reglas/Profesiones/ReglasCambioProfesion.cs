namespace MelviVia.Reglas.Profesiones;

/// <summary>Motivo de una consulta sobre cambio de profesión.</summary>
public enum MotivoProfesion
{
    /// <summary>
    /// Permitido is zero, so an unset or default value reads as allowed.
    /// </summary>
    Permitido,
    NivelInsuficiente,
    ExigeMaestria,
    DemasiadasMaestrias,
    CambioDemasiadoPronto,
    SinMoneda,
}
