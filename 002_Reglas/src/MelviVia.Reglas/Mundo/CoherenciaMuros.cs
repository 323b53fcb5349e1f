using System.Text.RegularExpressions;

namespace MelviVia.Reglas.Mundo;

/// <summary>
/// El papel de un muro en su casilla: su forma y el lado al que da.
/// </summary>
public readonly record struct RolMuro(FormaMuro Forma, LadoMuro? Lado);

/// <summary>
/// Un muro y la casilla que bloquea. Una pieza ancha hecha de trozos cuenta
/// con el slug y la instancia sin su sufijo de trozo.
/// </summary>
public readonly record struct MuroEnCasilla(int X, int Y, string Slug, string? Instancia = null);

/// <summary>Una casilla donde el muro no responde con una forma de la suya.</summary>
public readonly record struct IncoherenciaMuro(
    int X,
    int Y,
    string Slug,
    string Regla,
    string Detalle,
    string? Instancia = null);

public static class CoherenciaMuros
{
    // Las formas que necesitan debajo una continuacion del muro: el lateral,
    // la esquina norte y el extremo norte.
    private static readonly HashSet<FormaMuro> FormasQueExigenContinuacion =
        [FormaMuro.Lateral, FormaMuro.EsquinaNorte, FormaMuro.ExtremoNorte];

    // Lo que sirve de continuacion debajo: el lateral, el extremo sur y la
    // esquina sur.
    private static readonly HashSet<FormaMuro> FormasQueContinuanElLomo =
        [FormaMuro.Lateral, FormaMuro.ExtremoSur, FormaMuro.EsquinaSur];

    // Los prefijos de los kits de cerramiento.
    private static readonly string[] Kits = ["albor_wall", "albor_palisade"];

    // El sufijo de trozo de una pieza ancha («_c0f0»); sin el queda el nombre
    // de la pieza entera.
    private static readonly Regex SufijoTrozo = new(@"_c\d+f\d+\z", RegexOptions.CultureInvariant);

    // Las reglas que informa Comprobar.
    public const string LomoColgando = "lomo-colgando";
    public const string LadoMezclado = "lado-mezclado";

    // Una pieza de cerramiento cuyo slug no da ninguna forma conocida.
    public const string CerramientoSinForma = "cerramiento-sin-forma";

    /// <summary>El slug o la instancia sin su sufijo de trozo.</summary>
    public static string DelObjeto(string slugOInstancia) => SufijoTrozo.Replace(slugOInstancia, "");

    /// <summary>
    /// Si el slug es de una pieza de cerramiento: la fachada o cualquier pieza
    /// de uno de los kits.
    /// </summary>
    public static bool EsCerramiento(string slug)
    {
        slug = DelObjeto(slug);
        return slug == "albor_facade"
            || Kits.Any(k => slug == k || slug.StartsWith(k + "_", StringComparison.Ordinal));
    }

    /// <summary>
    /// El papel de un slug: su forma y su lado, o <see langword="null"/> si no
    /// es una forma conocida de un kit de cerramiento.
    /// </summary>
    public static RolMuro? Rol(string slug)
    {
        slug = DelObjeto(slug);
        if (slug == "albor_facade")
            return new RolMuro(FormaMuro.Horizontal, null);

        // The kit name must be followed by "_". A bare "albor_wall" has no role here, but
        // EsCerramiento accepts it, so Comprobar reports it as an enclosure piece without a form.
        string? kit = Kits.FirstOrDefault(k => slug.StartsWith(k + "_", StringComparison.Ordinal));
        return kit is null ? null : RolDeForma(slug[(kit.Length + 1)..]);
    }

