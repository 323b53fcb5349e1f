using System.Collections.Frozen;
using MelviVia.Reglas.Arte;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// El proyector que sabe enviar: el plano traza y el atlas confirma. Lo que el atlas
/// no conoce no desaparece; queda fuera de las celdas y se dibuja como sprite.
/// </summary>
public static class ProyectorTileHibrido
{
    /// <summary>
    /// Traduce un chunk: las celdas de terreno que el atlas resuelve, con el pie de su
    /// base cuando lo tiene, y los props que caben en una casilla. Las celdas salen
    /// ordenadas por estrato, fila, columna y clave.
    /// </summary>
    public static ProyeccionTileChunk Proyectar(
        PlanoVisualZona plano,
        CatalogoPiezasVisuales catalogo,
        ManifiestoAtlasTile atlas,
        CoordenadaChunk chunk)
    {
        ArgumentNullException.ThrowIfNull(plano);
        ArgumentNullException.ThrowIfNull(catalogo);
        ArgumentNullException.ThrowIfNull(atlas);

        // An empty hash on the plan skips this check. The catalog check below is never skipped.
        if (plano.CatalogoSha256.Length > 0 &&
            !StringComparer.Ordinal.Equals(plano.CatalogoSha256, atlas.CatalogoSha256))
        {
            throw new InvalidDataException(
                $"El plano visual salió del catálogo {plano.CatalogoSha256} y el atlas " +
                $"firmó {atlas.CatalogoSha256}.");
        }

        // También al revés: el catálogo entregado tiene que ser el mismo del que
        // salió el manifiesto.
        if (!StringComparer.Ordinal.Equals(catalogo.HuellaSha256, atlas.CatalogoSha256))
        {
            throw new InvalidDataException(
                $"El catálogo entregado es {catalogo.HuellaSha256} y el atlas firmó " +
                $"{atlas.CatalogoSha256}.");
        }

        // ocupadas allows one cell per stratum and position. relevados lists only terrain cells
        // the atlas resolved, never the base foot.
        var celdas = new List<CeldaTileProyectada>();
        var ocupadas = new HashSet<(EstratoTile, int, int)>();
        var relevados = new HashSet<(int, int)>();

        foreach (var i in plano.IndicesTerrenoDelChunk(chunk.X, chunk.Y))
        {
            var celda = plano.Terreno[i];
            var decision = ClasificarTerreno(celda, catalogo, atlas);
            if (!decision.EsTile)
            {
                continue;
            }
            Anadir(celdas, ocupadas, new CeldaTileProyectada(
                EstratoTile.Terreno, celda.X, celda.Y, decision.Clave));
            relevados.Add((celda.X, celda.Y));

            // Si la pieza declara una base y esa base está en el atlas, su pie también
            // entra como tile en el estrato cubierto de la misma casilla.
            if (!catalogo.IntentarPorUid(decision.Clave.Pieza, out var pieza) ||
                pieza.Base is not { } uidBase ||
                !catalogo.IntentarPorUid(uidBase, out var piePieza))
            {
                continue;
            }
            // The foot uses the tiled variant with cell variant 0 and rotation 0, whatever the
            // terrain cell carries.
            var clavePie = new ClaveAtlasTile(piePieza.Uid, VarianteDe(piePieza, celda.X, celda.Y, 0), 0);
            if (atlas.Contiene(clavePie))
            {
                Anadir(celdas, ocupadas, new CeldaTileProyectada(
                    EstratoTile.Base, celda.X, celda.Y, clavePie));
            }
        }

        // Every prop index of the chunk ends up in exactly one of these two sets.
        var props = new HashSet<int>();
        var sprites = new HashSet<int>();
        foreach (var i in plano.IndicesPropsDelChunk(chunk.X, chunk.Y))
        {
            var prop = plano.Props[i];
            var pieza = catalogo.Resolver(prop.Pieza);
            var decision = ClasificarProp(prop, pieza, atlas);
            if (!decision.EsTile)
            {
                sprites.Add(i);
                continue;
            }
            Anadir(celdas, ocupadas, new CeldaTileProyectada(
                decision.Estrato, decision.X, decision.Y, decision.Clave));
            props.Add(i);
        }

        // Sorting fixes the output order, whatever order the plan yields indices in.
        celdas.Sort(Comparar);
        return new ProyeccionTileChunk(chunk, celdas.AsReadOnly(), relevados, props, sprites);
    }

