using MelviVia.Reglas.Arte;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// El censo de partición del carril híbrido de tile.
///
/// Recorre las celdas de plano VIVO de un plano y dice, identificándola por su motivo
/// (<see cref="MotivoNoTile"/>, único vocabulario del proyector), a qué familia pertenece.
/// Hay DOS censos con la misma forma y DISTINTO motivo que rompen el punto:
///
/// - el de cobertura (prueba_paridad_tile): algo «sin tile» CUENTA, porque lo que importa
///   es saber qué carece de baldosa y por qué, para cerrarlo;
/// - el de partición (prueba_particion_tile, una por pieza de la cabecera): la parte está
///   fechada y lo que NO es tile NO SE CUENTA — la celda sigue en su vía (produccion/
///   exporta a plano v2, o el GeneradorEscena de Godot). La misma celda que cuenta en un
///   censo no cuenta en el otro.
///
/// De ahí esta clase ÚNICA que devuelve las TRES familias con el MISMO motivo de cada
/// desecho, y que cada consumidor proyecta a su censo. Cada celda cae en exactamente una
/// de las tres; la cobertura es la unión y el total no pierde ni duplica nada.
/// </summary>
/// <remarks>La referencia es proyección del mismo C#, no autonomía Godot; la
/// paridad lista-a-lista contra Godot es CUESTIÓN ABIERTA digna. Cada caso lleva su
/// fixture del intérprete VIVO (prueba_particion_tile.gd), no una tabla copiada a mano.
/// </remarks>
public sealed record CensoParticionTile(
    IReadOnlyList<(int X, int Y)> TerrenoTile,
    IReadOnlyList<(int X, int Y)> TerrenoLibrePorDiseno,
    IReadOnlyList<(int X, int Y)> TerrenoFallbackRecurso,
    IReadOnlyList<int> PropsTile,
    IReadOnlyList<int> PropsLibrePorDiseno,
    IReadOnlyList<int> PropsFallbackRecurso)
{
    /// <summary>
    /// Each element lands in exactly one family, so Total equals the elements visited inside the
    /// chunks.
    /// </summary>
    public int Tile => TerrenoTile.Count + PropsTile.Count;
    public int LibrePorDiseno => TerrenoLibrePorDiseno.Count + PropsLibrePorDiseno.Count;
    public int FallbackRecurso => TerrenoFallbackRecurso.Count + PropsFallbackRecurso.Count;
    public int Total => Tile + LibrePorDiseno + FallbackRecurso;
}

public static class ParticionTileHibrido
{
    /// <summary>
    /// Censa un plano. <paramref name="chunks"/> acota las celdas a las de dentro de esos chunks:
    /// cada prueba pasa los chunks cargados de su mapa (y exige que sean los mismos que la cobertura).
    /// </summary>
    public static CensoParticionTile Censar(
        PlanoVisualZona plano,
        CatalogoPiezasVisuales catalogo,
        ManifiestoAtlasTile atlas,
        IReadOnlySet<CoordenadaChunk> chunks)
    {
        ArgumentNullException.ThrowIfNull(plano);
        ArgumentNullException.ThrowIfNull(catalogo);
        ArgumentNullException.ThrowIfNull(atlas);
        ArgumentNullException.ThrowIfNull(chunks);

        // los pisos en juego: los de los chunks acotados
        var pisos = chunks.Select(chunk => chunk.Piso).Distinct().ToArray();

        var tileT = new List<(int, int)>();
        var libreT = new List<(int, int)>();
        var fallT = new List<(int, int)>();
        var vistos = new HashSet<(int, int)>();
        foreach (var celda in plano.Terreno)
        {
            // Cells outside the chunks are skipped before the duplicate check, so duplicates
            // outside them are never reported.
            if (!Pertenece(celda.X, celda.Y, chunks, pisos))
                continue;
            // COBERTURA 1:1: dos casillas de terreno en la misma (x, y) son un plano inválido;
            // contarlas ambas inflaría el censo.
            if (!vistos.Add((celda.X, celda.Y)))
                throw new InvalidDataException($"Dos casillas de terreno reclaman ({celda.X},{celda.Y}).");
            Repartir(ClasificarTerreno(celda, catalogo, atlas), (celda.X, celda.Y), tileT, libreT, fallT);
        }

        var tileP = new List<int>();
        var libreP = new List<int>();
        var fallP = new List<int>();
        for (int i = 0; i < plano.Props.Count; i++)
        {
            // Props are identified by their index in the full Props list, including filtered ones,
            // so reordering Props changes the census.
            PropVisual prop = plano.Props[i];
            if (!Pertenece(prop.X, prop.Y, chunks, pisos))
                continue;
            // Only props inside the chunks are resolved in the catalogue.
            PiezaVisualCatalogo pieza = catalogo.Resolver(prop.Pieza);
            Repartir(ProyectorTileHibrido.ClasificarProp(prop, pieza, atlas).Motivo, i, tileP, libreP, fallP);
        }

        return new CensoParticionTile(tileT.AsReadOnly(), libreT.AsReadOnly(), fallT.AsReadOnly(), tileP.AsReadOnly(), libreP.AsReadOnly(), fallP.AsReadOnly());
    }

