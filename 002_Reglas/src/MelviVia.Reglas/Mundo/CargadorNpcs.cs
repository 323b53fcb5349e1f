/*
 * Reads one habitant's JSON file into a DefinicionNpc by building the route, then the optional
 * stroll and dialogue, then the required identity fields. A missing required property or a value
 * of the wrong type makes the accessor throw.
 */
using System.Text.Json;
using MelviVia.Reglas.Arte;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// Carga la definición JSON de un habitante: identidad, forma, ruta y, opcionalmente,
/// paseo y repertorio. No valida semánticas del mundo.
/// </summary>
public static class CargadorNpcs
{
    public static DefinicionNpc Cargar(string archivo)
    {
        // Every JsonElement read below belongs to this document, so each value is copied into
        // strings and numbers before the document is disposed on return.
        using var documento = JsonDocument.Parse(File.ReadAllText(archivo));
        var raiz = documento.RootElement;

        // Floor is read as a signed byte, so values outside -128..127 throw.
        var ruta = Array.AsReadOnly(raiz.GetProperty("ruta")
            .EnumerateArray()
            .Select(p => new Posicion(
                p.GetProperty("x").GetInt32(),
                p.GetProperty("y").GetInt32(),
                p.GetProperty("piso").GetSByte()))
            .ToArray());

        PaseoNpc? paseo = null;
        // Without "paseo" the stroll stays null, but once it is present all three fields are
        // required.
        if (raiz.TryGetProperty("paseo", out var p))
            paseo = new PaseoNpc(
                p.GetProperty("radio").GetInt32(),
                p.GetProperty("pausaMinMs").GetInt32(),
                p.GetProperty("pausaMaxMs").GetInt32());

        IReadOnlyList<LineaDialogoNpc>? dialogo = null;
        if (raiz.TryGetProperty("dialogo", out var d))
            dialogo = Array.AsReadOnly(d.EnumerateArray().Select(l =>
            {
                var clave = l.GetProperty("clave").GetString()!;
                string? misionId = l.TryGetProperty("misionId", out var m) ? m.GetString() : null;
                // Names match EstadoMisionDialogo case-insensitively, and an unknown name throws.
                EstadoMisionDialogo? estado = l.TryGetProperty("estado", out var e)
                    ? Enum.Parse<EstadoMisionDialogo>(e.GetString()!, ignoreCase: true)
                    : null;
                return new LineaDialogoNpc(clave, misionId, estado);
            }).ToArray());

        // Forma is parsed the same way against FormaCriatura.
        return new DefinicionNpc(
            raiz.GetProperty("id").GetString()!,
            raiz.GetProperty("nombreClave").GetString()!,
            raiz.GetProperty("zonaId").GetString()!,
            Enum.Parse<FormaCriatura>(raiz.GetProperty("forma").GetString()!, ignoreCase: true),
            raiz.GetProperty("cadenciaMs").GetInt32(),
            ruta,
            paseo,
            dialogo);
    }
}