    /// <summary>Decide si un prop entra al atlas, y en qué estrato.</summary>
    public static DecisionPropTile ClasificarProp(
        PropVisual prop, PiezaVisualCatalogo pieza, ManifiestoAtlasTile atlas)
    {
        ArgumentNullException.ThrowIfNull(prop);
        ArgumentNullException.ThrowIfNull(pieza);
        ArgumentNullException.ThrowIfNull(atlas);

        // The checks run in a fixed order, so the first one that fails names the reason.
        if (prop.Capa == CapaVisual.Volumen)
        {
            return DecisionPropTile.Libre(MotivoNoTile.Volumen);
        }

        if (prop.Ancho != 1f || prop.Alto != 1f)
        {
            return DecisionPropTile.Libre(MotivoNoTile.Multicasilla);
        }
        if (pieza.Luz is not null)
        {
            // El color de la celda en el mapa no lleva la luz; si entrara al atlas, de
            // noche la antorcha se apagaría.
            return DecisionPropTile.Libre(MotivoNoTile.PuedeEmitirLuz);
        }

        var x = prop.X - prop.AnclaPiesX;
        var y = prop.Y - prop.AnclaPiesY;
        // Example: X 3.5 with foot anchor 0.5 gives 3, which can be a tile. X 3.25 gives 2.75 and
        // stays a sprite.
        if (x != MathF.Truncate(x) || y != MathF.Truncate(y))
        {
            // Los pies no caen en una esquina de casilla: ninguna celda lo representa.
            return DecisionPropTile.Libre(MotivoNoTile.AnclaNoCelular);
        }

        // Only Decal and Frente become strata here. Any other layer throws.
        var estrato = prop.Capa switch
        {
            CapaVisual.Decal => EstratoTile.Detalle,
            CapaVisual.Frente => EstratoTile.Frente,
            _ => throw new ArgumentOutOfRangeException(nameof(prop), prop.Capa, "capa visual no celular"),
        };

        // The prop's own variant and rotation form the key. Unlike terrain, no tiling period
        // applies.
        var clave = new ClaveAtlasTile(pieza.Uid, prop.Variante, prop.RotacionCuartos);
        return atlas.Contiene(clave)
            ? DecisionPropTile.Tile((int)x, (int)y, estrato, clave)
            : DecisionPropTile.Libre(MotivoDeAusencia(pieza));
    }

    /// <summary>Decide si una celda de terreno tiene clave en el atlas.</summary>
    public static DecisionTerrenoTile ClasificarTerreno(
        CeldaTerrenoVisual celda,
        CatalogoPiezasVisuales catalogo,
        ManifiestoAtlasTile atlas)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        ArgumentNullException.ThrowIfNull(atlas);

        // The tiling period only applies when the catalog knows the piece. Otherwise the cell's
        // variant is used unchanged.
        var variante = catalogo.IntentarPorUid(celda.Pieza, out var pieza)
            ? VarianteDe(pieza, celda.X, celda.Y, celda.Variante)
            : celda.Variante;
        var clave = new ClaveAtlasTile(celda.Pieza, variante, celda.RotacionCuartos);

        if (atlas.Contiene(clave))
        {
            return DecisionTerrenoTile.Resuelta(clave);
        }

