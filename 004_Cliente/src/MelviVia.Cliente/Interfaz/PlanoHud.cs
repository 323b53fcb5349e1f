/*
 * Computes the screen rectangles for the HUD from the viewport size. It scales fixed reference
 * sizes and rounds each to whole pixels. It sizes and centers item icons inside cells, sizes the
 * active and touch panels, and lays out the right-hand minimap, chat and controls together with a
 * bottom-right band of panel access boxes. It also places the equipment slots and the resizable
 * container grid. MedirContenedor builds on an already measured PlanoAccesosPanelHud, using its
 * EquipoInventario and Banda rectangles, and calls MedirEquipo at the same scale to find where the
 * container window can start.
 */
using MelviVia.Cliente.Controles;
using MelviVia.Reglas.Objetos;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Layout for the equipment panel: Marco is the whole panel, Totales is the strip under the slot
/// grid, and Huecos holds the slot rectangles.
/// </summary>
internal sealed record PlanoEquipoHud(
    RectanguloHud Marco,
    RectanguloHud Totales,
    IReadOnlyList<HuecoEquipoHud> Huecos);

/// <summary>
/// Container window layout: Maximo is the largest window allowed, Ventana is the part shown for the
/// current height factor, Celdas are laid out row by row with ColumnasContenedor cells per row, and
/// Filas is the number of rows.
/// </summary>
internal sealed record PlanoContenedorHud(
    RectanguloHud Maximo,
    RectanguloHud Ventana,
    RectanguloHud Cabecera,
    RectanguloHud Tirador,
    IReadOnlyList<RectanguloHud> Celdas,
    int Filas);

internal static class CalculadorAccesosPanelHud
{
    /// <summary>
    /// Reference viewport for Medir; its scale is clamped to at least EncogidoMinimo and at most 1,
    /// so the HUD shrinks on small screens but never grows past reference size.
    /// </summary>
    private const float AnchoReferencia = 1672f;
    private const float AltoReferencia = 941f;
    private const float EncogidoMinimo = 0.6f;
    internal const float AnchoUtilidadesReferencia = 286f;
    internal const float LadoCeldaRejilla = 44f;
    internal const float LadoCeldaEquipo = 58f;
    internal const float LadoIconoObjeto = 32f;
    internal const float LadoIconoObjetoEquipado = 45f;
    internal const float LadoIconoObjetoSuelo = 72f;
    internal const float SeparacionCeldaRejilla = 4f;
    private const float RellenoEquipo = 10f;
    private const float AltoTotalesEquipo = 16f;
    internal const int ColumnasContenedor = 4;
    private const float AltoCabeceraContenedor = 18f;
    private const float AltoTiradorContenedor = 6f;

    internal static RectanguloHud EncajarIconoObjeto(RectanguloHud area, float anchoFuente, float altoFuente)
        => EncajarIconoObjetoConLimite(area, anchoFuente, altoFuente, LadoIconoObjeto);

    internal static RectanguloHud EncajarIconoObjetoEquipado(
        RectanguloHud area,
        float anchoFuente,
        float altoFuente)
        => EncajarIconoObjetoConLimite(area, anchoFuente, altoFuente, LadoIconoObjetoEquipado);

    /// <summary>
    /// Scales the source to fit a fixed LadoIconoObjetoSuelo square without looking at the area
    /// size, then centers it horizontally and rests it on the area's bottom edge, so it can
    /// overhang a small area. Example: a 36x18 source gets escala min(2, 4) = 2 and becomes 72x36.
    /// If any size is not positive, it returns an empty rectangle at bottom-center.
    /// </summary>
    internal static RectanguloHud EncajarIconoObjetoSuelo(
        RectanguloHud area,
        float anchoFuente,
        float altoFuente)
    {
        if (area.Ancho <= 0f || area.Alto <= 0f || anchoFuente <= 0f || altoFuente <= 0f)
        {
            return new RectanguloHud(area.X + area.Ancho / 2f, area.Y + area.Alto, 0f, 0f);
        }
        float escala = MathF.Min(
            LadoIconoObjetoSuelo / anchoFuente,
            LadoIconoObjetoSuelo / altoFuente);
        float anchuraVisual = anchoFuente * escala;
        float alturaVisual = altoFuente * escala;
        return new RectanguloHud(
            area.X + (area.Ancho - anchuraVisual) / 2f,
            area.Y + area.Alto - alturaVisual,
            anchuraVisual,
            alturaVisual);
    }

