namespace MelviVia.Cliente.Red;

/// <summary>
/// Resultado de vaciar la cola de pendientes contra un socket dado. <c>Restantes</c> solo es 0 si la cola
/// entera salio: un socket que no arranco deja lo que quedaba a la espera del siguiente.
/// </summary>
internal readonly record struct ResultadoVaciado(
    int Enviados,
    int Restantes,
    bool AltaEnviada,
    bool AccesoEnviado)
{
    /// <summary>
    /// Looks only at Restantes, not at whether AltaEnviada or AccesoEnviado were sent.
    /// </summary>
    internal bool TodoSalio => Restantes == 0;
}
