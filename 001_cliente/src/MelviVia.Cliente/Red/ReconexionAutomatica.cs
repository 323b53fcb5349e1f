namespace MelviVia.Cliente.Red;

/// <summary>Acción que sigue a la bienvenida del servidor.</summary>
internal enum AccionTrasBienvenida
{
    /// <summary>
    /// First member is zero, so a default-initialised field means no follow-up action.
    /// </summary>
    Ninguna,
    AnunciarConexion,
    PerderSocket,
    AnunciarAcceso,
    RegistroConfirmado,
    Reanudar,
    Reautenticar,
}