    /// <summary>
    /// Returns the fixed 72x72 square that EncajarIconoObjetoSuelo fits icons into, bottom-centered
    /// on the cell. Example: cell (0,0,100,100) gives (14,28,72,72).
    /// </summary>
    internal static RectanguloHud MedirAreaInteraccionObjetoSuelo(RectanguloHud celda)
    {
        if (celda.Ancho <= 0f || celda.Alto <= 0f)
        {
            return new RectanguloHud(celda.X + celda.Ancho / 2f, celda.Y + celda.Alto, 0f, 0f);
        }
        return new RectanguloHud(
            celda.X + (celda.Ancho - LadoIconoObjetoSuelo) / 2f,
            celda.Y + celda.Alto - LadoIconoObjetoSuelo,
            LadoIconoObjetoSuelo,
            LadoIconoObjetoSuelo);
    }

    /// <summary>
    /// Keeps the aspect ratio and fits within both the limit and the area, so small sources are
    /// scaled up. Example: area 58x58, source 16x32, limit 45 gives escala min(2.8125, 1.40625) and
    /// a 22.5x45 icon at offset (17.75, 6.5). If any input is not positive, it returns an empty
    /// rectangle at the area center.
    /// </summary>
    private static RectanguloHud EncajarIconoObjetoConLimite(
        RectanguloHud area,
        float anchoFuente,
        float altoFuente,
        float limite)
    {
        if (area.Ancho <= 0f
            || area.Alto <= 0f
            || anchoFuente <= 0f
            || altoFuente <= 0f
            || limite <= 0f)
        {
            return new RectanguloHud(area.X + area.Ancho / 2f, area.Y + area.Alto / 2f, 0f, 0f);
        }

        float lado = MathF.Min(limite, area.Ancho);
        float altura = MathF.Min(limite, area.Alto);
        float escala = MathF.Min(lado / anchoFuente, altura / altoFuente);
        float anchuraVisual = anchoFuente * escala;
        float alturaVisual = altoFuente * escala;
        return new RectanguloHud(
            area.X + (area.Ancho - anchuraVisual) / 2f,
            area.Y + (area.Alto - alturaVisual) / 2f,
            anchuraVisual,
            alturaVisual);
    }

    /// <summary>
    /// The five listed panel types get 75% of the available size, centered and rounded. Every other
    /// type fills the whole area. Example: (0,0,1000,600) becomes (125,75,750,450).
    /// </summary>
    internal static RectanguloHud MedirPanelActivo(RectanguloHud disponible, TipoPanelHud tipo)
    {
        bool animado = tipo is TipoPanelHud.Estado or TipoPanelHud.Amigos or TipoPanelHud.Contenedor
            or TipoPanelHud.Ajustes or TipoPanelHud.Personalizar;
        if (!animado)
        {
            return disponible;
        }
        float ancho = MathF.Floor(disponible.Ancho * 0.75f + 0.5f);
        float alto = MathF.Floor(disponible.Alto * 0.75f + 0.5f);
        float x = MathF.Floor(disponible.X + (disponible.Ancho - ancho) / 2f + 0.5f);
        float y = MathF.Floor(disponible.Y + (disponible.Alto - alto) / 2f + 0.5f);
        return new RectanguloHud(x, y, ancho, alto);
    }

