namespace MelviVia.Reglas.Cuentas;

/// <summary>
/// Reglas del correo y la contraseña de una cuenta, idénticas en el cliente y el servidor.
/// </summary>
public static class ReglasCredenciales
{
    public const int LongitudMaximaCorreo = 254;
    public const int LongitudMinimaContrasena = 8;
    public const int LongitudMaximaContrasena = 256;

    /// <summary>Una parte local y un dominio con punto, sin espacios ni una segunda arroba.</summary>
    public static Validacion ComprobarCorreo(string correo)
    {
        int arroba = correo.IndexOf('@');
        string dominio = arroba < 0 ? "" : correo[(arroba + 1)..];
        bool valido = correo.Length <= LongitudMaximaCorreo && arroba > 0
            && !dominio.Contains('@') && !correo.Any(char.IsWhiteSpace)
            && dominio.IndexOf('.') > 0 && !dominio.EndsWith('.');
        return valido ? Validacion.Ok : Validacion.Fallo("cuenta.error.correo_invalido");
    }

    public static Validacion ComprobarContrasena(string contrasena)
    {
        // Length is checked first, so a short password reports contrasena_corta even if it also
        // has control chars.
        if (contrasena.Length < LongitudMinimaContrasena) return Validacion.Fallo("cuenta.error.contrasena_corta");
        if (contrasena.Length > LongitudMaximaContrasena || contrasena.Any(char.IsControl))
            return Validacion.Fallo("cuenta.error.contrasena_invalida");
        return Validacion.Ok;
    }
}
