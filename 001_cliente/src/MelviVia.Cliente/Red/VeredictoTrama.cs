namespace MelviVia.Cliente.Red;

/// <summary>
/// Lo que decide el cliente ante cada trama.
/// </summary>
internal enum VeredictoTrama
{
    /// <summary>
    /// Aceptada is first, so it is the zero value and the default of an unset verdict.
    /// </summary>
    Aceptada,
    /// <summary>Vacía: no se ha leído nada de la red.</summary>
    TramaVacia,
    /// <summary>Desconocida, distinta de las que el cliente usa.</summary>
    TipoDesconocido,
    /// <summary>En el sentido contrario al esperado.</summary>
    SentidoInvertido,
    /// <summary>De una fase de la conexión distinta de la actual.</summary>
    FaseIncorrecta,
    /// <summary>Con un número que no es el del envío en curso.</summary>
    CorrelacionIncorrecta,
}