    /// <summary>
    /// The undirected "side" and "corner" count as the west side.
    /// </summary>
    private static RolMuro? RolDeForma(string forma) => forma switch
    {
        "north" or "south" => new RolMuro(FormaMuro.Horizontal, null),
        "end_west" or "end_east" or "end_west_south" or "end_east_south"
            => new RolMuro(FormaMuro.ExtremoHorizontal, null),
        "side_west" or "side" => new RolMuro(FormaMuro.Lateral, LadoMuro.Oeste),
        "side_east" => new RolMuro(FormaMuro.Lateral, LadoMuro.Este),
        "corner_nw" or "corner" => new RolMuro(FormaMuro.EsquinaNorte, LadoMuro.Oeste),
        "corner_ne" => new RolMuro(FormaMuro.EsquinaNorte, LadoMuro.Este),
        "corner_sw" => new RolMuro(FormaMuro.EsquinaSur, LadoMuro.Oeste),
        "corner_se" => new RolMuro(FormaMuro.EsquinaSur, LadoMuro.Este),
        "end_north" => new RolMuro(FormaMuro.ExtremoNorte, LadoMuro.Oeste),
        "end_north_east" => new RolMuro(FormaMuro.ExtremoNorte, LadoMuro.Este),
        "end_south" => new RolMuro(FormaMuro.ExtremoSur, LadoMuro.Oeste),
        "end_south_east" => new RolMuro(FormaMuro.ExtremoSur, LadoMuro.Este),
        _ => null
    };

    /// <summary>
    /// Los muros que producen las piezas del plano, y la casilla que bloquea
    /// cada uno. Un trozo de una pieza ancha que no bloquea nada no cuenta;
    /// cada muro que cuenta debe bloquear exactamente una casilla entera.
    /// </summary>
    public static IReadOnlyList<MuroEnCasilla> MurosDelPlano(PlanoVisualZona plano, CatalogoPiezasVisuales catalogo)
    {
        ArgumentNullException.ThrowIfNull(plano);
        ArgumentNullException.ThrowIfNull(catalogo);

        List<MuroEnCasilla> murosEnCasilla = [];
        foreach (PropVisual prop in plano.Props)
        {
            PiezaVisualCatalogo pieza = catalogo.Resolver(prop.Pieza);
            string slug = DelObjeto(pieza.Slug);
            if (!EsCerramiento(slug))
                continue;

            GeometriaPiezaVisual geometria = GeometriaPiezaVisualResolver.Resolver(pieza, prop.RotacionCuartos);
            // A chunk of a wide piece is recognised only by the chunk suffix that DelObjeto
            // removed, so the stripped slug is shorter than the catalogue slug.
            bool trozo = slug.Length != pieza.Slug.Length;
            // Only a chunk may block nothing and be skipped; a whole piece that blocks no cell
            // reaches the check below and throws.
            if (trozo && geometria.HuellaBloqueada.Count == 0)
                continue;

            // Every wall that counts must map to exactly one cell, because Comprobar keys walls by
            // a single (X, Y).
            if (geometria.HuellaBloqueada.Count != 1)
            {
                throw new InvalidDataException(
                    $"El muro '{prop.Instancia}' ({pieza.Slug}) bloquea {geometria.HuellaBloqueada.Count} casillas, no una.");
            }

            // Subtracting the rule-cell anchor must leave whole numbers: for example, X 3.5 with
            // anchor 0.5 gives cell 3, but X 3.25 with the same anchor gives 2.75 and throws.
            float xCelda = prop.X - geometria.AnclaCeldaReglaX;
            float yCelda = prop.Y - geometria.AnclaCeldaReglaY;
            if (xCelda != MathF.Truncate(xCelda) || yCelda != MathF.Truncate(yCelda))
            {
                throw new InvalidDataException(
                    $"El muro '{prop.Instancia}' ({pieza.Slug}) no cae sobre una casilla " +
                    $"entera ({xCelda},{yCelda}).");
            }

            (int dx, int dy) = geometria.HuellaBloqueada[0];
            // The conversions and additions are checked, so a position outside the int range
            // throws OverflowException instead of wrapping to another cell.
            murosEnCasilla.Add(new MuroEnCasilla(
                checked((int)xCelda + dx),
                checked((int)yCelda + dy),
                slug,
                trozo ? DelObjeto(prop.Instancia) : prop.Instancia));
        }

        return murosEnCasilla;
    }