    /// <summary>
    /// Clasifica UNA celda de terreno y devuelve su motivo (<see cref="MotivoNoTile"/>) — el
    /// vocabulario canónico único del proyector. Política tri-valor
    /// (<see cref="RepartoNoTile"/> decide el baluarte). El orden es el de
    /// <c>ProyectorTileHibrido.Proyectar</c>.
    ///
    /// Se queda PÚBLICA como envoltura: las pruebas y los campos de reparto que la consultan
    /// (<c>infor_auditoria.sin_mapeo</c>) no migran; la Verdad vive en
    /// <see cref="ProyectorTileHibrido.ClasificarTerreno"/> para que censo y proyecta no
    /// puedan discrepar.
    /// </summary>
    public static MotivoNoTile ClasificarTerreno(CeldaTerrenoVisual celda, CatalogoPiezasVisuales catalogo, ManifiestoAtlasTile atlas)
    {
        // Delegating keeps census and projection on one classifier, so they cannot disagree on a
        // motive.
        return ProyectorTileHibrido.ClasificarTerreno(celda, catalogo, atlas).Motivo;
    }

    /// <summary>
    /// Guarda el elemento en la familia que le toca según su motivo; un motivo que no cae en
    /// ninguna de las tres familias es un error.
    /// </summary>
    private static void Repartir<T>(MotivoNoTile motivo, T elemento, List<T> tile, List<T> libresPorDiseno,
        List<T> fallbackRecurso)
    {
        // Estación de enrutado ÚNICA del reparto: cada desecho cae en una de las tres
        // familias por su Categoria (igualdad simple, sin strings sueltos ni catch-all).
        if (MotivosNoTile.EsTile(motivo)) { tile.Add(elemento); return; }
        if (MotivosNoTile.EsLibrePorDiseno(motivo)) { libresPorDiseno.Add(elemento); return; }
        if (MotivosNoTile.EsFallbackRecurso(motivo)) { fallbackRecurso.Add(elemento); return; }
        // An unrouted motive throws instead of being dropped, because dropping it would make Total
        // undercount.
        throw new InvalidOperationException($"El motivo «{motivo}» no cae en ninguna de las tres familias.");
    }

    private static bool Pertenece(double x, double y, IReadOnlySet<CoordenadaChunk> chunks, sbyte[] pisos)
    {
        // A cell belongs if its chunk on any floor in play is in the set.
        foreach (var piso in pisos)
            if (chunks.Contains(ProyectorTileHibrido.ChunkDe(x, y, piso)))
                return true;
        return false;
    }
}
