using MelviVia.Reglas.Mundo;

namespace MelviVia.Cliente.Render;

/// <summary>
/// Un dibujable del mundo cotejado primero por sus pies. A igual altura de
/// pies desempata el grupo, y a igual grupo <see cref="Desempate"/>, que es el
/// orden de llegada, así que el pintor nunca intercambia dos piezas que
/// quedaron en el mismo piso visible (ADR 0014 §9, §10).
/// </summary>
public readonly record struct ElementoProfundidad(
    float Pies,
    GrupoProfundidad Grupo,
    long Desempate,
    Action Pintar)
{
    internal static int Comparar(ElementoProfundidad primero, ElementoProfundidad segundo)
    {
        // float.CompareTo puts NaN before every number, so a NaN foot height sorts to the bottom.
        int porPies = primero.Pies.CompareTo(segundo.Pies);
        if (porPies != 0)
            return porPies;

        // The group is compared by its byte value, so the enum's numeric order is the tie-break
        // order.
        int porGrupo = ((byte)primero.Grupo).CompareTo((byte)segundo.Grupo);
        // Desempate only breaks a tie when both feet and group are equal, which keeps the sort
        // order stable between frames.
        if (porGrupo == 0)
            return primero.Desempate.CompareTo(segundo.Desempate);

        return porGrupo;
    }
}

/// <summary>
/// La escala entera con que el mundo entra a la ventana, medible sin abrir el
/// ambiente: un factor entero de píxeles de pantalla por unidad, un interior
/// acotado a <see cref="CasillasMaximasPorEje"/> casillas por eje y centrado,
/// todo expresado en unidades del viewport.
/// </summary>
public readonly record struct EscalaEnteraMundo(
    float X,
    float Y,
    float EscalaX,
    float EscalaY,
    float AnchoInterior,
    float AltoInterior,
    int Factor)
{
    /// <summary>
    /// El techo de casillas por eje del interior visible.
    /// </summary>
    public const int CasillasMaximasPorEje = 23;

    /// <summary>
    /// Calcula el factor a partir de las medidas de la pantalla y del viewport.
    /// El interior se acota al techo de casillas y se centra en la pantalla.
    /// </summary>
    public static EscalaEnteraMundo Calcular(
        float anchoPantalla, float altoPantalla,
        float anchoViewport, float altoViewport,
        float casilla)
    {
        // An area of zero or less throws. The exception always names anchoPantalla, whichever size
        // was the bad one.
        if (anchoPantalla <= 0f || altoPantalla <= 0f
            || anchoViewport <= 0f || altoViewport <= 0f)
            throw new ArgumentOutOfRangeException(
                nameof(anchoPantalla), "Medidas sin superficie.");

        float relacionAncho = anchoPantalla / anchoViewport;
        float relacionAlto = altoPantalla / altoViewport;
        // The small epsilon stops a ratio that should be exact, such as 1.99999 for 2, from
        // flooring down a step. The factor is never below 1.
        int factor = Math.Max(1, (int)MathF.Floor(MathF.Min(relacionAncho, relacionAlto) + 0.0001f));
        float interiorMaximo = CasillasMaximasPorEje * casilla;
        // Each axis of the interior is the lesser of the screen's size divided by the factor and
        // 23 tiles.
        float anchoInterior = MathF.Min(MathF.Floor(anchoPantalla / factor), interiorMaximo);
        float altoInterior = MathF.Min(MathF.Floor(altoPantalla / factor), interiorMaximo);
        // Example: a 1920×1080 screen, a 960×540 viewport and 16 px tiles give factor 2 and a
        // 368×368 interior. The offset is (592, 172) screen pixels, stored as (296, 86) viewport
        // units.
        float x = MathF.Floor((anchoPantalla - anchoInterior * factor) / 2f);
        float y = MathF.Floor((altoPantalla - altoInterior * factor) / 2f);
        // The offset and scale are divided back by the ratio, so X, Y, EscalaX and EscalaY are in
        // viewport units, not screen pixels.
        return new EscalaEnteraMundo(x / relacionAncho, y / relacionAlto,
            factor / relacionAncho, factor / relacionAlto, anchoInterior, altoInterior, factor);
    }

    public PuntoCamara APantalla(PuntoCamara mundo) =>
        new(X + mundo.X * EscalaX, Y + mundo.Y * EscalaY);

    /// <summary>
    /// Exact inverse of APantalla. It divides by EscalaX and EscalaY, which are never zero because
    /// the factor is at least 1.
    /// </summary>
    public PuntoCamara AMundo(PuntoCamara lienzo) =>
        new((lienzo.X - X) / EscalaX, (lienzo.Y - Y) / EscalaY);
}