    /// <summary>
    /// Places the panel left of the touch tray frame, leaving an 8 px gap, and caps it at 1250x760.
    /// It is centered horizontally in the remaining strip and vertically in the viewport. Example:
    /// viewport 1920x1080, margin 16, tray at X 1600 gives limit 1592, available width 1576, and
    /// the rectangle (179,160,1250,760).
    /// </summary>
    internal static RectanguloHud MedirPanelTactil(
        RectanguloHud viewport,
        TipoPanelHud tipo,
        float margen = 16f)
    {
        if (!(viewport.Ancho > 0f && viewport.Alto > 0f))
        {
            throw new ArgumentOutOfRangeException(nameof(viewport));
        }
        if (!Enum.IsDefined(tipo))
        {
            throw new ArgumentOutOfRangeException(nameof(tipo));
        }
        if (margen < 0f || !float.IsFinite(margen))
        {
            throw new ArgumentOutOfRangeException(nameof(margen));
        }
        var rejillaTactil = DisposicionTactil.MedirBandeja(
            new TamanoTactil(viewport.Ancho, viewport.Alto),
            margen);
        CajaTactil areaTactil = rejillaTactil.Marco;
        // Both Max calls keep at least one pixel of room when the tray reaches the left margin or
        // the margins take up the full height.
        float limite = Math.Max(margen + 1f, areaTactil.X - 8f);
        float anchoDisponible = Math.Max(1f, limite - margen);
        float altoDisponible = Math.Max(1f, viewport.Alto - margen * 2f);
        float ancho = Math.Min(1250f, anchoDisponible);
        float alto = Math.Min(760f, altoDisponible);
        float x = MathF.Floor(viewport.X + margen + (anchoDisponible - ancho) / 2f + 0.5f);
        float y = MathF.Floor(viewport.Y + (viewport.Alto - alto) / 2f + 0.5f);
        return new RectanguloHud(x, y, ancho, alto);
    }

    /// <summary>
    /// Unscaled heights: the grid is 4*58+3*4 = 244 and the panel is 10+244+8+16+10 = 288, matching
    /// MedirEquipo at scale 1.
    /// </summary>
    internal static float AltoRejillaEquipo
        => 4f * LadoCeldaEquipo + 3f * SeparacionCeldaRejilla;

    internal static float AltoPanelEquipo
        => RellenoEquipo + AltoRejillaEquipo + 8f + AltoTotalesEquipo + RellenoEquipo;

    internal static PlanoAccesosPanelHud Medir(float anchoViewport, float altoViewport)
    {
        if (!(anchoViewport > 0f) || !(altoViewport > 0f))
        {
            throw new ArgumentOutOfRangeException(
                nameof(anchoViewport),
                $"viewport sin área: {anchoViewport}x{altoViewport}");
        }

        // Example: 1280x720 gives min(0.7656, 0.7651) = 0.7651, so Px(220) = floor(168.33+0.5) =
        // 168.
        float escala = Math.Clamp(
            Math.Min(anchoViewport / AnchoReferencia, altoViewport / AltoReferencia),
            EncogidoMinimo,
            1f);
        float Px(float valor) => MathF.Floor(valor * escala + 0.5f);

        float anchoBase = Px(220f);
        float margen = Px(6f);
        float separacion = Px(7f);
        float alturaMapa = Px(238f);
        float alturaChat = Px(415f);
        float anchoControl = Px(48f);
        float separacionControl = Px(4f);
        float inset = Px(11f);
        // Controls sit against the right side of the minimap column. At scale 1, xControl =
        // 220-4-48 = 168, and the text area's inner width is 168-4-11 = 153.
        float xControl = anchoBase - Px(4f) - anchoControl;
        float anchoInterior = xControl - separacionControl - inset;
        // The minimap column is anchored to the right edge. The map sits on top and the chat below
        // it, with a one-pixel gap between them.
        RectanguloHud minimapa = new(
            anchoViewport - margen - anchoBase,
            separacion,
            anchoBase,
            alturaMapa + Px(1f) + alturaChat);
        RectanguloHud mapa = new(minimapa.X, minimapa.Y, anchoBase, alturaMapa);
        RectanguloHud chat = new(
            minimapa.X,
            mapa.Abajo + Px(1f),
            anchoBase,
            alturaChat);
        RectanguloHud texto = new(
            mapa.X + inset,
            mapa.Y + Px(12f),
            anchoInterior,
            Px(205f));
        // The four square controls are stacked and centered vertically on the map. At scale 1 the
        // stack is 4*48+3*4 = 204, so its offset in the 238 map is 17.
        float altoPilaControles = 4f * anchoControl + 3f * separacionControl;
        float yControles = mapa.Y + MathF.Floor(
            (mapa.Alto - altoPilaControles) / 2f + 0.5f);
        RectanguloHud[] controlesMinimapa = Enumerable.Range(0, 4)
            .Select(indice => new RectanguloHud(
                mapa.X + xControl,
                yControles + indice * (anchoControl + separacionControl),
                anchoControl,
                anchoControl))
            .ToArray();
        // The left column covers everything from x 0 up to the minimap's left edge, at full
        // viewport height.
        RectanguloHud columna = new(0f, 0f, minimapa.X, altoViewport);

        // The access band uses its own scale with a reference width of 1620. This scale is not
        // clamped, so it can exceed 1 on large screens, and it rounds with MathF.Round. At scale 1
        // the box is 316x172, inset 20 from the right and 22 from the bottom.
        float escalaCristal = Math.Min(anchoViewport / 1620f, altoViewport / AltoReferencia);
        float R(float v) => MathF.Round(v * escalaCristal);
        RectanguloHud hueco = new(
            anchoViewport - R(336f),
            altoViewport - R(194f),
            R(316f),
            R(172f));
        // Boxes are assigned by index, in the order TiposCristal lists the enum values, and the
        // dictionary maps each type to its box.
        TipoPanelHud[] tipos = TiposCristal;
        var rectangulos = RejillaInferior(
            hueco,
            tipos.Length,
            R(153f),
            R(37f),
            R(6f));
        if (rectangulos.Count != tipos.Length)
        {
            throw new InvalidOperationException(
                $"La disposición produjo {rectangulos.Count} zonas para {tipos.Length} accesos de panel.");
        }
        var accesosCristal = tipos
            .Select((tipo, indice) => (Tipo: tipo, Area: rectangulos[indice]))
            .ToDictionary(par => par.Tipo, par => par.Area);

        return new PlanoAccesosPanelHud(
            hueco,
            accesosCristal,
            minimapa,
            mapa,
            chat,
            texto,
            controlesMinimapa,
            columna);
    }

