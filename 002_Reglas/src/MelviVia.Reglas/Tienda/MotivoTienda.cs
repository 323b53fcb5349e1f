namespace MelviVia.Reglas.Tienda;

/// <summary>Motivo de una consulta sobre oferta de tienda.</summary>
public enum MotivoTienda
{
    /// <summary>
    /// Permitida is zero, so a default value counts as allowed.
    /// </summary>
    Permitida,
    FueraDeAlcance,
    NoLoVende,
    NoLoCompra,
    CantidadInvalida,
    SinMoneda,
    SinExistencias,
    PiezaInvalida,
    ErrorPersistencia,
    MochilaLlena,
}