/// <summary>
/// El orden de las superficies visuales del mundo como capas del nodo, medible
/// sin abrir el juego (ADR 0014 §9 y §10). El terreno queda abajo y los
/// efectos adelante, que es el <see cref="SuperficieMundo"/>; el frente de tiles
/// va adelante de los actores.
/// </summary>
public static class OrdenSuperficiesMundo
{
    /// <summary>
    /// La capa de canvas en la que se pinta el mundo.
    /// </summary>
    public const int CapaMundo = 0;

    /// <summary>
    /// La capa de canvas del HUD, por encima del mundo.
    /// </summary>
    public const int CapaHud = 1;

    /// <summary>
    /// El Z con el que Godot dibuja cada superficie del mundo, de abajo arriba.
    /// </summary>
    public static int ZDe(SuperficieMundo superficie) => superficie switch
    {
        SuperficieMundo.TerrenoTile => -30,
        SuperficieMundo.Fondo => -25,
        SuperficieMundo.DetalleTile => -20,
        SuperficieMundo.Actores => 0,
        SuperficieMundo.FrenteTile => 10,
        SuperficieMundo.Efectos => 20,
        _ => throw new ArgumentOutOfRangeException(nameof(superficie), superficie,
            "superficie de mundo desconocida"),
    };

    /// <summary>
    /// Must stay in the same order as the rising Z values in ZDe (-30, -25, -20, 0, 10, 20).
    /// Anything added has to go into both.
    /// </summary>
    private static readonly SuperficieMundo[] DeAbajoArriba =
    [
        SuperficieMundo.TerrenoTile,
        SuperficieMundo.Fondo,
        SuperficieMundo.DetalleTile,
        SuperficieMundo.Actores,
        SuperficieMundo.FrenteTile,
        SuperficieMundo.Efectos,
    ];

    /// <summary>
    /// A read-only view over the array, so callers cannot reorder it.
    /// </summary>
    public static IReadOnlyList<SuperficieMundo> Orden { get; } =
        Array.AsReadOnly(DeAbajoArriba);
}

/// <summary>
/// Una copia congelada de los glifos de adorno de una región del mapa, en
/// orden de filas de arriba abajo y columnas de izquierda a derecha. Fuera de
/// la región el glifo es muro.
/// </summary>
public sealed class RejillaVisibleMundo
{
    private readonly char[] _glifos;

    private RejillaVisibleMundo(string mapaId, int ancho, int alto, sbyte piso,
        RegionCasillas region, char[] glifos)
    {
        MapaId = mapaId;
        Ancho = ancho;
        Alto = alto;
        Piso = piso;
        Region = region;
        _glifos = glifos;
    }

    public string MapaId { get; }
    public int Ancho { get; }
    /// <summary>
    /// El alto entero del mapa; <see cref="AdornoEn"/> responde a la región.
    /// </summary>
    public int Alto { get; }
    public sbyte Piso { get; }
    /// <summary>
    /// El rectángulo leído, ya recortado al mapa.
    /// </summary>
    public RegionCasillas Region { get; }
    /// <summary>
    /// La cantidad de glifos copiados: ancho por alto de la región.
    /// </summary>
    public int Casillas => _glifos.Length;

