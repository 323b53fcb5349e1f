/*
 * Maps a map-asset name and a variant index to a stamp texture and the region to draw from it. De
 * checks its arguments, then caches per asset the result of Resolver. Resolver prefers a JSON
 * atlas descriptor beside the asset and falls back to the plain PNG if that descriptor fails.
 * RegionPara picks the descriptor's region for the variant, or the whole texture for a plain PNG.
 * Entries with no texture are cached too, so a missing asset is not looked up again and De keeps
 * returning null.
 */
using System.Text.RegularExpressions;
using Godot;
using MelviVia.Reglas.Arte;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Identidad de un stamp de mapa usada por un lote de cliente.
/// </summary>
public readonly record struct RecursoStamp(Texture2D Textura, Rect2 Region, bool EsAtlas);

/// <summary>
/// Resuelve PNGs y atlas JSON de stamps sin rutas libres.
/// </summary>
public sealed class BancoDeStamps
{
    private static readonly Regex AssetValido = new("^[a-z0-9_]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly Dictionary<string, EntradaStamp> _recursos = new();

    /// <summary>
    /// Obtiene la textura, la región y el modo de origen de una variante.
    /// </summary>
    public RecursoStamp? De(string asset, int variante)
    {
        if (variante is < 0 or > 63)
            throw new ArgumentOutOfRangeException(nameof(variante), variante,
                "La variante de stamp debe estar entre 0 y 63.");
        // The null check comes first because the regex rejects empty but cannot be given null.
        if (string.IsNullOrEmpty(asset) || !AssetValido.IsMatch(asset))
            throw new ArgumentException($"El asset de mapa '{asset}' debe cumplir ^[a-z0-9_]+$.", nameof(asset));
        if (!_recursos.TryGetValue(asset, out EntradaStamp entrada))
        {
            entrada = Resolver(asset);
            // Failed resolutions are stored as well, so the load and any error message happen at
            // most once per asset.
            _recursos[asset] = entrada;
        }
        Texture2D? textura = entrada.Textura;
        if (textura is null) return null;
        return new RecursoStamp(
            textura,
            RegionPara(entrada.Descriptor, variante, textura.GetSize()),
            entrada.Descriptor is not null);
    }

    /// <summary>
    /// Devuelve la región exacta del descriptor o el origen fijo del PNG simple.
    /// </summary>
    internal static Rect2 RegionPara(
        DescriptorAtlasStamp? descriptor,
        int variante,
        Vector2 tamanoTextura)
    {
        if (variante is < 0 or > 63)
            throw new ArgumentOutOfRangeException(nameof(variante), variante,
                "La variante de stamp debe estar entre 0 y 63.");
        // A plain PNG uses its whole texture for every variant, e.g. a 64x32 image gives Rect2(0,
        // 0, 64, 32).
        if (descriptor is null) return new Rect2(Vector2.Zero, tamanoTextura);
        RegionAtlasStamp region = descriptor.RegionDe(variante);
        return new Rect2(region.X, region.Y, region.Ancho, region.Alto);
    }

    // Un atlas con descriptor o imagen inválidos cae al PNG simple.
    private static EntradaStamp Resolver(string asset)
    {
        string baseRuta = $"res://Arte/mapa/{asset}";
        string jsonRuta = baseRuta + ".atlas.json";
        if (!Godot.FileAccess.FileExists(jsonRuta))
            return ResolverSimple(baseRuta);

        try
        {
            string texto = Godot.FileAccess.GetFileAsString(jsonRuta);
            DescriptorAtlasStamp descriptor = DescriptorAtlasStamp.DesdeJson(texto, asset);
            // The image name comes from the descriptor, not from the asset name.
            string rutaImagen = $"res://Arte/mapa/{descriptor.Image}";
            Texture2D? textura = ResourceLoader.Exists(rutaImagen)
                ? ResourceLoader.Load<Texture2D>(rutaImagen, cacheMode: ResourceLoader.CacheMode.Reuse)
                : null;
            // Throwing here sends a missing atlas image to the same fallback as a bad descriptor.
            if (textura is null)
                throw new System.IO.InvalidDataException($"falta '{descriptor.Image}'");
            // Checks the descriptor against the real texture size; a mismatch throws and is caught
            // below.
            descriptor.ValidarDimensiones(textura.GetWidth(), textura.GetHeight());
            return new EntradaStamp(textura, descriptor);
        }
        catch (Exception ex)
        {
            GD.PushError($"Atlas de stamp '{asset}' invalido ({ex.Message}); se usa el PNG simple.");
            return ResolverSimple(baseRuta);
        }
    }

    private static EntradaStamp ResolverSimple(string baseRuta)
    {
        string rutaPng = baseRuta + ".png";
        Texture2D? textura = ResourceLoader.Exists(rutaPng)
            ? ResourceLoader.Load<Texture2D>(rutaPng, cacheMode: ResourceLoader.CacheMode.Reuse)
            : null;
        return new EntradaStamp(textura, null);
    }

    /// <summary>
    /// A null Descriptor marks a plain PNG, which De reports as EsAtlas false.
    /// </summary>
    private readonly record struct EntradaStamp(Texture2D? Textura, DescriptorAtlasStamp? Descriptor);
}
