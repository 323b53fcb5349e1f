using System;
using System.Collections.Generic;
using System.Text.Json;
using MelviVia.Cliente.Interfaz;

namespace MelviVia.Cliente.Render;

/// <summary>Lo que sobre una zona va a donde se sirve un encargo: dónde queda y qué letrero lleva.</summary>
public sealed record ServicioMarca(PuntoMarca Punto, bool EsTablon, string NombreClave);

/// <summary>La traducción de la respuesta cruda del servidor a los cálculos de las marcas.</summary>
public static class LecturaMarcasEncargo
{
    /// <summary>
    /// La definición de la marca de una misión: su otorgante si lo lleva, su inicio y sus objetivos
    /// con la pieza de cada uno.
    /// </summary>
    public static DefinicionMarca Mision(JsonElement mision)
    {
        // A missing or non-string otorganteId, JSON null included, counts as no otorgante.
        string? otorganteId = mision.TryGetProperty("otorganteId", out var otorganteEl)
            && otorganteEl.ValueKind == JsonValueKind.String
                ? otorganteEl.GetString()
                : null;
        var objetivos = new List<ObjetivoMarca>();
        // "objetivos", each "punto", "inicio" and "id" are required. GetProperty throws
        // KeyNotFoundException when one is missing.
        foreach (var objetivoEl in mision.GetProperty("objetivos").EnumerateArray())
            objetivos.Add(new ObjetivoMarca(
                Punto(objetivoEl.GetProperty("punto")),
                PiezasEncargo.ParaObjetivo(Texto(objetivoEl, "objeto"), Texto(objetivoEl, "encuentroId"))));
        return new DefinicionMarca(
            mision.GetProperty("id").GetString()!,
            otorganteId,
            Punto(mision.GetProperty("inicio")),
            objetivos);
    }

    /// <summary>Si un servicio lleva letrero: todos menos la tienda.</summary>
    public static bool SeRotula(JsonElement servicio) => servicio.GetProperty("tipo").GetString() != "tienda";

    /// <summary>El punto y la marca de un servicio por su respuesta.</summary>
    public static ServicioMarca Servicio(JsonElement servicio)
    {
        // Only the "misiones" type is a tablón. Every other type, unknown ones too, is not.
        bool esTablon = servicio.GetProperty("tipo").GetString() == "misiones";
        return new ServicioMarca(
            Punto(servicio.GetProperty("punto")),
            esTablon,
            servicio.GetProperty("nombreClave").GetString()!);
    }

    /// <summary>Las recompensas de una misión: los objetos con su cantidad y la experiencia.</summary>
    public static RecompensaEncargo Recompensa(JsonElement mision)
    {
        var recompensas = new List<(string, long)>();
        // Recompensas and experiencia may both be absent, which gives an empty list and 0.
        if (mision.TryGetProperty("recompensas", out var recompensasEl))
            foreach (var reco in recompensasEl.EnumerateArray())
                recompensas.Add((reco.GetProperty("objetoId").GetString()!, reco.GetProperty("cantidad").GetInt64()));
        long exp = mision.TryGetProperty("experiencia", out var expEl) ? expEl.GetInt64() : 0;
        return new RecompensaEncargo(mision.GetProperty("id").GetString()!, recompensas, exp);
    }

    /// <summary>
    /// A non-string field reads as absent, so ParaObjetivo falls back to the encuentro or the
    /// tablón.
    /// </summary>
    private static string? Texto(JsonElement objeto, string campo) =>
        objeto.TryGetProperty(campo, out var valor) && valor.ValueKind == JsonValueKind.String
            ? valor.GetString()
            : null;

    /// <summary>
    /// All four fields are required. GetInt32 throws when a coordinate is not a number that fits in
    /// an int.
    /// </summary>
    public static PuntoMarca Punto(JsonElement punto) => new(
        punto.GetProperty("zonaId").GetString()!,
        punto.GetProperty("x").GetInt32(),
        punto.GetProperty("y").GetInt32(),
        punto.GetProperty("piso").GetInt32());
}
