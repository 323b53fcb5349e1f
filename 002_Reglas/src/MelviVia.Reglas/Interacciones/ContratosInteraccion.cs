/*
 * Immutable records for what an interaction returns: an examine view made of lines, where each
 * line is a format key with typed arguments, plus confirmation requests and outcomes.
 */
namespace MelviVia.Reglas.Interacciones;

/// <summary>
/// Tipo says which payload counts: the factories fill Texto for keys or user text, or Numero for
/// numbers, and leave the other at its default.
/// </summary>
public sealed record ArgumentoExamen(
    TipoArgumentoExamen Tipo,
    string Texto = "",
    long Numero = 0)
{
    public static ArgumentoExamen Clave(string clave) =>
        new(TipoArgumentoExamen.ClaveTraduccion, clave);

    public static ArgumentoExamen DeUsuario(string texto) =>
        new(TipoArgumentoExamen.TextoUsuario, texto);

    public static ArgumentoExamen DeNumero(long numero) =>
        new(TipoArgumentoExamen.Numero, string.Empty, numero);
}

public sealed record LineaExamen(
    string FormatoClave,
    IReadOnlyList<ArgumentoExamen> Argumentos);

public sealed record VistaExamen(
    TipoObjetivoInteraccion Tipo,
    IReadOnlyList<LineaExamen> Lineas);

public sealed record SolicitudConfirmacionInteraccion(
    string Token,
    AccionInteraccion Accion,
    string MensajeClave);

/// <summary>
/// Aceptada and CambioEstado are separate flags, so an accepted action can leave state unchanged.
/// </summary>
public sealed record ResultadoInteraccion(
    AccionInteraccion Accion,
    bool Aceptada,
    bool CambioEstado,
    string MensajeClave);
