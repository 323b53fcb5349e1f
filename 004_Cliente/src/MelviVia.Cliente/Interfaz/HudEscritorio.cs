/*
 * Draws the desktop HUD on a Godot `CanvasItem` in two stages. `ComponerContenido` first builds an
 * ordered list of `TrazoHud` records: fills, borders, slot frames, icons, bars and the minimap.
 * `Ejecutar` then replays that list as Godot draw calls, so later records paint over earlier ones.
 * `Dibujar` paints the theme base, then this content, and returns the clickable regions from
 * `Acciones`. `Acciones` pairs layout rectangles with the fixed action tables by index. The theme
 * and the icon bank are lazily created static fields shared by every call, and the status-bar and
 * minimap-background rectangles are given in native art pixels and scaled into layout space by
 * `Dentro`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Godot;

using MelviVia.Cliente;
using MelviVia.Cliente.Arte;
using MelviVia.Reglas.Objetos;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Pinta el HUD ornamentado sobre un lienzo y traduce sus polígonos sensibles a acciones del cliente existentes.</summary>
public static class HudEscritorio
{
    /// <summary>
    /// Opaque fill used behind slots, bar troughs and the maximum container window, and as the
    /// hollow ring in the minimap "centre" icon.
    /// </summary>
    private static readonly Color FondoRanura = new(0.046f, 0.04f, 0.03f, 1f);
    private static readonly Color TextoClaro = new(0.96f, 0.94f, 0.86f, 1f);
    /// <summary>
    /// Source rectangle of the empty trough in the status art; each bar stretches it across its
    /// full on-screen width before the filled part is drawn on top.
    /// </summary>
    internal static readonly Rect2 FuenteCubetaVacia = new(170f, 63f, 55f, 9f);
    private static readonly Color BronceControl = new(0.8f, 0.64f, 0.35f, 1f);
    /// <summary>
    /// Index i of this table is paired with `disposicion.BotonesRiel[i]`, and buttons past its
    /// eight entries get no action. `AlternarGrupo`, `Brujula` and `AlternarAjustes` also appear in
    /// `Utilidades`, so one action can own two hit regions.
    /// </summary>
    private static readonly TipoAccionHud[] Riel =
    {
        TipoAccionHud.AbrirEstado, TipoAccionHud.AbrirBolsaGrande, TipoAccionHud.Escudo, TipoAccionHud.AlternarGrupo,
        TipoAccionHud.Combate, TipoAccionHud.Brujula, TipoAccionHud.AlternarPrivacidad, TipoAccionHud.AlternarAjustes
    };
    /// <summary>
    /// Paired by index with `ControlesMinimapa`; the member names are also written as trace text
    /// and parsed back by `DibujarControlMinimapa` to pick the glyph.
    /// </summary>
    private static readonly TipoAccionHud[] ControlesMapa =
    {
        TipoAccionHud.MinimapaAlternar, TipoAccionHud.MinimapaCentrar, TipoAccionHud.MinimapaAcercar, TipoAccionHud.MinimapaAlejar
    };
    private static readonly TipoAccionHud[] Utilidades =
    {
        TipoAccionHud.AbrirAmigos, TipoAccionHud.AlternarGrupo, TipoAccionHud.Brujula, TipoAccionHud.AbrirVivienda, TipoAccionHud.AlternarAjustes
    };
    /// <summary>
    /// Loaded on first use by whichever draw path runs first and then kept for all later calls and
    /// canvases.
    /// </summary>
    private static TemaOrnamentado? _tema;
    private static BancoDeIconos? _iconos;

    /// <summary>
    /// Builds hit regions in a fixed order: rail, minimap controls, inventory, hotbar, utilities.
    /// Each table-driven loop stops at the shorter of the layout list and its table. Slot actions
    /// carry their slot index, and the rest use -1. Every inventory cell gets an action (disabled
    /// when empty), while empty hotbar slots get none.
    /// </summary>
    public static IReadOnlyList<AccionHud> Acciones(EstadoHud estado, DisposicionHud disposicion)
    {
        ArgumentNullException.ThrowIfNull(estado);
        ArgumentNullException.ThrowIfNull(disposicion);
        var acciones = new List<AccionHud>();
        for (var i = 0; i < disposicion.BotonesRiel.Count && i < Riel.Length; i++)
        {
            var tipo = Riel[i];
            acciones.Add(new AccionHud(tipo, disposicion.BotonesRiel[i], -1) { Habilitada = estado.Puede(tipo) });
        }
        for (var i = 0; i < disposicion.ControlesMinimapa.Count && i < ControlesMapa.Length; i++)
        {
            var tipo = ControlesMapa[i];
            acciones.Add(new AccionHud(tipo, disposicion.ControlesMinimapa[i], -1) { Habilitada = estado.Puede(tipo) });
        }
        for (var i = 0; i < disposicion.CeldasInventario.Count; i++)
        {
            // Layout cells beyond the inventory contents count as `CasillaHud.Nada`, so they
            // appear as disabled actions.
            var celda = i < estado.Inventario.Count ? estado.Inventario[i] : CasillaHud.Nada;
            acciones.Add(new AccionHud(TipoAccionHud.UsarInventario, disposicion.CeldasInventario[i], i)
            { Habilitada = !celda.Vacia && estado.Puede(TipoAccionHud.UsarInventario) });
        }
        for (var i = 0; i < disposicion.SlotsHotbar.Count; i++)
        {
            var casilla = i < estado.Hotbar.Count ? estado.Hotbar[i] : CasillaHud.Nada;
            // Unlike the inventory, an empty hotbar slot is skipped entirely, so it cannot be
            // clicked at all.
            if (casilla.Vacia)
                continue;
            acciones.Add(new AccionHud(TipoAccionHud.UsarHotbar, disposicion.SlotsHotbar[i], i)
            { Habilitada = estado.PuedeHotbar(i) });
        }
        for (var i = 0; i < disposicion.BotonesUtilidad.Count && i < Utilidades.Length; i++)
        {
            var tipo = Utilidades[i];
            acciones.Add(new AccionHud(tipo, disposicion.BotonesUtilidad[i], -1) { Habilitada = estado.Puede(tipo) });
        }
        return acciones;
    }

    /// <summary>
    /// Order matters here: the theme base is drawn first, then the content traces over it. The
    /// returned actions come from the same state and layout, so the hit regions line up with what
    /// was painted.
    /// </summary>
    public static IReadOnlyList<AccionHud> Dibujar(CanvasItem lienzo, EstadoHud estado, DisposicionHud disposicion)
    {
        ArgumentNullException.ThrowIfNull(lienzo);
        ArgumentNullException.ThrowIfNull(estado);
        ArgumentNullException.ThrowIfNull(disposicion);
        _tema ??= TemaOrnamentado.Cargar(true);
        _tema.DibujarBase(lienzo, disposicion);
        Ejecutar(lienzo, ComponerContenido(estado, disposicion));
        return Acciones(estado, disposicion);
    }

    /// <summary>
    /// Needs no canvas; it only records traces. The call order fixes the paint order: minimap,
    /// bars, equipment, container window, inventory, then hotbar. The inventory uses ornamented
    /// frames and object-style icons; the hotbar uses plain ones.
    /// </summary>
    internal static IReadOnlyList<TrazoHud> ComponerContenido(EstadoHud estado, DisposicionHud disposicion)
    {
        ArgumentNullException.ThrowIfNull(estado);
        ArgumentNullException.ThrowIfNull(disposicion);
        var trazos = new List<TrazoHud>(128);
        DibujarMinimapa(trazos, estado, disposicion);
        DibujarBarras(trazos, estado, disposicion);
        DibujarEquipo(trazos, estado, disposicion);
        DibujarVentanaContenedor(trazos, estado, disposicion);
        DibujarCasillas(trazos, estado.Inventario, disposicion.CeldasInventario, true);
        DibujarCasillas(trazos, estado.Hotbar, disposicion.SlotsHotbar, false);
        return trazos;
    }

    /// <summary>
    /// Repaints only the status panel art and its three bars over whatever the canvas already
    /// holds, independently of `Dibujar`.
    /// </summary>
    internal static void DibujarEstadoAlFrente(CanvasItem lienzo, EstadoHud estado, DisposicionHud disposicion)
    {
        ArgumentNullException.ThrowIfNull(lienzo);
        ArgumentNullException.ThrowIfNull(estado);
        ArgumentNullException.ThrowIfNull(disposicion);
        _tema ??= TemaOrnamentado.Cargar(true);
        _tema.DibujarEstado(lienzo, disposicion);
        var trazos = new List<TrazoHud>(20);
        DibujarBarras(trazos, estado, disposicion);
        Ejecutar(lienzo, trazos);
    }

    /// <summary>
    /// Pairs seven on-screen rectangles with the art file their content comes from. The three
    /// status entries reuse the native rectangles in `DibujarBarras` and the 247×81 art size, so
    /// both must change together.
    /// </summary>
    internal static IReadOnlyList<RegionContenidoRasterHud> RegionesContenidoRaster(DisposicionHud disposicion)
    {
        ArgumentNullException.ThrowIfNull(disposicion);
        return new List<RegionContenidoRasterHud>(7)
        {
            new("estado.png", Dentro(disposicion.Estado, new Rect2(78, 25, 153, 13), 247f, 81f)),
            new("estado.png", Dentro(disposicion.Estado, new Rect2(81, 45, 151, 12), 247f, 81f)),
            new("estado.png", Dentro(disposicion.Estado, new Rect2(78, 63, 154, 9), 247f, 81f)),
            new("equipo_inventario.png", TrazadoEquipo(disposicion).Marco),
            new("minimapa.png", RegionFondoMinimapa(disposicion)),
            new("equipo_inventario.png", disposicion.VentanaContenedorMaxima),
            new("hotbar.png", RegionContenido(disposicion.SlotsHotbar))
        };
    }

    /// <summary>
    /// Returns the bounding box of all boxes, or a zero rectangle for an empty list. For example,
    /// boxes (0,0,10,10) and (20,5,10,10) give (0,0,30,15).
    /// </summary>
    private static Rect2 RegionContenido(IReadOnlyList<Rect2> cajas)
    {
        if (cajas.Count == 0)
            return default;
        float izquierda = cajas[0].Position.X, arriba = cajas[0].Position.Y;
        float derecha = cajas[0].End.X, abajo = cajas[0].End.Y;
        for (var i = 1; i < cajas.Count; i++)
        {
            izquierda = MathF.Min(izquierda, cajas[i].Position.X);
            arriba = MathF.Min(arriba, cajas[i].Position.Y);
            derecha = MathF.Max(derecha, cajas[i].End.X);
            abajo = MathF.Max(abajo, cajas[i].End.Y);
        }
        return new Rect2(izquierda, arriba, derecha - izquierda, abajo - arriba);
    }

    internal static Rect2 RegionMinimapa(DisposicionHud disposicion)
    {
        return disposicion.ContenidoMinimapa;
    }

    private static Rect2 RegionFondoMinimapa(DisposicionHud disposicion)
    {
        // Inner area of the 220×238 minimap art, scaled to the laid-out minimap rectangle.
        return Dentro(disposicion.Minimapa, new Rect2(11, 12, 199, 205), 220f, 238f);
    }

    /// <summary>
    /// Computes where the minimap texture lands inside the content rectangle. It returns only the
    /// destination, with empty area, source and marker, when the map size is not positive or the
    /// visible map misses the destination entirely.
    /// </summary>
    internal static TrazadoMinimapaHud CalcularMinimapa(DisposicionHud disposicion, EncuadreMinimapaHud encuadre)
    {
        ArgumentNullException.ThrowIfNull(disposicion);
        var destino = RegionMinimapa(disposicion);
        if (encuadre.TamanoMapa.X <= 0 || encuadre.TamanoMapa.Y <= 0)
            return new TrazadoMinimapaHud(destino, default, default, default);

        Vector2 mapa = new(encuadre.TamanoMapa.X, encuadre.TamanoMapa.Y);
        var escalaAncho = destino.Size.X / mapa.X;
        var escalaAlto = destino.Size.Y / mapa.Y;
        // The base scale is the fit-to-destination scale, but never smaller than the longer
        // destination side divided by `CasillasMaximas`, so huge maps are not shrunk further.
        // Example: a 200×200 destination and a 50×100 map give fit scales 4 and 2, so the fit is
        // 2.
        var ajuste = MathF.Max(MathF.Min(escalaAncho, escalaAlto), MathF.Max(destino.Size.X, destino.Size.Y) / NavegacionMinimapaHud.CasillasMaximas);
        var zoom = Mathf.Clamp(encuadre.Zoom, NavegacionMinimapaHud.ZoomMinimo, NavegacionMinimapaHud.ZoomMaximo);
        var escala = ajuste * zoom;
        Vector2 tamanoVisual = mapa * escala;
        // A scaled map that fits (with 0.01 slack for float error) is centred. Otherwise the
        // clamped `Centro`, in map units, is placed at the destination centre. Example:
        // destination (0,0,200,200), scale 4, 100×100 map and Centro (10,10) give visual size 400,
        // so origen = (100,100) − (40,40) = (60,60).
        Vector2 origen = tamanoVisual.X <= destino.Size.X + 0.01f && tamanoVisual.Y <= destino.Size.Y + 0.01f
            ? destino.Position + (destino.Size - tamanoVisual) / 2f
            : destino.GetCenter() - new Vector2(
                Mathf.Clamp(encuadre.Centro.X, 0f, mapa.X),
                Mathf.Clamp(encuadre.Centro.Y, 0f, mapa.Y)) * escala;
        var visual = new Rect2(origen, tamanoVisual);
        // Clips the scaled map to the destination. Continuing the example, the visible area is
        // (60,60) to (200,200).
        var izquierda = MathF.Max(visual.Position.X, destino.Position.X);
        var arriba = MathF.Max(visual.Position.Y, destino.Position.Y);
        var derecha = MathF.Min(visual.End.X, destino.End.X);
        var abajo = MathF.Min(visual.End.Y, destino.End.Y);
        if (derecha <= izquierda || abajo <= arriba)
            return new TrazadoMinimapaHud(destino, default, default, default);
        var area = new Rect2(izquierda, arriba, derecha - izquierda, abajo - arriba);
        // Converts the clipped area back into map units for the texture region, which relies on
        // the minimap texture having one pixel per map unit. In the example, the offset is (0,0)
        // and the size is 140/4 = 35.
        var fuente = new Rect2((area.Position - visual.Position) / escala, area.Size / escala);
        // Places the marker at the centre of the player's tile (the +0.5), with a side of
        // 1.6×scale clamped to 10–16 px. No marker is produced when that point falls outside the
        // destination.
        Vector2 posicionVentana = visual.Position +
            (encuadre.PosicionJugador + Vector2.One / 2f) * escala;
        var marca = Mathf.Clamp(escala * 1.6f, 10f, 16f);
        var marcaJugador = destino.HasPoint(posicionVentana)
            ? new Rect2(posicionVentana - (Vector2.One * marca) / 2f, Vector2.One * marca)
            : default;
        return new TrazadoMinimapaHud(destino, area, fuente, marcaJugador);
    }

    /// <summary>
    /// The dark background is always recorded. The map texture is recorded only when the minimap is
    /// visible and the destination has area, and its trace text holds the map generation number in
    /// invariant culture.
    /// </summary>
    private static void DibujarMinimapa(List<TrazoHud> trazos, EstadoHud estado, DisposicionHud disposicion)
    {
        TrazadoMinimapaHud trazado = CalcularMinimapa(disposicion, estado.EncuadreMinimapa);
        trazos.Add(new TrazoHud(TipoTrazoHud.FondoOpaco, RegionFondoMinimapa(disposicion), new Color(0.02f, 0.027f, 0.025f, 1f)));
        if (estado.EncuadreMinimapa.Visible && trazado.Destino.Size.X > 0f && trazado.Destino.Size.Y > 0f)
        {
            trazos.Add(new TrazoHud(
                TipoTrazoHud.Minimapa,
                trazado.Destino,
                Colors.White,
                estado.EncuadreMinimapa.GeneracionMapa.ToString(CultureInfo.InvariantCulture),
                Textura: estado.Minimapa,
                Fuente: trazado.Fuente));
            if (trazado.MarcaJugador.Size.X > 0f)
                trazos.Add(new TrazoHud(TipoTrazoHud.MarcaJugador, trazado.MarcaJugador, new Color(1f, 0.88f, 0.22f, 1f)));
        }
        // Control buttons are recorded even when the map is hidden, with the action name as trace
        // text for `DibujarControlMinimapa`.
        for (var i = 0; i < disposicion.ControlesMinimapa.Count && i < ControlesMapa.Length; i++)
        {
            var zona = disposicion.ControlesMinimapa[i];
            trazos.Add(new TrazoHud(TipoTrazoHud.ControlMinimapa, zona, BronceControl, ControlesMapa[i].ToString()));
        }
    }

    /// <summary>
    /// Scales the equipment panel from a 220-px native width. `E` rounds to the nearest pixel via
    /// floor(x+0.5). Example: a width of 440 gives escala 2, sangria 12 and an inner width of 416;
    /// the height of 0 is left to `PanelEquipo.Calcular`.
    /// </summary>
    internal static PanelEquipo.Trazado TrazadoEquipo(DisposicionHud disposicion)
    {
        ArgumentNullException.ThrowIfNull(disposicion);
        var equipoInventario = disposicion.EquipoInventario;
        var escala = equipoInventario.Size.X / 220f;
        float E(float valor) => MathF.Floor(valor * escala + 0.5f);
        var sangria = E(6);
        return PanelEquipo.Calcular(new Rect2(
            equipoInventario.Position + new Vector2(sangria, sangria),
            new Vector2(equipoInventario.Size.X - 2 * sangria, 0)), escala);
    }

    /// <summary>
    /// Shrinks a slot by its frame, which is 5/32 of the smaller side. A 64×48 box loses 7.5 px on
    /// each side and becomes 49×33.
    /// </summary>
    internal static Rect2 InteriorRanura(Rect2 caja)
    {
        var marco = MathF.Min(caja.Size.X, caja.Size.Y) * 5f / 32f;
        return caja.Grow(-marco);
    }

    /// <summary>
    /// Native rectangles of the health, stamina and experience bars inside the 247×81 status art.
    /// </summary>
    private static void DibujarBarras(List<TrazoHud> trazos, EstadoHud estado, DisposicionHud disposicion)
    {
        Barra(trazos, disposicion, new Rect2(78, 25, 153, 13), estado.Vida.Fraccion);
        Barra(trazos, disposicion, new Rect2(81, 45, 151, 12), estado.Vigor.Fraccion);
        Barra(trazos, disposicion, new Rect2(78, 63, 154, 9), estado.Experiencia.Fraccion);
    }

    /// <summary>
    /// Records the opaque fill and the full empty trough first, then the filled portion. The
    /// fraction is clamped to 0–1 and crops the source and destination widths equally, so the art
    /// is cut rather than squashed. Example: 0.5 on the 153-px source uses 76.5 source px and half
    /// the on-screen width. A fraction of 0 leaves only the trough.
    /// </summary>
    private static void Barra(List<TrazoHud> trazos, DisposicionHud disposicion,
        Rect2 fuenteCompleta, float fraccion)
    {
        var trozoCompleto = Dentro(disposicion.Estado, fuenteCompleta, 247f, 81f);
        trazos.Add(new TrazoHud(TipoTrazoHud.FondoOpaco, trozoCompleto, FondoRanura));
        trazos.Add(new TrazoHud(TipoTrazoHud.CubetaEstado, trozoCompleto, Colors.White, Fuente: FuenteCubetaVacia));
        var fraccionValida = Mathf.Clamp(fraccion, 0f, 1f);
        if (fraccionValida <= 0f)
            return;

        var fuente = new Rect2(fuenteCompleta.Position, new Vector2(fuenteCompleta.Size.X * fraccionValida, fuenteCompleta.Size.Y));
        var trozo = new Rect2(trozoCompleto.Position, new Vector2(trozoCompleto.Size.X * fraccionValida, trozoCompleto.Size.Y));
        trazos.Add(new TrazoHud(TipoTrazoHud.BarraEstado, trozo, Colors.White, Fuente: fuente));
    }

    /// <summary>
    /// Draws the equipment frame and border, then each slot with an ornamented frame. A worn piece
    /// gets an icon; otherwise a silhouette of the slot kind is drawn, brighter when `Existe` is
    /// set.
    /// </summary>
    private static void DibujarEquipo(List<TrazoHud> trazos, EstadoHud estado, DisposicionHud disposicion)
    {
        var trazado = TrazadoEquipo(disposicion);
        trazos.Add(new TrazoHud(TipoTrazoHud.FondoOpaco, trazado.Marco, new Color(0.055f, 0.049f, 0.04f, 1f)));
        trazos.Add(new TrazoHud(TipoTrazoHud.Borde, trazado.Marco, new Color(0.28f, 0.25f, 0.18f, 1f)));
        foreach (var hueco in trazado.Huecos)
        {
            EnmarcarRanura(trazos, hueco.Caja, true);
            CasillaHud pieza = CasillaHud.Nada;
            // A slot with no `Ranura` skips the lookup, keeps `CasillaHud.Nada` and shows a
            // silhouette.
            if (hueco.Ranura is { } ranura)
                estado.Equipado.TryGetValue(ranura, out pieza);
            if (pieza.Vacia)
            {
                trazos.Add(new TrazoHud(
                    TipoTrazoHud.Silueta,
                    InteriorRanura(hueco.Caja),
                    hueco.Existe ? new Color(0.52f, 0.56f, 0.64f, 0.30f) : new Color(0.40f, 0.42f, 0.48f, 0.16f),
                    Hueco: hueco.Que));
            }
            else
            {
                AnadirIcono(trazos, hueco.Caja, pieza, true);
            }
        }
    }

    /// <summary>
    /// The maximum window area is filled with the slot colour first, and the current window is
    /// drawn over it. That way any space the window does not cover still reads as opaque
    /// background.
    /// </summary>
    private static void DibujarVentanaContenedor(List<TrazoHud> trazos, EstadoHud estado, DisposicionHud disposicion)
    {
        var ventana = disposicion.VentanaContenedor;
        trazos.Add(new TrazoHud(TipoTrazoHud.FondoOpaco, disposicion.VentanaContenedorMaxima, FondoRanura));
        trazos.Add(new TrazoHud(TipoTrazoHud.FondoOpaco, ventana, new Color(0.055f, 0.049f, 0.04f, 0.98f)));
        trazos.Add(new TrazoHud(TipoTrazoHud.Borde, ventana, new Color(0.55f, 0.48f, 0.3f, 1f)));
        trazos.Add(new TrazoHud(TipoTrazoHud.FondoOpaco, disposicion.CabeceraContenedor, new Color(0.09f, 0.075f, 0.045f, 1f)));
        trazos.Add(new TrazoHud(TipoTrazoHud.Divisor, disposicion.CabeceraContenedor, Colors.White));
        trazos.Add(new TrazoHud(TipoTrazoHud.FondoOpaco, disposicion.TiradorContenedor, new Color(0.24f, 0.2f, 0.13f, 1f)));
        trazos.Add(new TrazoHud(TipoTrazoHud.Borde, disposicion.TiradorContenedor, new Color(0.45f, 0.38f, 0.22f, 1f)));
    }

    /// <summary>
    /// Draws nothing for an empty box list. Otherwise it fills the union of all boxes, then frames
    /// every box, and adds icons only where contents exist; boxes past the end of `contenido` stay
    /// empty.
    /// </summary>
    private static void DibujarCasillas(List<TrazoHud> trazos, IReadOnlyList<CasillaHud> contenido,
        IReadOnlyList<Rect2> cajas, bool ornamentada = false)
    {
        if (cajas.Count == 0)
            return;

        trazos.Add(new TrazoHud(TipoTrazoHud.FondoOpaco, RegionContenido(cajas), FondoRanura));
        for (var i = 0; i < cajas.Count; i++)
        {
            var caja = cajas[i];
            EnmarcarRanura(trazos, caja, ornamentada);
            var casilla = i < contenido.Count ? contenido[i] : CasillaHud.Nada;
            if (!casilla.Vacia)
                AnadirIcono(trazos, caja, casilla, ornamentada);
        }
    }

    /// <summary>
    /// The frame kind picks which theme call `Ejecutar` makes: ornamented slot or hotbar slot.
    /// </summary>
    private static void EnmarcarRanura(List<TrazoHud> trazos, Rect2 caja, bool ornamentada)
    {
        trazos.Add(new TrazoHud(TipoTrazoHud.FondoOpaco, caja, FondoRanura));
        trazos.Add(new TrazoHud(ornamentada ? TipoTrazoHud.Ranura : TipoTrazoHud.RanuraHotbar, caja, Colors.White));
    }

    /// <summary>
    /// The icon sits 1 px inside the slot interior; ornamented slots use `InteriorRanura`, and
    /// plain ones use the whole box. A count is drawn only above 1, at 25% of the box height with a
    /// minimum of 8 (a 48-px box gives 12). A black copy offset by 1 px is drawn before the light
    /// text as a shadow.
    /// </summary>
    private static void AnadirIcono(List<TrazoHud> trazos, Rect2 caja, CasillaHud casilla, bool ornamentada = false)
    {
        var interior = ornamentada ? InteriorRanura(caja) : caja;
        trazos.Add(new TrazoHud(TipoTrazoHud.Icono, interior.Grow(-1f), Colors.White, casilla.ObjetoId,
            EsObjeto: ornamentada));
        if (casilla.Cantidad <= 1)
            return;
        var texto = casilla.Cantidad.ToString(CultureInfo.InvariantCulture);
        var tamano = Math.Max(8, Mathf.RoundToInt(caja.Size.Y * 0.25f));
        var zona = new Rect2(interior.Position + new Vector2(2, interior.Size.Y - tamano - 2), new Vector2(interior.Size.X - 4, tamano + 2));
        trazos.Add(new TrazoHud(TipoTrazoHud.Texto, new Rect2(zona.Position + Vector2.One, zona.Size),
            new Color(0f, 0f, 0f, 0.9f), texto, tamano, HorizontalAlignment.Right));
        trazos.Add(new TrazoHud(TipoTrazoHud.Texto, zona, TextoClaro, texto, tamano, HorizontalAlignment.Right));
    }

    /// <summary>
    /// Maps a rectangle from native art coordinates into `destino`, scaling each axis on its own.
    /// Example: a 494×162 status rectangle doubles the bar (78,25,153,13) to (156,50,306,26),
    /// offset by the rectangle's position.
    /// </summary>
    private static Rect2 Dentro(Rect2 destino, Rect2 nativo, float anchoNativo, float altoNativo)
    {
        var factor = new Vector2(destino.Size.X / anchoNativo, destino.Size.Y / altoNativo);
        return new Rect2(destino.Position + new Vector2(nativo.Position.X * factor.X, nativo.Position.Y * factor.Y),
            new Vector2(nativo.Size.X * factor.X, nativo.Size.Y * factor.Y));
    }

    /// <summary>
    /// Replays traces in list order with the fallback font. Any `TipoTrazoHud` without a case here
    /// throws, so a new trace kind needs a branch.
    /// </summary>
    private static void Ejecutar(CanvasItem lienzo, IReadOnlyList<TrazoHud> trazos)
    {
        Font fuente = ThemeDB.FallbackFont;
        foreach (var trazo in trazos)
        {
            switch (trazo.Tipo)
            {
                case TipoTrazoHud.FondoOpaco:
                    lienzo.DrawRect(trazo.Zona, trazo.Tinte);
                    break;
                case TipoTrazoHud.Borde:
                    lienzo.DrawRect(trazo.Zona, trazo.Tinte, false, 1f);
                    break;
                case TipoTrazoHud.Texto:
                    // The text baseline sits 1 px above the bottom of the zone, and the zone width
                    // lets right alignment push the count against the slot edge.
                    lienzo.DrawString(fuente, new Vector2(trazo.Zona.Position.X, trazo.Zona.End.Y - 1f), trazo.Contenido,
                        trazo.Alineacion, trazo.Zona.Size.X, trazo.TamanoTexto, trazo.Tinte);
                    break;
                case TipoTrazoHud.Icono:
                    DibujarIcono(lienzo, trazo);
                    break;
                case TipoTrazoHud.Silueta:
                    SiluetaRanura.Dibujar(lienzo, trazo.Zona, trazo.Hueco, trazo.Tinte);
                    break;
                case TipoTrazoHud.Minimapa:
                    if (trazo.Textura is not null)
                        lienzo.DrawTextureRectRegion(trazo.Textura, trazo.Zona, trazo.Fuente);
                    break;
                case TipoTrazoHud.MarcaJugador:
                    DibujarMarcaJugador(lienzo, trazo);
                    break;
                case TipoTrazoHud.BarraEstado:
                    (_tema ??= TemaOrnamentado.Cargar(true)).DibujarRegionEstado(lienzo, trazo.Zona, trazo.Fuente);
                    break;
                case TipoTrazoHud.CubetaEstado:
                    (_tema ??= TemaOrnamentado.Cargar(true)).DibujarRegionEstado(lienzo, trazo.Zona, trazo.Fuente);
                    break;
                case TipoTrazoHud.ControlMinimapa:
                    DibujarControlMinimapa(lienzo, trazo);
                    break;
                case TipoTrazoHud.Ranura:
                    (_tema ??= TemaOrnamentado.Cargar(true)).DibujarRanura(lienzo, trazo.Zona, FondoRanura);
                    break;
                case TipoTrazoHud.RanuraHotbar:
                    (_tema ??= TemaOrnamentado.Cargar(true)).DibujarRanuraHotbar(lienzo, trazo.Zona);
                    break;
                case TipoTrazoHud.Divisor:
                    (_tema ??= TemaOrnamentado.Cargar(true)).DibujarDivisor(lienzo, trazo.Zona);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(trazo.Tipo), trazo.Tipo, null);
            }
        }
    }

    /// <summary>
    /// Looks up the texture by the trace text (the object id) and draws nothing when the bank
    /// returns none. Object icons in ornamented slots go through `DibujoIconoObjeto`, and the rest
    /// are stretched plainly.
    /// </summary>
    private static void DibujarIcono(CanvasItem lienzo, TrazoHud trazo)
    {
        _iconos ??= new BancoDeIconos();
        if (_iconos.De(trazo.Contenido) is { } textura)
        {
            if (trazo.EsObjeto)
                DibujoIconoObjeto.Dibujar(lienzo, textura, trazo.Zona, Colors.White, false);
            else lienzo.DrawTextureRect(textura, trazo.Zona, false);
        }
    }

    /// <summary>
    /// Draws a dark rhombus, a tinted rhombus 2 px smaller (radius at least 1) and a white dot at
    /// 24% of the radius (at least 1.5 px).
    /// </summary>
    private static void DibujarMarcaJugador(CanvasItem lienzo, TrazoHud trazo)
    {
        var centro = trazo.Zona.GetCenter();
        Vector2[] Rombo(float radio) => new[]
        {
            centro + new Vector2(0f, -radio), centro + new Vector2(radio, 0f),
            centro + new Vector2(0f, radio), centro + new Vector2(-radio, 0f)
        };
        var radioExterior = MathF.Min(trazo.Zona.Size.X, trazo.Zona.Size.Y) / 2f;
        lienzo.DrawColoredPolygon(Rombo(radioExterior), new Color(0.02f, 0.025f, 0.03f, 1f));
        lienzo.DrawColoredPolygon(Rombo(MathF.Max(1f, radioExterior - 2f)), trazo.Tinte);
        lienzo.DrawCircle(centro, MathF.Max(1.5f, radioExterior * 0.24f), Colors.White);
    }

    /// <summary>
    /// The action is parsed back from the trace text, and a failed parse draws nothing. Sizes use
    /// one unit per 1/40 of the smaller side, so a 40-px button gives radius 9 and stroke 2.5
    /// (never below 2). Each line is drawn twice: a shadow 2 px wider, then the light stroke.
    /// </summary>
    private static void DibujarControlMinimapa(CanvasItem lienzo, TrazoHud trazo)
    {
        if (!Enum.TryParse<TipoAccionHud>(trazo.Contenido, out var accion))
            return;
        var caja = trazo.Zona;
        var centro = caja.GetCenter();
        var unidad = MathF.Min(caja.Size.X, caja.Size.Y) / 40f;
        var radio = 9f * unidad;
        var grosor = MathF.Max(2f, 2.5f * unidad);
        var sombra = new Color(0.02f, 0.025f, 0.03f, 1f);
        var luz = trazo.Tinte;

        void Linea(Vector2 desde, Vector2 hasta)
        {
            lienzo.DrawLine(desde, hasta, sombra, grosor + 2f, true);
            lienzo.DrawLine(desde, hasta, luz, grosor, true);
        }

        (_tema ??= TemaOrnamentado.Cargar(true)).DibujarBotonCircular(lienzo, caja);
        // Zoom-in draws a plus and zoom-out a minus. Centre draws nested rings with a dot, and
        // toggle draws a framed rectangle split into three columns. Other parsed actions get only
        // the round button face.
        switch (accion)
        {
            case TipoAccionHud.MinimapaAcercar:
                Linea(centro + new Vector2(-radio, 0f), centro + new Vector2(radio, 0f));
                Linea(centro + new Vector2(0f, -radio), centro + new Vector2(0f, radio));
                break;
            case TipoAccionHud.MinimapaAlejar:
                Linea(centro + new Vector2(-radio, 0f), centro + new Vector2(radio, 0f));
                break;
            case TipoAccionHud.MinimapaCentrar:
                lienzo.DrawCircle(centro, radio, sombra);
                lienzo.DrawCircle(centro, MathF.Max(1f, radio - grosor), luz);
                lienzo.DrawCircle(centro, MathF.Max(1f, radio - grosor * 2f), FondoRanura);
                lienzo.DrawCircle(centro, MathF.Max(1.5f, grosor), luz);
                break;
            case TipoAccionHud.MinimapaAlternar:
                var iconoOrigen = centro - new Vector2(radio, radio * 0.7f);
                var iconoTamano = new Vector2(radio * 2f, radio * 1.4f);
                lienzo.DrawRect(new Rect2(iconoOrigen, iconoTamano), sombra, false, grosor + 2f);
                lienzo.DrawRect(new Rect2(iconoOrigen, iconoTamano), luz, false, grosor);
                Linea(new Vector2(iconoOrigen.X + iconoTamano.X * 0.34f, iconoOrigen.Y),
                    new Vector2(iconoOrigen.X + iconoTamano.X * 0.34f, iconoOrigen.Y + iconoTamano.Y));
                Linea(new Vector2(iconoOrigen.X + iconoTamano.X * 0.67f, iconoOrigen.Y),
                    new Vector2(iconoOrigen.X + iconoTamano.X * 0.67f, iconoOrigen.Y + iconoTamano.Y));
                break;
        }
    }
}
