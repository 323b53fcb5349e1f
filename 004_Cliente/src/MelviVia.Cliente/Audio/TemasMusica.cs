/*
 * Maps each zone id to a music theme, read from the embedded temas.json the first time PorZona is
 * used and kept afterwards. The public Leer reads the "zonas" array of an already-parsed root, and
 * the private overload opens the resource stream and hands it over.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MelviVia.Cliente.Audio;

/// <summary>Los temas que oye cada zona del mapa.</summary>
public static class TemasMusica
{
    /// <summary>Cada zona y su tema, leídos del <c>temas.json</c> empaquetado en el ensamblado.</summary>
    public static IReadOnlyDictionary<string, MusicaJuego> PorZona { get => Empaquetados.Value; }

    static readonly Lazy<IReadOnlyDictionary<string, MusicaJuego>> Empaquetados =
        new Lazy<IReadOnlyDictionary<string, MusicaJuego>>(() => Leer(typeof(TemasMusica).Assembly));

    /// <summary>Las parejas zona→tema de un <c>temas.json</c>.</summary>
    public static IReadOnlyDictionary<string, MusicaJuego> Leer(JsonElement raiz)
    {
        // Ordinal comparer, so zone ids match exactly, case-sensitively.
        var porZona = new Dictionary<string, MusicaJuego>(StringComparer.Ordinal);
        // If a zonaId repeats, the last entry wins. A missing property or an unknown theme name
        // throws, while theme case is ignored.
        foreach (var zona in raiz.GetProperty("zonas").EnumerateArray())
            porZona[zona.GetProperty("zonaId").GetString()!] =
                Enum.Parse<MusicaJuego>(zona.GetProperty("tema").GetString()!, ignoreCase: true);
        return porZona;
    }

    static IReadOnlyDictionary<string, MusicaJuego> Leer(System.Reflection.Assembly asm)
    {
        using var flujo = asm.GetManifestResourceStream("Musica.temas.json");
        // Without the resource, every zone simply has no theme.
        if (flujo is null) return new Dictionary<string, MusicaJuego>();
        using var doc = JsonDocument.Parse(flujo);
        return Leer(doc.RootElement);
    }
}
