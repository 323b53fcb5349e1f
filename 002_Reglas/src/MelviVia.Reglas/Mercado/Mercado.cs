namespace MelviVia.Reglas.Mercado;

/// <summary>
/// Estado público de una orden.
/// </summary>
public enum EstadoOrdenMercado : byte
{
    /// <summary>
    /// Vigente is zero, so a default-initialized state reads as a live order.
    /// </summary>
    Vigente = 0,
    Ejecutada = 1,
    Cancelada = 2,
    Caducada = 3,
}

/// <summary>
/// Veredicto de una orden.
/// </summary>
public enum MotivoOrden
{
    /// <summary>Procede.</summary>
    Permitida = 0,

    /// <summary>
    /// Permitida is zero, so a default-initialized MotivoOrden reads as success.
    /// </summary>
    CantidadInvalida = 1,
    PrecioInvalido = 2,

    /// <summary>Precio fuera del rango admitido.</summary>
    PrecioFueraDeRango = 3,

    ImporteFueraDeRango = 4,
    SinExistencias = 5,
    SinMoneda = 6,
    ObjetoNoComerciable = 7,
    PiezaInvalida = 8,

    /// <summary>El mercado sólo sirve en la ciudad principal.</summary>
    SoloCiudadPrincipal = 9,

    /// <summary>La orden no existe.</summary>
    OrdenNoEncontrada = 10,

    /// <summary>La orden existe pero no es de quien la pide.</summary>
    OrdenAjena = 11,

    /// <summary>El cambio no se pudo guardar.</summary>
    ErrorPersistencia = 12,
}

/// <summary>
/// Operación de mercado confirmada.
/// </summary>
public enum OperacionMercadoConfirmada : byte
{
    Publicacion = 0,
    Cancelacion = 1,
}

/// <summary>
/// Compra is zero and therefore the default when no type is set.
/// </summary>
public enum TipoOrden
{
    Compra = 0,
    Venta = 1,
}