        // Referencia que el catálogo no resuelve: la celda queda fuera del atlas.
        PiezaVisualCatalogo resuelta;
        // A KeyNotFoundException from Resolver is reported as missing from the atlas instead of
        // propagating.
        try
        {
            resuelta = catalogo.Resolver(celda.Pieza);
        }
        catch (KeyNotFoundException)
        {
            return DecisionTerrenoTile.SinResolver(clave, MotivoNoTile.FaltaEnAtlas);
        }
        return DecisionTerrenoTile.SinResolver(clave, MotivoDeAusencia(resuelta));
    }

    /// <summary>
    /// La pregunta estructural: ¿esta pieza vectorial cabe en el atlas? Sólo mira la
    /// pieza, sin consultar ninguna clave.
    /// </summary>
    public static bool EsElegibleParaAtlas(PiezaVisualCatalogo pieza)
    {
        ArgumentNullException.ThrowIfNull(pieza);

        if (pieza.Ancho != 1f || pieza.Alto != 1f)
        {
            return false;
        }
        // El ancla tiene que ser el centro inferior de la casilla.
        if (pieza.AnclaPiesX != 0.5f || pieza.AnclaPiesY != 1f)
        {
            return false;
        }
        if (pieza.Luz is not null)
        {
            return false;
        }
        // A piece with no layers is not eligible.
        if (pieza.Capas.Count == 0)
        {
            return false;
        }
        // Sólo las capas base y frente caben en un tile.
        return pieza.Capas.All(capa => capa is CapaVisual.Decal or CapaVisual.Frente);
    }

    /// <summary>El chunk donde cae un punto del mundo, con división entera hacia abajo.</summary>
    public static CoordenadaChunk ChunkDe(double x, double y, sbyte piso) =>
        new(DividirHaciaAbajo(x), DividirHaciaAbajo(y), piso);

    /// <summary>
    /// Qué variante usa una pieza en una casilla: con periodo, la posición dentro del
    /// mosaico; sin él, la variante de la celda.
    /// </summary>
    public static int VarianteDe(PiezaVisualCatalogo pieza, int x, int y, int varianteCelda)
    {
        ArgumentNullException.ThrowIfNull(pieza);

        // A period of 0 or 1 means no tiling.
        if (pieza.Periodo <= 1)
        {
            return varianteCelda;
        }
        var periodo = pieza.Periodo;
        // The double modulo keeps negative coordinates in 0..periodo-1, so results run
        // 0..periodo²-1. Example: periodo 3, x = -1, y = 4 gives 2 + 3 * 1 = 5.
        return ((x % periodo) + periodo) % periodo + periodo * (((y % periodo) + periodo) % periodo);
    }

    private static MotivoNoTile MotivoDeAusencia(PiezaVisualCatalogo pieza)
    {
        // FaltaEnAtlas means the piece could be a tile but the atlas lacks its key.
        // PiezaNoElegible means it never could be.
        return EsElegibleParaAtlas(pieza) ? MotivoNoTile.FaltaEnAtlas : MotivoNoTile.PiezaNoElegible;
    }

    private static void Anadir(
        List<CeldaTileProyectada> celdas,
        HashSet<(EstratoTile, int, int)> ocupadas,
        CeldaTileProyectada celda)
    {
        // The same position in different strata is allowed. A repeat within one stratum aborts the
        // whole chunk.
        if (!ocupadas.Add((celda.Estrato, celda.X, celda.Y)))
        {
            throw new InvalidDataException(
                $"Dos celdas reclaman {celda.Estrato} en ({celda.X},{celda.Y}). " +
                "La misma casilla en estratos distintos sí es legítima; en el mismo, no.");
        }
        celdas.Add(celda);
    }

    private static int Comparar(CeldaTileProyectada a, CeldaTileProyectada b)
    {
        // Ordering is by stratum, row, column, then the key fields compared ordinally. Equal
        // inputs therefore always give the same list, whatever the culture.
        var c = a.Estrato.CompareTo(b.Estrato);
        if (c != 0) return c;
        c = a.Y.CompareTo(b.Y);
        if (c != 0) return c;
        c = a.X.CompareTo(b.X);
        if (c != 0) return c;
        c = string.CompareOrdinal(a.Clave.Pieza, b.Clave.Pieza);
        if (c != 0) return c;
        c = a.Clave.Variante.CompareTo(b.Clave.Variante);
        return c != 0 ? c : a.Clave.RotacionCuartos.CompareTo(b.Clave.RotacionCuartos);
    }

    private static bool Pertenece(double x, double y, CoordenadaChunk chunk) =>
        DividirHaciaAbajo(x) == chunk.X && DividirHaciaAbajo(y) == chunk.Y;

    /// <summary>
    /// Flooring puts negative world coordinates in the chunk below zero rather than in chunk 0.
    /// </summary>
    private static int DividirHaciaAbajo(double valor) => (int)Math.Floor(valor / ChunkMapa.Lado);
}
