namespace MelviVia.Reglas.Mundo;

using System.Text.Json;

/// <summary>La mitad de <see cref="ZonaParaCoherencia"/> que lee las piezas del catálogo.</summary>
public sealed partial class ZonaParaCoherencia
{
    /// <summary>Lo que la coherencia mira de una pieza de terreno: su material y si es de transición.</summary>
    private readonly record struct PiezaTerreno(string? Material, bool Transicion);

    /// <summary>
    /// El material de una pieza de terreno es su familia (o su slug si no la tiene). Sin
    /// catálogo, la propia referencia hace de material y ninguna es de transición.
    /// </summary>
    private static PiezaTerreno PiezaDe(string? referencia, CatalogoPiezasVisuales catalogo)
    {
        if (referencia is null || ReferenceEquals(catalogo, CatalogoPiezasVisuales.Vacio))
        {
            return new PiezaTerreno(referencia, false);
        }
        var pieza = catalogo.Resolver(referencia);
        return new PiezaTerreno(pieza.Familia ?? pieza.Slug,
            pieza.Transicion != TransicionTerrenoVisual.Ninguna || pieza.RolTopologico == RolTopologicoVisual.Transicion);
    }

    /// <summary>
    /// Marca las casillas que cubre la silueta de un elemento colocado y lo devuelve con su
    /// casilla de pies. Sin catálogo no hay silueta que medir: <c>null</c>.
    /// </summary>
    private static PiezaColocadaCoherencia? Cubrir(JsonElement elemento, CatalogoPiezasVisuales catalogo, bool[] cubiertas, int ancho, int alto)
    {
        if (ReferenceEquals(catalogo, CatalogoPiezasVisuales.Vacio))
        {
            return null;
        }
        var pieza = catalogo.Resolver(elemento.GetProperty("pieza").GetString()!);
        var rotacion = elemento.TryGetProperty("rotacionCuartos", out var r) ? r.GetInt32() : 0;
        var geometria = GeometriaPiezaVisualResolver.Resolver(pieza, rotacion);
        var x = elemento.GetProperty("x").GetSingle();
        var y = elemento.GetProperty("y").GetSingle();
        var izquierda = x - geometria.AnclaPiesX;
        var arriba = y - geometria.AnclaPiesY;
        for (var cy = Math.Max(0, (int)MathF.Floor(arriba)); cy < Math.Min(alto, (int)MathF.Ceiling(arriba + geometria.Alto)); cy++)
        {
            for (var cx = Math.Max(0, (int)MathF.Floor(izquierda)); cx < Math.Min(ancho, (int)MathF.Ceiling(izquierda + geometria.Ancho)); cx++)
            {
                cubiertas[cy * ancho + cx] = true;
            }
        }
        return new PiezaColocadaCoherencia(
            elemento.GetProperty("instancia").GetString()!,
            pieza.Slug,
            (int)MathF.Floor(x),
            (int)MathF.Ceiling(y) - 1,
            pieza.Capas.Contains(CapaVisual.Volumen),
            geometria.HuellaBloqueada.Count > 0,
            CoherenciaMuros.EsCerramiento(pieza.Slug));
    }
}
