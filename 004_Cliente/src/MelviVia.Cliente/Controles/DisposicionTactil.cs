/*
 * Pure layout rules for the touch interface, all in logical pixels. MedirViewportLogico turns a
 * physical screen size into a logical viewport, and the other measuring methods place elements
 * inside that viewport. Those elements are the corner controls, the bag panel with its equipment
 * and inventory columns, the top-right tray, a grid dropdown menu and equipment slots scaled from
 * a 264×429 reference frame. Sujetar keeps dragged controls on screen, and the small predicates
 * decide what is visible. No state is shared, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using MelviVia.Reglas.Mundo;
using MelviVia.Reglas.Objetos;

namespace MelviVia.Cliente.Controles;
/// <summary>
/// Ranura is null for the amulet, backpack and ring slots, which have no matching equipment slot.
/// </summary>
internal readonly record struct HuecoEquipoTactilMapeado(HuecoEquipoTactil Que, CajaTactil Caja, RanuraEquipo? Ranura);
internal sealed record PlanoEquipoTactil(CajaTactil Marco, IReadOnlyList<HuecoEquipoTactilMapeado> Huecos);
/// <summary>Reglas puras de la interfaz táctil en píxeles lógicos.</summary>
internal static class DisposicionTactil
{
    internal const int VersionDisposicionActual = 4;
    internal const float LadoCortoMinimoLogico = 540f;
    internal const float AltoMinimoBotonMenu = 48f;
    internal const float AnchoMinimoBotonMenu = 120f;
    /// <summary>
    /// A saved layout is kept only when its version equals the current one (4); any other version,
    /// older or newer, falls back to the default.
    /// </summary>
    internal static EstadoControlTactil MigrarControl(int versionGuardada, EstadoControlTactil predeterminado, EstadoControlTactil guardado) => versionGuardada == VersionDisposicionActual ? guardado : predeterminado;
    /// <summary>
    /// The scale is the smaller of density ratio and short-side/540, never below 1, so small
    /// screens are not enlarged. Example: 1080×2400 at 480 dpi gives min(3, 2) = 2, so the logical
    /// size is 540×1200.
    /// </summary>
    internal static TamanoTactil MedirViewportLogico(TamanoTactil pixelesFisicos, float dpi, float dpiReferencia = 160f)
    {
        // The negated comparisons also reject NaN sizes.
        if (!(pixelesFisicos.Ancho > 0f) || !(pixelesFisicos.Alto > 0f)) throw new ArgumentOutOfRangeException(nameof(pixelesFisicos));
        if (dpiReferencia <= 0f || !float.IsFinite(dpiReferencia)) throw new ArgumentOutOfRangeException(nameof(dpiReferencia));
        // A missing, zero or non-finite dpi counts as the reference, which makes the density ratio
        // 1.
        float seguro = dpi > 0f && float.IsFinite(dpi) ? dpi : dpiReferencia;
        float corto = Math.Min(pixelesFisicos.Ancho, pixelesFisicos.Alto);
        float escala = Math.Max(1f, Math.Min(seguro / dpiReferencia, corto / LadoCortoMinimoLogico));
        return new TamanoTactil(Math.Max(1f, MathF.Round(pixelesFisicos.Ancho / escala)), Math.Max(1f, MathF.Round(pixelesFisicos.Alto / escala)));
    }
    /// <summary>
    /// The joystick sits 40 from the left with its bottom 56 above the screen bottom. Skill, target
    /// and bag buttons are right-aligned 40 from the right edge and stack upward from 16 above the
    /// bottom with 8 between them. Example: a 1200-high viewport and an 80-high skill button give
    /// habilidadY 1104.
    /// </summary>
    internal static PlanoControlesTactil MedirControles(TamanoTactil viewport, TamanoTactil joystick, TamanoTactil habilidad, TamanoTactil objetivo, TamanoTactil bolsa)
    {
        if (!(viewport.Ancho > 0f) || !(viewport.Alto > 0f)) throw new ArgumentOutOfRangeException(nameof(viewport));
        float derecha = viewport.Ancho - 40f;
        float habilidadY = viewport.Alto - 16f - habilidad.Alto;
        float objetivoY = habilidadY - 8f - objetivo.Alto;
        float bolsaY = objetivoY - 8f - bolsa.Alto;
        return new(new(40f, viewport.Alto - 56f - joystick.Alto), new(derecha - habilidad.Ancho, habilidadY), new(derecha - objetivo.Ancho, objetivoY), new(derecha - bolsa.Ancho, bolsaY));
    }
    internal static PlanoBolsaTactil MedirBolsa(TamanoTactil viewport)
    {
        if (!(viewport.Ancho > 0f) || !(viewport.Alto > 0f)) throw new ArgumentOutOfRangeException(nameof(viewport));
        // The panel starts at (12, 84) and leaves 168 free on the right and 56 at the bottom.
        CajaTactil panel = new(12f, 84f, viewport.Ancho - 12f - 168f, viewport.Alto - 84f - 56f);
        // A width of 196 is exactly the 160 equipment column plus three 12 gaps, so at or below it
        // the inventory would get no width. Example: 540×1200 gives a 360×1060 panel, a 160-wide
        // equipment column at x 24 and an inventory of width 164 at x 196.
        if (panel.Ancho <= 196f || panel.Alto <= 24f) return MedirBolsaCompacta(viewport);
        float alto = panel.Alto - 24f;
        CajaTactil equipo = new(panel.X + 12f, panel.Y + 12f, 160f, alto);
        CajaTactil inventario = new(equipo.Derecha + 12f, equipo.Y, panel.Derecha - 12f - equipo.Derecha - 12f, alto);
        return new(panel, equipo, inventario);
    }

    /// <summary>
    /// Used for small viewports. The panel fills the screen minus a margin of at most 8, and
    /// equipment takes 38% of the column width. Example: 300×200 gives a 284×184 panel, padding 8,
    /// separator 8, equipment 98.8 and inventory 161.2, both 168 high.
    /// </summary>
    private static PlanoBolsaTactil MedirBolsaCompacta(TamanoTactil viewport)
    {
        float margen = Math.Min(8f, Math.Min(viewport.Ancho, viewport.Alto) / 2f);
        float anchoPanel = Math.Max(1f, viewport.Ancho - margen * 2f);
        float altoPanel = Math.Max(1f, viewport.Alto - margen * 2f);
        CajaTactil panel = new(Math.Max(0f, (viewport.Ancho - anchoPanel) / 2f), Math.Max(0f, (viewport.Alto - altoPanel) / 2f), anchoPanel, altoPanel);
        float relleno = Math.Min(8f, Math.Min(panel.Ancho, panel.Alto) / 4f);
        float anchoDescontando = Math.Max(1f, panel.Ancho - relleno * 2f);
        float altoDescontando = Math.Max(1f, panel.Alto - relleno * 2f);
        float separador = Math.Min(8f, anchoDescontando / 20f);
        float anchoColumnas = Math.Max(1f, anchoDescontando - separador);
        // The bounds keep at least 1 for each column whenever the available width allows it.
        float anchoVigentes = Math.Clamp(anchoColumnas * 0.38f, Math.Min(1f, anchoColumnas), Math.Max(1f, anchoColumnas - 1f));
        CajaTactil equipo = new(panel.X + relleno, panel.Y + relleno, anchoVigentes, altoDescontando);
        CajaTactil inventario = new(equipo.Derecha + separador, equipo.Y, Math.Max(1f, anchoColumnas - anchoVigentes), altoDescontando);
        return new(panel, equipo, inventario);
    }

    /// <summary>
    /// Performs a half-open hit test against the same panel MedirBolsa returns, so it also throws
    /// for a non-positive viewport.
    /// </summary>
    internal static bool PuntoEnPanelBolsa(float viewportAncho, float viewportAlto, float puntoX, float puntoY)
    {
        CajaTactil panel = MedirBolsa(new(viewportAncho, viewportAlto)).Panel;
        return puntoX >= panel.X && puntoX < panel.Derecha && puntoY >= panel.Y && puntoY < panel.Abajo;
    }
    internal static CajaTactil MedirMarcoEquipo(CajaTactil disponible)
    {
        if (!(disponible.Ancho > 0f) || !(disponible.Alto > 0f)) throw new ArgumentOutOfRangeException(nameof(disponible));
        // Fits the 264×429 reference frame while keeping its aspect and never enlarging it.
        // Example: 160×300 gives scale 0.606 and a 160×260 frame.
        float escala = Math.Min(1f, Math.Min(disponible.Ancho / 264f, disponible.Alto / 429f));
        float anchoMarco = MathF.Round(264f * escala), altoMarco = MathF.Round(429f * escala);
        // The frame is centred horizontally, aligned to the top and rounded to whole pixels.
        return new(MathF.Round(disponible.X + (disponible.Ancho - anchoMarco) / 2f), MathF.Round(disponible.Y), anchoMarco, altoMarco);
    }
    /// <summary>
    /// An open bag hides the first three controls, and the last two stay visible either way.
    /// </summary>
    internal static VisibilidadControlesTactil VisibilidadConBolsa(bool abierta) => new(!abierta, !abierta, !abierta, true, true);
    internal static bool MostrarAyudaPermanente(bool tactil) => false;
    /// <summary>
    /// Tactics show only when requested and when neither the bag nor another panel is open.
    /// </summary>
    internal static bool MostrarTacticas(bool pedidos, bool bolsaAbierta, bool hayPanelAbierto) => pedidos && !bolsaAbierta && !hayPanelAbierto;
    internal static PuntoTactil Sujetar(PuntoTactil posicion, TamanoTactil viewport, TamanoTactil control, float escala, float margen = 16f)
    {
        if (!(viewport.Ancho > 0f) || !(viewport.Alto > 0f)) throw new ArgumentOutOfRangeException(nameof(viewport));
        if (!(control.Ancho > 0f) || !(control.Alto > 0f)) throw new ArgumentOutOfRangeException(nameof(control));
        if (escala <= 0f || !float.IsFinite(escala)) throw new ArgumentOutOfRangeException(nameof(escala));
        if (margen < 0f || !float.IsFinite(margen)) throw new ArgumentOutOfRangeException(nameof(margen));
        // Scales below 1 give zero growth rather than letting the control move past the margin.
        float crecimientoX = Math.Max(0f, (control.Ancho * escala - control.Ancho) / 2f);
        float crecimientoY = Math.Max(0f, (control.Alto * escala - control.Alto) / 2f);
        float minX = margen + crecimientoX, minY = margen + crecimientoY;
        // When the viewport is too small, max collapses to min and the control is pinned there.
        float maxX = Math.Max(minX, viewport.Ancho - margen - control.Ancho - crecimientoX);
        float maxY = Math.Max(minY, viewport.Alto - margen - control.Alto - crecimientoY);
        return new(Math.Clamp(posicion.X, minX, maxX), Math.Clamp(posicion.Y, minY, maxY));
    }
    internal static PlanoBandejaTactil MedirBandeja(TamanoTactil viewport, float margen = 16f)
    {
        if (!(viewport.Ancho > 0f) || !(viewport.Alto > 0f)) throw new ArgumentOutOfRangeException(nameof(viewport));
        // The tray is 110×61 and anchored top-right. Its two 48×49 buttons sit side by side, inset
        // 13 from the left and 6 from the top. x never goes left of the margin.
        const float ancho = 2f * AltoMinimoBotonMenu + 14f, alto = AltoMinimoBotonMenu + 13f;
        float derecha = viewport.Ancho - margen, x = Math.Max(margen, derecha - ancho), y = margen;
        BotonBandejaTactil[] botones = [new(AccesoTactil.Amigos, new(x + 13f, y + 6f, AltoMinimoBotonMenu, alto - 12f)), new(AccesoTactil.Ajustes, new(x + 13f + AltoMinimoBotonMenu, y + 6f, AltoMinimoBotonMenu, alto - 12f))];
        return new(new(x, y, ancho, alto), botones);
    }
    internal static PlanoMenuTactil MedirMenuDesplegable(TamanoTactil viewport, int cantidad, float margen = 16f)
    {
        if (!(viewport.Ancho > 0f) || !(viewport.Alto > 0f)) throw new ArgumentOutOfRangeException(nameof(viewport));
        if (cantidad <= 0) throw new ArgumentOutOfRangeException(nameof(cantidad));
        // These helpers count 12 of padding per side and 8 between cells, and filas rounds up.
        float alto(int filas, float celda) => 24f + filas * celda + (filas - 1) * 8f;
        float ancho(int columnas, float celda) => 24f + columnas * celda + (columnas - 1) * 8f;
        int filas(int total, int columnas) => (total + columnas - 1) / columnas;
        float anchoDisponible = Math.Max(1f, viewport.Ancho - margen * 2f);
        float altoDisponible = Math.Max(1f, viewport.Alto - 84f - margen);
        int columnasActuales = Math.Min(3, cantidad);
        while (columnasActuales < cantidad && alto(filas(cantidad, columnasActuales), AltoMinimoBotonMenu) > altoDisponible && ancho(columnasActuales + 1, AnchoMinimoBotonMenu) <= anchoDisponible) columnasActuales++;
        int filasActuales = filas(cantidad, columnasActuales);
        float celdaAncho = Math.Clamp((anchoDisponible - 24f - (columnasActuales - 1) * 8f) / columnasActuales, 1f, 176f);
        float celdaAlto = Math.Clamp((altoDisponible - 24f - (filasActuales - 1) * 8f) / filasActuales, 1f, 64f);
        celdaAncho = MathF.Floor(celdaAncho);
        celdaAlto = MathF.Floor(celdaAlto);
        float anchoMarco = ancho(columnasActuales, celdaAncho), altoMarco = alto(filasActuales, celdaAlto);
        CajaTactil marco = new(Math.Max(margen, viewport.Ancho - margen - anchoMarco), viewport.Alto - margen - altoMarco >= 84f ? 84f : margen, anchoMarco, altoMarco);
        var opciones = new CajaTactil[cantidad];
        for (int i = 0; i < cantidad; i++) opciones[i] = new(marco.X + 12f + (i % columnasActuales) * (celdaAncho + 8f), marco.Y + 12f + (i / columnasActuales) * (celdaAlto + 8f), celdaAncho, celdaAlto);
        return new(marco, opciones);
    }
    /// <summary>
    /// Only the signs of the deltas matter, and y grows downward, so (5, -1) is Noreste. The same
    /// cell returns null.
    /// </summary>
    internal static Direccion? DireccionHacia(int origenX, int origenY, int destinoX, int destinoY) => (Math.Sign(destinoX - origenX), Math.Sign(destinoY - origenY)) switch
    {
        (0, -1) => Direccion.Norte, (1, -1) => Direccion.Noreste, (1, 0) => Direccion.Este, (1, 1) => Direccion.Sureste, (0, 1) => Direccion.Sur, (-1, 1) => Direccion.Suroeste, (-1, 0) => Direccion.Oeste, (-1, -1) => Direccion.Noroeste, _ => null
    };
    internal static PlanoEquipoTactil MedirEquipo(CajaTactil destino)
    {
        if (!(destino.Ancho > 0f) || !(destino.Alto > 0f)) throw new ArgumentOutOfRangeException(nameof(destino));
        // X and Y scale independently, so unlike MedirMarcoEquipo the reference layout is
        // stretched to fill destino exactly.
        float escalaX = destino.Ancho / 264f, escalaY = destino.Alto / 429f;
        CajaTactil Proyectar(float x, float y, float ancho, float alto) => new(destino.X + x * escalaX, destino.Y + y * escalaY, ancho * escalaX, alto * escalaY);
        HuecoEquipoTactilMapeado[] huecos =
        [
            new(HuecoEquipoTactil.Amuleto, Proyectar(25f, 64f, 56f, 58f), null), new(HuecoEquipoTactil.Casco, Proyectar(93f, 22f, 74f, 80f), RanuraEquipo.Casco), new(HuecoEquipoTactil.Escudo, Proyectar(22f, 141f, 70f, 105f), RanuraEquipo.Escudo),
            new(HuecoEquipoTactil.Armadura, Proyectar(95f, 119f, 74f, 96f), RanuraEquipo.Armadura), new(HuecoEquipoTactil.Arma, Proyectar(179f, 141f, 76f, 105f), RanuraEquipo.Arma), new(HuecoEquipoTactil.Piernas, Proyectar(96f, 230f, 71f, 83f), RanuraEquipo.Pantalones),
            new(HuecoEquipoTactil.Mochila, Proyectar(181f, 263f, 70f, 67f), null), new(HuecoEquipoTactil.Botas, Proyectar(96f, 325f, 71f, 80f), RanuraEquipo.Botas), new(HuecoEquipoTactil.Anillo, Proyectar(182f, 341f, 70f, 64f), null),
        ];
        return new(destino, huecos);
    }
}