    /// <summary>
    /// Copia los glifos de la región. Los avisos que respetan la visión y tocan
    /// la región la ensanchan hasta su envolvente; el resultado se recorta al
    /// mapa.
    /// </summary>
    public static RejillaVisibleMundo De(MapaZona mapa, RegionCasillas region,
        IEnumerable<TelegrafiaFotograma>? avisos = null)
    {
        ArgumentNullException.ThrowIfNull(mapa);

        if (avisos is not null)
        {
            // Longs keep origin ± radius + 1 from overflowing int near the ends of its range.
            long x = region.X;
            long y = region.Y;
            long finX = region.FinX;
            long finY = region.FinY;

            foreach (TelegrafiaFotograma fotograma in avisos)
            {
                if (!fotograma.RespetaVision) continue;

                int radio = fotograma.Aviso.RadioEnvolvente;
                long x0 = (long)fotograma.Aviso.Origen.X - radio;
                long y0 = (long)fotograma.Aviso.Origen.Y - radio;
                // The envelope is a square around the origin with an exclusive end, so radius r
                // covers 2r + 1 tiles per side.
                long x1 = (long)fotograma.Aviso.Origen.X + radio + 1L;
                long y1 = (long)fotograma.Aviso.Origen.Y + radio + 1L;

                // Overlap is always tested against the requested region, not the one growing here,
                // so widening does not chain through warnings that only touch each other. Example:
                // region (10,10,5,5) and an origin (8,12) with radius 3 widen it to (5,9,10,7).
                if (x1 <= region.X || x0 >= region.FinX
                    || y1 <= region.Y || y0 >= region.FinY) continue;

                x = Math.Min(x, x0);
                y = Math.Min(y, y0);
                finX = Math.Max(finX, x1);
                finY = Math.Max(finY, y1);
            }

            x = Math.Clamp(x, 0L, mapa.Ancho);
            y = Math.Clamp(y, 0L, mapa.Alto);
            // The end is clamped from the already-clamped start upwards, so the width and height
            // never go negative.
            finX = Math.Clamp(finX, x, mapa.Ancho);
            finY = Math.Clamp(finY, y, mapa.Alto);
            region = new RegionCasillas((int)x, (int)y, (int)(finX - x), (int)(finY - y));
        }

        // This second clamp also applies when no warnings are passed, so a region outside the map
        // yields an empty grid.
        int x0Region = (int)Math.Clamp((long)region.X, 0L, mapa.Ancho);
        int y0Region = (int)Math.Clamp((long)region.Y, 0L, mapa.Alto);
        int x1Region = Math.Max(x0Region, (int)Math.Clamp(region.FinX, 0L, mapa.Ancho));
        int y1Region = Math.Max(y0Region, (int)Math.Clamp(region.FinY, 0L, mapa.Alto));
        var region0 = new RegionCasillas(x0Region, y0Region,
            x1Region - x0Region, y1Region - y0Region);
        // checked makes an overflowing area throw instead of allocating a wrong-sized array.
        var glifos = new char[checked(region0.Ancho * region0.Alto)];
        for (int yy = y0Region; yy < y1Region; yy++)
        {
            for (int xx = x0Region; xx < x1Region; xx++)
            {
                // Row-major with the region's own width: (xx, yy) goes to (yy - y0)·Ancho + (xx -
                // x0).
                glifos[(yy - y0Region) * region0.Ancho + (xx - x0Region)] =
                    mapa.AdornoEn(new Posicion(xx, yy, mapa.Piso));
            }
        }

        return new RejillaVisibleMundo(mapa.Id, mapa.Ancho, mapa.Alto, mapa.Piso,
            region0, glifos);
    }

    /// <summary>
    /// El glifo con su propio coordenado: fuera de la región es muro.
    /// </summary>
    public char AdornoEn(int x, int y) =>
        !Region.Contiene(x, y) ? '#'
            : _glifos[(y - Region.Y) * Region.Ancho + (x - Region.X)];
}
