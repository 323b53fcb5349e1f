using System.Globalization;
using System.Text;

namespace MelviVia.Reglas.Cuentas;

/// <summary>
/// Reglas del nombre de un personaje, idénticas en el cliente y el servidor.
/// El nombre se valida en claro; solo al buscar nombres reservados se normaliza.
/// </summary>
public static class ReglasNombre
{
    public const int LongitudMinima = 2;
    public const int LongitudMaxima = 20;

    /// <summary>Variantes tomadas ya normalizadas: al comprobar solo se compara el prefijo.</summary>
    private static readonly string[] Reservados = ["gm", "gamemaster", "admin", "administrador", "moderador", "soporte", "staff", "sistema", "servidor", "oficial"];

    public static Validacion Comprobar(string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return Validacion.Fallo("nombre.error.vacio");
        // This runs before the length check, so the length is measured on the name exactly as
        // typed.
        if (nombre != nombre.Trim()) return Validacion.Fallo("nombre.error.espacios_alrededor");
        if (nombre.Length < LongitudMinima || nombre.Length > LongitudMaxima) return Validacion.Fallo("nombre.error.longitud");

        var espacios = 0;
        foreach (var c in nombre)
        {
            // Only the plain space is allowed here. A tab or other whitespace fails as an invalid
            // character.
            if (c == ' ') { espacios++; continue; }
            if (!EsLetraLatina(c)) return Validacion.Fallo("nombre.error.caracteres");
        }

        // At most one space is allowed, so "Ana Sol" passes but "Ana de Sol" fails.
        if (espacios > 1) return Validacion.Fallo("nombre.error.demasiados_espacios");
        // The reserved check runs last, only on names that passed every other rule.
        if (EsReservado(nombre)) return Validacion.Fallo("nombre.error.reservado");
        return Validacion.Ok;
    }

    /// <summary>
    /// Pliegue de confusables: NFD + se quitan las marcas + minúsculas + NFC otra vez.
    /// Minúsculas con ToLowerInvariant, independientes de la cultura.
    /// </summary>
    public static string Normalizar(string nombre)
    {
        var descompuesto = nombre.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(descompuesto.Length);
        foreach (var c in descompuesto)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private static bool EsReservado(string nombre)
    {
        // Removing spaces makes "Game Master" fold to "gamemaster" and "Ádmin" fold to "admin".
        var plegado = Normalizar(nombre).Replace(" ", "");
        foreach (var r in Reservados)
            if (plegado == r || plegado.StartsWith(r, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// IsLetter is needed because the range also holds × and ÷, which are not letters.
    /// </summary>
    private static bool EsLetraLatina(char c) =>
        c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' || (c >= '\u00C0' && c <= '\u024F' && char.IsLetter(c));
}
