using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using MelviVia.Reglas.Arte;

namespace MelviVia.Cliente.Render;

/// <summary>NPC que el autorado expone: nombre que lo nombra en conversación y cuerpo.</summary>
public sealed record NpcCliente(string Id, string NombreClave, FormaCriatura Forma)
{
    /// <summary>Casa del NPC (el primer punto de su ruta); null si el autorado no la marca.</summary>
    public PuntoMarca? Casa { get; init; }

    /// <summary>Nombre del asset: el id, lo que <c>Assets.CodigoDe</c> ya sabe absorber.</summary>
    public string Hoja => "npc_" + Id;
}

/// <summary>Catálogo de NPCs en el orden canónico de id — base de la rotación sin repetir.</summary>
public sealed class CatalogoNpcsCliente(IEnumerable<NpcCliente> npcs)
{
    private readonly IReadOnlyList<NpcCliente> _npcs =
        [.. npcs.OrderBy(n => n.Id, StringComparer.Ordinal)];

    public IReadOnlyList<NpcCliente> Todos => _npcs;

    /// <summary>NPC con ese nombre (un autorado nuevo nace sin recompilar el cliente).</summary>
    public NpcCliente? DeNombre(string? nombreClave) =>
        nombreClave is null ? null : _npcs.FirstOrDefault(n => n.NombreClave == nombreClave);

    /// <summary>NPC con ese id (una marca nueva nace sin recompilar el cliente).</summary>
    public NpcCliente? DeId(string id) => _npcs.FirstOrDefault(n => n.Id == id);

    /// <summary>Hojas de la misma familia: las propias del NPC y, detrás, las de relleno.</summary>
    public IEnumerable<string> HojasPara(FormaCriatura forma, string? nombreClave)
    {
        // The NPC's own sheet comes first only if its form matches. Otherwise, or with a null or
        // unknown name, only same-form sheets are listed, in id order.
        var propio = DeNombre(nombreClave) is { } n && n.Forma == forma ? n : null;
        if (propio is not null) yield return propio.Hoja;
        // ReferenceEquals skips the one already yielded, so it never appears twice.
        foreach (var otro in _npcs)
            if (otro.Forma == forma && !ReferenceEquals(otro, propio)) yield return otro.Hoja;
    }
}

/// <summary>
/// Los NPCs del juego, uno por recurso embebido <c>Npcs.{id}.json</c>. Nadie menciona un
/// NPC por su nombre: se lee su <c>nombreClave</c> y cada sistema mira su propia tabla.
/// </summary>
public static class NpcsEmpaquetados
{
    /// <summary>
    /// Resources are read once, on first access. If Leer throws, Lazy caches the exception and
    /// rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<CatalogoNpcsCliente> Empaquetado = new(() => Leer(typeof(NpcsEmpaquetados).Assembly));

    /// <summary>Catálogo empaquetado del cliente (lo que cargan la pantalla y el motor).</summary>
    public static CatalogoNpcsCliente Catalogo => Empaquetado.Value;

    /// <summary>El NPC con ese nombre dentro del catálogo empaquetado.</summary>
    public static NpcCliente? DeNombre(string? nombreClave) => Catalogo.DeNombre(nombreClave);

    /// <summary>El NPC con ese id dentro del catálogo empaquetado.</summary>
    public static NpcCliente? DeId(string id) => Catalogo.DeId(id);

    /// <summary>
    /// A missing id, nombreClave or forma throws. Forma is matched case-insensitively, and an
    /// unknown value throws.
    /// </summary>
    public static NpcCliente Npc(JsonElement r) => new(
        r.GetProperty("id").GetString()!,
        r.GetProperty("nombreClave").GetString()!,
        Enum.Parse<FormaCriatura>(r.GetProperty("forma").GetString()!, ignoreCase: true))
    {
        // Casa needs both zonaId and a non-empty ruta array. Piso defaults to 0, but a first point
        // without x or y throws.
        Casa = r.TryGetProperty("zonaId", out var zona)
            && r.TryGetProperty("ruta", out var ruta)
            && ruta.ValueKind == JsonValueKind.Array && ruta.GetArrayLength() > 0
                ? new PuntoMarca(zona.GetString()!, ruta[0].GetProperty("x").GetInt32(),
                    ruta[0].GetProperty("y").GetInt32(),
                    ruta[0].TryGetProperty("piso", out var piso) ? piso.GetInt32() : 0)
                : null,
    };

    internal static CatalogoNpcsCliente Leer(Assembly asm)
    {
        var npcs = new List<NpcCliente>();
        foreach (var nombre in asm.GetManifestResourceNames().Order(StringComparer.Ordinal))
        {
            // Other embedded resources are ignored.
            if (!nombre.StartsWith("Npcs.", StringComparison.Ordinal)) continue;
            using var flujo = asm.GetManifestResourceStream(nombre)!;
            // The document is disposed each iteration, so Npc must copy values out rather than
            // keep JsonElements.
            using var doc = JsonDocument.Parse(flujo);
            npcs.Add(Npc(doc.RootElement));
        }
        return new CatalogoNpcsCliente(npcs);
    }
}