    /// <summary>
    /// The panel takes its width and position from disponible, but computes its own height from the
    /// scale. A zero-height disponible is therefore accepted, which MedirContenedor relies on.
    /// </summary>
    internal static PlanoEquipoHud MedirEquipo(RectanguloHud disponible, float escala = 1f)
    {
        float Px(float valor) => MathF.Floor(valor * escala + 0.5f);
        RectanguloHud Fila(float x, float y, int indice, float lado, float separacion)
            => new(x, y + indice * (lado + separacion), lado, lado);
        if (!(disponible.Ancho > 0f && disponible.Alto >= 0f))
        {
            throw new ArgumentOutOfRangeException(nameof(disponible), $"hueco de equipo invalido: {disponible}");
        }
        if (!(escala > 0f) || !float.IsFinite(escala))
        {
            throw new ArgumentOutOfRangeException(
                nameof(escala),
                escala,
                "La escala de equipo debe ser finita y positiva.");
        }
        float celda = Px(LadoCeldaEquipo);
        float separacion = Px(SeparacionCeldaRejilla);
        float relleno = Px(RellenoEquipo);
        float alturaRejilla = 4f * celda + 3f * separacion;
        float alto = relleno + alturaRejilla + Px(8f) + Px(AltoTotalesEquipo) + relleno;
        RectanguloHud marco = new(disponible.X, disponible.Y, disponible.Ancho, alto);
        float yRejilla = marco.Y + relleno;
        float columnasAltas = 3f * celda + 2f * separacion;
        // Three columns are centered. xCentro is the leftmost, xIzquierda the middle and xDerecha
        // the right. Example at scale 1, width 220: columns 182 wide, offsets 19, 81 and 143.
        float xCentro = marco.X + MathF.Floor((marco.Ancho - columnasAltas) / 2f + 0.5f);
        float xIzquierda = xCentro + celda + separacion;
        float xDerecha = xIzquierda + celda + separacion;
        // The middle column holds the four rows of Casco to Botas. The left column holds Collar,
        // Arma and Anillo in rows 0 to 2, and Escudo sits at row 1 on the right. Collar and Anillo
        // carry no RanuraEquipo.
        HuecoEquipoHud[] huecos =
        [
            new(TipoHuecoEquipoHud.Casco, Fila(xIzquierda, yRejilla, 0, celda, separacion), RanuraEquipo.Casco),
            new(TipoHuecoEquipoHud.Armadura, Fila(xIzquierda, yRejilla, 1, celda, separacion), RanuraEquipo.Armadura),
            new(TipoHuecoEquipoHud.Piernas, Fila(xIzquierda, yRejilla, 2, celda, separacion), RanuraEquipo.Pantalones),
            new(TipoHuecoEquipoHud.Botas, Fila(xIzquierda, yRejilla, 3, celda, separacion), RanuraEquipo.Botas),
            new(TipoHuecoEquipoHud.Collar, Fila(xCentro, yRejilla, 0, celda, separacion), null),
            new(TipoHuecoEquipoHud.Arma, Fila(xCentro, yRejilla, 1, celda, separacion), RanuraEquipo.Arma),
            new(TipoHuecoEquipoHud.Escudo, Fila(xDerecha, yRejilla, 1, celda, separacion), RanuraEquipo.Escudo),
            new(TipoHuecoEquipoHud.Anillo, Fila(xCentro, yRejilla, 2, celda, separacion), null)
        ];
        // The totals strip sits 8 scaled pixels below the grid and is inset by the padding on both
        // sides.
        RectanguloHud totales = new(marco.X + relleno, yRejilla + alturaRejilla + Px(8f), marco.Ancho - 2f * relleno, Px(AltoTotalesEquipo));
        return new PlanoEquipoHud(marco, totales, huecos);
    }

