namespace MelviVia.Reglas.Gremios;

/// <summary>
/// Razones de la retirada de fondos de un gremio.
/// </summary>
public enum MotivoRetiradaGremio
{
    /// <summary>Retirada permitida.</summary>
    Permitida = 0,

    /// <summary>Importe cero, negativo o no válido.</summary>
    CantidadInvalida = 1,

    /// <summary>Quien retira no tiene permiso.</summary>
    SinPermiso = 2,

    /// <summary>El permiso no declara un tope retirable usable.</summary>
    LimiteInvalido = 3,

    /// <summary>El tope retirable ya se agotó.</summary>
    LimiteAgotado = 4,
}
