using Godot;
using System.Collections.Generic;

namespace MelviVia.Cliente.Arte;

/// <summary>
/// Los iconos bajo <c>Arte/iconos/</c>, por <c>Objeto.Id</c> — el id es la clave y el nombre del archivo.
/// Devuelve <see langword="null"/> en ids sin ilustración.
/// </summary>
public sealed class BancoDeIconos
{
    readonly Dictionary<string, Texture2D?> _cache = new Dictionary<string, Texture2D?>();

    public Texture2D? De(string objetoId)
    {
        // Misses are cached as null too, so an id without an icon skips the file lookup on later
        // calls.
        if (_cache.TryGetValue(objetoId, out Texture2D? ya)) return ya;
        // Ids que comparten la misma imagen.
        string archivo = objetoId switch
        {
            "capucha_de_red" => "camisa_remendada_comun",
            "chaleco_reforzado_comun" or "cota_de_malla_comun" or "peto_de_hierro_comun" => "chaleco_acolchado_comun",
            "mochila_aventurera" or "bolsa_materiales" => "glifo_bolsa",
            _ => objetoId,
        };
        string ruta = $"res://Arte/iconos/{archivo}.png";
        // Checking Exists first gives null for a missing file instead of a failed load.
        Texture2D? hallada = ResourceLoader.Exists(ruta) ? GD.Load<Texture2D>(ruta) : null;
        _cache[objetoId] = hallada;
        return hallada;
    }
}