    /// <summary>
    /// Scales from the EquipoInventario width relative to 220. The window starts under the
    /// equipment block and reaches down to the panel bottom or to 8 px above Banda, whichever is
    /// higher. It throws if the panel cannot hold the equipment plus one row.
    /// </summary>
    internal static PlanoContenedorHud MedirContenedor(
        PlanoAccesosPanelHud hud,
        float factorAlto)
    {
        ArgumentNullException.ThrowIfNull(hud);
        RectanguloHud marcoBase = hud.EquipoInventario;
        float escala = marcoBase.Ancho / 220f;
        float P(float valor) => MathF.Floor(valor * escala + 0.5f);

        float margen = P(6f);
        float ancho = marcoBase.Ancho - 2f * margen;
        // MedirEquipo is called only to read the equipment height at this scale; the zero height
        // passes its check.
        float altoEquipo = MedirEquipo(new RectanguloHud(0f, 0f, ancho, 0f), escala).Marco.Alto;
        float y = marcoBase.Y + margen + altoEquipo;
        float limite = MathF.Min(marcoBase.Abajo, hud.Banda.Y - P(8f));
        RectanguloHud maximo = new(
            marcoBase.X,
            y,
            marcoBase.Ancho,
            MathF.Max(0f, limite - y));

        float alturaCabecera = P(AltoCabeceraContenedor);
        float alturaTirador = P(AltoTiradorContenedor);
        float separacion = P(4f);
        float lado = P(LadoCeldaRejilla);
        float alturaMinima = alturaCabecera + separacion + lado + alturaTirador;
        // The 0.01 tolerance stops float rounding from rejecting a panel that fits exactly.
        if (marcoBase.Alto + 0.01f < margen + altoEquipo + alturaMinima)
        {
            throw new ArgumentOutOfRangeException(
                nameof(hud),
                $"El panel de equipo es demasiado bajo para equipo y una fila: {marcoBase}.");
        }
        // When Banda cuts the space below the minimum, the window is moved up to keep its minimum
        // height, but never above the panel top, so it may overlap the equipment.
        if (maximo.Alto < alturaMinima)
        {
            maximo = new RectanguloHud(
                maximo.X,
                MathF.Max(marcoBase.Y, limite - alturaMinima),
                maximo.Ancho,
                alturaMinima);
        }

        // A factor of 0 shows the minimum window, with one row, and 1 shows the full maximum.
        // Example at scale 1: the minimum is 18+4+44+6 = 72; with a maximum of 200 and a factor of
        // 0.5, the visible height is 136.
        float factor = Math.Clamp(factorAlto, 0f, 1f);
        float alturaVisible = alturaMinima + (maximo.Alto - alturaMinima) * factor;
        RectanguloHud ventana = new(maximo.X, maximo.Y, maximo.Ancho, alturaVisible);
        RectanguloHud cabecera = new(
            ventana.X,
            ventana.Y,
            ventana.Ancho,
            alturaCabecera);
        RectanguloHud tirador = new(
            ventana.X,
            ventana.Abajo - alturaTirador,
            ventana.Ancho,
            alturaTirador);
        // Continuing the example: the grid height is 136-6-22 = 108, giving floor(112/48) = 2
        // rows. filasPerfecta is floor(176/48) = 3, so the result is 2 rows.
        float alturaCuadricula = tirador.Y - (cabecera.Abajo + separacion);
        int filasEntrantes = Math.Max(
            1,
            (int)MathF.Floor((alturaCuadricula + separacion) / (lado + separacion)));
        int filasPerfecta = Math.Max(
            1,
            (int)MathF.Floor((maximo.Alto - alturaCabecera - alturaTirador)
                             / (lado + separacion)));
        int filas = Math.Min(filasEntrantes, filasPerfecta);
        // The three gaps match the four ColumnasContenedor.
        float anchoRejilla = ColumnasContenedor * lado + 3f * separacion;
        float x0 = ventana.X + MathF.Floor((ventana.Ancho - anchoRejilla) / 2f + 0.5f);
        float inicioY = cabecera.Abajo + separacion;
        List<RectanguloHud> celdas = new(ColumnasContenedor * filas);
        for (int f = 0; f < filas; f++)
        {
            for (int col = 0; col < ColumnasContenedor; col++)
            {
                celdas.Add(new RectanguloHud(
                    x0 + col * (lado + separacion),
                    inicioY + f * (lado + separacion),
                    lado,
                    lado));
            }
        }
        return new PlanoContenedorHud(maximo, ventana, cabecera, tirador, celdas, filas);
    }

