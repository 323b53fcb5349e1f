namespace MelviVia.Cliente.Controles;

using MelviVia.Reglas.Mundo;

/// <summary>
/// Impide una segunda marcha en la misma pulsación.
///
/// Tras un cambio de zona se ignora la dirección que seguía pulsada hasta que llega otra
/// distinta o ninguna.
/// </summary>
public sealed class BloqueoTrasTraslado
{
    private Direccion? _bloqueada;

    /// <summary>
    /// Bloquea la dirección que estaba pulsada al cambiar de zona.
    /// </summary>
    public void AlCambiarDeZona(Direccion? pulsada)
    {
        // Passing null leaves nothing blocked, so every direction is allowed at once.
        _bloqueada = pulsada;
    }

    /// <summary>Rechaza la dirección bloqueada; cualquier otra levanta el bloqueo y se acepta.</summary>
    public bool Permite(Direccion? pulsada)
    {
        if (_bloqueada is null)
            return true;
        // Releasing every key (null) counts as a different direction, so it also lifts the block.
        if (pulsada == _bloqueada)
            return false;
        _bloqueada = null;
        return true;
    }
}
