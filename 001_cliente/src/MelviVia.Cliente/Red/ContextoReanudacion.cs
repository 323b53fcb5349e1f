namespace MelviVia.Cliente.Red;

/// <summary>
/// Lo que vale de retomar la sesión al abrir, empaquetado. Se pasa entero porque quien lo decide es una función
/// pura: contarle por separado a qué cuenta se piensa volver y cómo se llega ahí es lo mismo liarse dos veces.
/// </summary>
/// <param name="EsReintento">Si es un intento de reconexión tras un corte, y no un arranque limpio.</param>
/// <param name="HayToken">Si el token local sigue recordado en esta máquina.</param>
/// <param name="HayCredenciales">Si hay credenciales guardadas con que retomar la cuenta como último recurso.</param>
internal readonly record struct ContextoReanudacion(bool EsReintento, bool HayToken, bool HayCredenciales)
{
    /// <summary>Del material de las opciones y el propio token: el único sitio que sabe si <c>token</c> viene vacío u omitido.</summary>
    internal static ContextoReanudacion DesdeMaterial(bool esReintento, string? token, string correo, string contrasena)
        => new(esReintento, !string.IsNullOrEmpty(token), !string.IsNullOrEmpty(correo) && !string.IsNullOrEmpty(contrasena));
}