    /// <summary>
    /// Fits as many boxes per row as the width allows, always at least one. Rows are bottom-aligned
    /// in hueco, each row is centered, and the last row may be shorter. The result always has
    /// exactly cuantos rectangles. Example: 316x172 with 153x37 boxes and a gap of 6 gives
    /// floor(322/159) = 2 per row, so 7 boxes take 4 rows and 166 px.
    /// </summary>
    private static IReadOnlyList<RectanguloHud> RejillaInferior(
        RectanguloHud hueco,
        int cuantos,
        float ancho,
        float alto,
        float separacion)
    {
        if (cuantos == 0)
        {
            return [];
        }
        int porFila = Math.Min(
            cuantos,
            Math.Max(1, (int)MathF.Floor((hueco.Ancho + separacion) / (ancho + separacion))));
        int filas = (int)MathF.Ceiling(cuantos / (float)porFila);
        float separacionVertical = separacion;
        float altoFila = alto;
        float alturaTotal = filas * altoFila + (filas - 1) * separacionVertical;
        // When the rows are too tall, the vertical gap and row height shrink. Example: with a
        // height of 100 and 4 rows, the gap stays at min(6, 32) = 6 and the row height becomes
        // floor(82/4) = 20, for a total of 98.
        if (alturaTotal > hueco.Alto)
        {
            // Throws when there is less than one pixel per row.
            if (hueco.Alto < filas)
            {
                throw new InvalidOperationException(
                    $"{cuantos} accesos de panel no caben en la banda {hueco}.");
            }
            if (filas > 1)
            {
                separacionVertical = Math.Min(
                    separacion,
                    MathF.Floor((hueco.Alto - filas) / (filas - 1)));
            }
            altoFila = MathF.Floor((hueco.Alto - (filas - 1) * separacionVertical) / filas);
            alturaTotal = filas * altoFila + (filas - 1) * separacionVertical;
        }
        float yBase = hueco.Abajo - alturaTotal;
        List<RectanguloHud> resultado = new(cuantos);
        for (int fila = 0; fila < filas; fila++)
        {
            int inicio = resultado.Count;
            int restantes = cuantos - inicio;
            int columnas = Math.Min(porFila, restantes);
            float anchoFila = columnas * ancho + (columnas - 1) * separacion;
            // Horizontal spacing keeps the full separation even when the vertical gap has been
            // reduced.
            float x0 = hueco.X + MathF.Floor((hueco.Ancho - anchoFila) / 2f + 0.5f);
            for (int columna = 0; columna < columnas; columna++)
            {
                resultado.Add(new RectanguloHud(
                    x0 + columna * (ancho + separacion),
                    yBase + fila * (altoFila + separacionVertical),
                    ancho,
                    altoFila));
            }
        }
        return resultado;
    }

    /// <summary>
    /// Every value of the enum, in the order GetValues returns them. Medir uses this order to lay
    /// out the boxes, and LoteCompleto checks against it.
    /// </summary>
    internal static readonly TipoPanelHud[] TiposCristal =
        Enum.GetValues<TipoPanelHud>();

    /// <summary>Si hay control para cada acceso de panel.</summary>
    internal static bool LoteCompleto(IEnumerable<TipoPanelHud> construidos)
        => TiposCristal.All(construidos.Contains);
}
