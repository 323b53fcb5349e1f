using System;

namespace MelviVia.Cliente.Entrada;

/// <summary>
/// Lo que de la entrada se recuerda entre una sesion y otra, en vez de tipearlo y ajustarlo cada vez. Solo se guardan datos que no son credenciales: el correo recordado es unicamente un atajo para no reescribirlo.
/// </summary>
internal sealed record PreferenciasEntrada(
    string? CorreoRecordado,
    string Locale,
    float VolumenGeneral,
    float EscalaInterfaz,
    bool PantallaCompleta)
{
    /// <summary>Fabrica normalizada: recorta el correo recordado --vacio no recuerda nada--, exige un idioma real y acota el volumen y la escala a su rango.</summary>
    internal static PreferenciasEntrada Crear(string? correoRecordado, string locale, float volumenGeneral, float escalaInterfaz, bool pantallaCompleta)
    {
        // Only "es" and "en" pass. Anything else, including null or "ES", throws instead of
        // falling back to a default.
        if (locale is not ("es" or "en"))
        {
            throw new ArgumentOutOfRangeException(nameof(locale), "el idioma de entrada debe ser 'es' o 'en'.");
        }
        // A blank or whitespace-only email is stored as null, so RecordabaExactamente can never
        // match it. Out-of-range values are clamped, not rejected: volume 1.3 becomes 1 and scale
        // 0.5 becomes 0.8.
        return new PreferenciasEntrada(
            String.IsNullOrWhiteSpace(correoRecordado) ? null : correoRecordado.Trim(),
            locale,
            Math.Clamp(volumenGeneral, 0f, 1f),
            Math.Clamp(escalaInterfaz, 0.8f, 1.5f),
            pantallaCompleta);
    }

    /// <summary>El arranque de siempre, por si no hay nada guardado: espanol, volumen al 80%, escala normal, en ventana y sin correo recordado.</summary>
    internal static PreferenciasEntrada Predeterminadas => Crear(null, "es", 0.8f, 1f, false);

    /// <summary>Si el correo recordado coincide con el actual, sin distinguir mayusculas ni espacios de los extremos.</summary>
    internal bool RecordabaExactamente(string correoActual) =>
        !String.IsNullOrWhiteSpace(CorreoRecordado) && !String.IsNullOrWhiteSpace(correoActual) &&
        String.Equals(CorreoRecordado!.Trim(), correoActual.Trim(), StringComparison.OrdinalIgnoreCase);
}
