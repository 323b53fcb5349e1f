using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace MelviVia.Reglas.Protocolo;

/// <summary>
/// Versión del protocolo. Mayor: cambio no compatible; Menor: añadidos
/// compatibles hacia atrás. El cliente presenta la suya y el servidor la
/// valida con <see cref="Protocolo.Comprobar"/>. El valor servido no se
/// toma de esta clase, sino de <c>protocolo-version.json</c> (embebido en
/// este ensamblado, ver <see cref="Protocolo.Actual"/>).
/// </summary>
public readonly record struct VersionProtocolo(int Mayor, int Menor)
{
    /// <summary>
    /// This produces the same "mayor.menor" form that TryParse accepts.
    /// </summary>
    public override string ToString() => $"{Mayor}.{Menor}";

    /// <summary>Extrae del texto del cliente ("mayor.menor").</summary>
    public static bool TryParse(string? texto, out VersionProtocolo version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(texto)) return false;
        // "1.2.3" yields three parts and "1." leaves an empty part, so both are rejected.
        // int.TryParse accepts signs and surrounding spaces, so " -1.2" parses.
        var partes = texto.Split('.');
        if (partes.Length != 2
            || !int.TryParse(partes[0], out var mayor)
            || !int.TryParse(partes[1], out var menor))
        {
            return false;
        }
        version = new VersionProtocolo(mayor, menor);
        return true;
    }
}

/// <summary>
/// Resultado de comprobar un cliente contra la versión servida. Si no acepta,
/// <see cref="MotivoClave"/> lleva la clave i18n del error.
/// </summary>
public readonly record struct ResultadoCompatibilidad(
    bool Aceptado,
    string MotivoClave)
{
    /// <summary>Cliente aceptado, sin motivo de rechazo.</summary>
    public static readonly ResultadoCompatibilidad Ok = new(true, string.Empty);
}

/// <summary>
/// Punto único de decisión sobre la compatibilidad entre servidor y cliente.
/// </summary>
public static class Protocolo
{
    /// <summary>
    /// Versión servida por el servidor: valor leído de
    /// <c>protocolo-version.json</c> (embebido en este ensamblado), no un
    /// campo duplicado aquí.
    /// </summary>
    public static VersionProtocolo Actual => Datos.Value.Actual;

    /// <summary>La menor versión de cliente que este servidor acepta.</summary>
    public static VersionProtocolo Minima => Datos.Value.Minima;

    public static ResultadoCompatibilidad Comprobar(VersionProtocolo cliente)
    {
        // For example, with Actual 3.5 and Minima 3.2, clients 3.2 through 3.5 pass, while 3.6,
        // 3.1 and any 4.x are rejected. Both failures use the same i18n key.
        if (cliente.Mayor != Actual.Mayor) return new(false, "red.error.version_incompatible");
        if (cliente.Menor > Actual.Menor || cliente.Menor < Minima.Menor)
        {
            return new(false, "red.error.version_incompatible");
        }
        return ResultadoCompatibilidad.Ok;
    }

    /// <summary>
    /// Lazy's default mode loads once and is thread-safe. If Cargar throws, the exception is cached
    /// and every later read of Actual or Minima rethrows it.
    /// </summary>
    private static readonly Lazy<(VersionProtocolo Actual, VersionProtocolo Minima)> Datos =
        new(Cargar);

    /// <summary>
    /// Lee el JSON minúsculo del recurso con <see cref="JsonDocument"/>.
    /// </summary>
    private static (VersionProtocolo, VersionProtocolo) Cargar()
    {
        var ensamblado = typeof(Reglas.Protocolo.Protocolo).Assembly;
        // The resource is matched by name suffix, so the namespace prefix in the manifest name
        // does not matter. If several resources match, the first one wins.
        var recurso = ensamblado.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("protocolo-version.json", StringComparison.Ordinal))
            ?? throw new InvalidOperationException(
                "No se encontro protocolo-version.json empotrado en MelviVia.Reglas. " +
                "Revisa el EmbeddedResource del csproj.");
        using var stream = ensamblado.GetManifestResourceStream(recurso)!;
        using var doc = JsonDocument.Parse(stream);
        var raiz = doc.RootElement;
        // Expected shape: {"mayor":n,"menor":n,"minimaAceptada":{"mayor":n,"menor":n}}. Names are
        // case-sensitive. A missing property or a non-int32 value throws during loading.
        var actual = new VersionProtocolo(
            raiz.GetProperty("mayor").GetInt32(),
            raiz.GetProperty("menor").GetInt32());
        var minima = raiz.GetProperty("minimaAceptada");
        return (actual, new VersionProtocolo(minima.GetProperty("mayor").GetInt32(),
            minima.GetProperty("menor").GetInt32()));
    }
}
