namespace MelviVia.Cliente.Red;

/// <summary>
/// Con qué cuenta reanuda la sesión y con qué clave, empatadas como un par.
/// </summary>
/// <param name="CuentaId">La cuenta a la que se vuelve; 0 si todavía no se sabe cuál es.</param>
/// <param name="TokenReconexion">El token con que se reclama, o vacío si no se conoce ninguno válido.</param>
internal readonly record struct IdentidadSesion(long CuentaId, string TokenReconexion);