    /// <summary>
    /// Las casillas donde el muro no casa: una pieza de cerramiento sin forma,
    /// o un lateral, una esquina norte o un extremo norte sin continuacion
    /// debajo, o con una continuacion del otro lado.
    ///
    /// Una casilla sin muro no es una incoherencia.
    /// </summary>
    public static IReadOnlyList<IncoherenciaMuro> Comprobar(IEnumerable<MuroEnCasilla> muros)
    {
        ArgumentNullException.ThrowIfNull(muros);

        // Only the first wall in each cell is kept, so the input order decides which wall a shared
        // cell checks. Later walls in that cell are never reported.
        Dictionary<(int X, int Y), MuroEnCasilla> porCasilla = [];
        foreach (MuroEnCasilla muro in muros)
        {
            // Se queda el primer muro de cada casilla.
            porCasilla.TryAdd((muro.X, muro.Y), muro);
        }

        List<IncoherenciaMuro> incoherencias = [];
        foreach (MuroEnCasilla muro in porCasilla.Values)
        {
            RolMuro? rol = Rol(muro.Slug);
            if (rol is null)
            {
                // A slug outside the enclosure kits has no role and is not a finding. It still
                // counts as "not a wall" for the cell above it.
                if (!EsCerramiento(muro.Slug))
                    continue;

                incoherencias.Add(new IncoherenciaMuro(
                    muro.X,
                    muro.Y,
                    muro.Slug,
                    CerramientoSinForma,
                    "es una pieza de cerramiento sin forma de muro; un cerramiento es un kit con sus formas (horizontal, laterales, esquinas, extremos), no una pieza repetida en los cuatro lados.",
                    muro.Instancia));
                continue;
            }

            if (!FormasQueExigenContinuacion.Contains(rol.Value.Forma))
                continue;

            // Y grows downward: the continuation of a wall is searched at Y + 1. When the cell is
            // empty, debajo is the default value and must not be read.
            bool haySitioDebajo = porCasilla.TryGetValue((muro.X, muro.Y + 1), out MuroEnCasilla debajo);
            RolMuro? rolDebajo = haySitioDebajo ? Rol(debajo.Slug) : null;

            // A wall below whose form does not continue the ridge, such as a horizontal, counts
            // the same as no wall.
            if (rolDebajo is { Forma: var formaDebajo } && FormasQueContinuanElLomo.Contains(formaDebajo))
            {
                // Y los dos del mismo lado.
                if (rolDebajo.Value.Lado != rol.Value.Lado)
                {
                    incoherencias.Add(new IncoherenciaMuro(
                        muro.X,
                        muro.Y,
                        muro.Slug,
                        LadoMezclado,
                        $"debajo hay un {debajo.Slug} ({formaDebajo}) del lado {rolDebajo.Value.Lado}; " +
                        $"este muro es del lado {rol.Value.Lado}.",
                        muro.Instancia));
                }

                continue;
            }

            incoherencias.Add(new IncoherenciaMuro(
                muro.X,
                muro.Y,
                muro.Slug,
                LomoColgando,
                DescribirDebajo(haySitioDebajo, debajo, rolDebajo) +
                "; valdría un lateral, un extremo sur o una esquina sur (y del mismo lado, para no mezclar).",
                muro.Instancia));
        }

        // Findings are sorted by row, then column, then rule with ordinal comparison, so the
        // output is the same for any input order.
        return incoherencias.OrderBy(i => i.Y).ThenBy(i => i.X).ThenBy(i => i.Regla, StringComparer.Ordinal).ToList();
    }

    private static string DescribirDebajo(bool haySitioDebajo, MuroEnCasilla debajo, RolMuro? rolDebajo)
    {
        // This check must come first, because debajo holds only a default value when the cell is
        // empty.
        if (!haySitioDebajo)
            return "debajo no hay muro";
        if (rolDebajo is not { } rol)
            return $"debajo hay «{debajo.Slug}», que no cuenta como muro";
        return $"debajo hay un {debajo.Slug} ({rol.Forma})";
    }
}
