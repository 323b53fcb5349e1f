/*
 * Hosts one surface per panel type inside a full-screen control and keeps at most one of them
 * visible. Configurar must run exactly once, with a panel for every enum value. It hooks each
 * panel's close request, adds the surfaces as children and then lays them out. Disponer places
 * each surface in the rectangle ZonaPara computes, checks the result and runs again on every
 * resize. Each frame, _Process hides the whole control unless the layout is valid and the host
 * callback allows showing. Failures while laying out or opening go through EjecutarProtegido,
 * which closes everything, hides the control and logs each distinct error once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>Contenedor único de los paneles del HUD y su estado de apertura.</summary>
public partial class PanelesHud : Control
{
    private readonly Dictionary<TipoPanelHud, (Control Superficie, IPanelHud Panel)> _paneles = new();
    /// <summary>
    /// Returns false until Configurar replaces it, so nothing can show before configuration.
    /// </summary>
    private Func<bool> _puedenMostrarse = static () => false;
    /// <summary>
    /// Null means no panel is open; HayPanelAbierto also requires the container itself to be
    /// visible.
    /// </summary>
    private TipoPanelHud? _abierto;
    private bool _configurado;
    /// <summary>
    /// True only while Configurar adds the surfaces; AlRedimensionar skips layout while it is set.
    /// </summary>
    private bool _construyendo;
    private bool _operativa;
    private bool _tactil;
    private bool _maqueta;
    /// <summary>
    /// Set by a successful Disponer and cleared on zero size or any protected failure; _Process and
    /// Abrir need it to show anything.
    /// </summary>
    private bool _disposicionValida;
    /// <summary>
    /// Last logged failure text, so a failure that repeats every frame prints once. A successful
    /// layout clears it, so a later recurrence is logged again.
    /// </summary>
    private string? _ultimoFallo;

    /// <summary>
    /// Checked before configuration or anything else in Abrir; false raises NoDisponible instead of
    /// opening.
    /// </summary>
    public Func<TipoPanelHud, bool> Disponible { get; set; } = static _ => true;
    public bool HayPanelAbierto => _abierto.HasValue && Visible;
    public event Action<TipoPanelHud>? NoDisponible;

    public void Configurar(Func<bool> puedenMostrarse,
        IReadOnlyDictionary<TipoPanelHud, IPanelHud> paneles, bool tactil = false,
        bool maqueta = false)
    {
        ArgumentNullException.ThrowIfNull(puedenMostrarse);
        ArgumentNullException.ThrowIfNull(paneles);
        if (_configurado)
            throw new InvalidOperationException("Los paneles del HUD ya están configurados.");
        TipoPanelHud[] tipos = Enum.GetValues<TipoPanelHud>();
        // Equal counts plus every defined value present means exactly one panel per type and no
        // stray undefined keys.
        if (paneles.Count != tipos.Length || tipos.Any(tipo => !paneles.ContainsKey(tipo)))
            throw new InvalidOperationException(
                $"Se configuraron {paneles.Count} paneles para {tipos.Length} tipos.");
        _configurado = true;
        _tactil = tactil;
        _maqueta = maqueta;
        _puedenMostrarse = puedenMostrarse;
        // The full-rect container does not consume mouse events itself, so it does not block what
        // lies beneath; its child surfaces still receive input.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _construyendo = true;
        try
        {
            // Every panel is validated and registered before any is added, so a panel that is not
            // a Control aborts before the scene tree changes.
            foreach (TipoPanelHud tipo in tipos)
            {
                IPanelHud panel = paneles[tipo];
                if (panel is not Control superficie)
                    throw new InvalidOperationException(
                        $"El panel {tipo} no es una superficie Control.");
                superficie.Visible = false;
                // A close request from any panel closes whichever panel is open.
                panel.CierreSolicitado += Cerrar;
                _paneles.Add(tipo, (superficie, panel));
            }
            // Children are added in enum order, which also sets their drawing order.
            foreach (TipoPanelHud tipo in tipos)
                AddChild(_paneles[tipo].Superficie, false);
        }
        finally
        {
            _construyendo = false;
        }
        Resized += AlRedimensionar;
        _operativa = true;
        // Size may still be zero here; the layout then stays invalid until a resize gives a
        // positive size.
        EjecutarProtegido("disponer los paneles", Disponer);
    }

    public override void _Process(double delta)
    {
        try
        {
            // El acceso del jugador puede desaparecer por transiciones de mapa o de
            // red: cada frame se revalida y se cierra el formulario asociado.
            bool visible = _operativa && _disposicionValida && _puedenMostrarse();
            // Closing hides the individual surfaces, so they stay hidden when the container
            // reappears.
            if (!visible && _abierto is not null)
                Cerrar();
            Visible = visible;
        }
        catch (Exception excepcion)
        {
            // The container stays hidden and the check is retried next frame.
            Visible = false;
            InformarFallo("actualizar la visibilidad", excepcion);
        }
    }

    /// <summary>Abre un panel y cierra el que estuviera abierto.</summary>
    public void Abrir(TipoPanelHud tipo)
    {
        if (!Disponible(tipo))
        {
            NoDisponible?.Invoke(tipo);
            return;
        }
        // Calls before configuration and unregistered types are ignored silently.
        if (!_operativa || !_paneles.TryGetValue(tipo, out var registro))
            return;
        EjecutarProtegido($"abrir {tipo}", () =>
        {
            _abierto = tipo;
            AplicarVisibilidad();
            // Shows the container right away instead of waiting for the next _Process.
            Visible = _disposicionValida && _puedenMostrarse();
            registro.Panel.AbrirDesdeHud();
            // Deferred so that focus is taken after AbrirDesdeHud and the visibility changes of
            // this frame have been applied.
            Callable.From(() => EnfocarPrimerControl(registro.Superficie))
                .CallDeferred();
        });
    }

    /// <summary>Abre el panel indicado o lo cierra si ya era el abierto.</summary>
    public void Alternar(TipoPanelHud tipo)
    {
        if (_abierto == tipo)
            Cerrar();
        else
            Abrir(tipo);
    }

    public void Cerrar()
    {
        // The panel is not notified; its surface is only hidden.
        _abierto = null;
        AplicarVisibilidad();
    }

    /// <summary>
    /// Recoloca los paneles al cambiar el tamaño, salvo mientras se construyen.
    /// </summary>
    private void AlRedimensionar()
    {
        if (!_construyendo)
            EjecutarProtegido("disponer los paneles", Disponer);
    }

    private void Disponer()
    {
        // The negated comparisons also reject NaN sizes.
        if (!(Size.X > 0f) || !(Size.Y > 0f) || _paneles.Count == 0)
        {
            _disposicionValida = false;
            return;
        }
        foreach ((TipoPanelHud tipo, (Control superficie, _)) in _paneles)
        {
            Rect2 zona = ZonaPara(Size, tipo, _tactil, _maqueta);
            // Top-left anchors make Position and Size plain pixel values inside the container.
            superficie.SetAnchorsPreset(LayoutPreset.TopLeft, false);
            superficie.Position = zona.Position;
            superficie.Size = zona.Size;
            // Las etiquetas con ancho fijo se reestiran para tomar el formulario.
            if (tipo != TipoPanelHud.Contenedor)
                EtiquetasPanelHud.AplicarAnchoMinimo(superficie, zona.Size.X);
        }
        // Reads back the rectangles actually applied; a mismatch throws, for example when a
        // surface's minimum size makes Godot enlarge it beyond its zone.
        ComprobarGeometriaAplicada(Size, _paneles.ToDictionary(
                par => par.Key,
                par => new Rect2(par.Value.Superficie.Position,
                    par.Value.Superficie.Size)),
            _tactil, _maqueta);
        _disposicionValida = true;
        _ultimoFallo = null;
    }

    private void AplicarVisibilidad()
    {
        // Every type gets an entry, so the indexer below cannot miss.
        IReadOnlyDictionary<TipoPanelHud, bool> visibilidad = CalcularVisibilidad(_abierto);
        foreach ((TipoPanelHud tipo, (Control superficie, _)) in _paneles)
            superficie.Visible = visibilidad[tipo];
    }

    /// <summary>Enfoca el primer control utilizable para que el teclado opere el panel.</summary>
    private static bool EnfocarPrimerControl(Control raiz)
    {
        // Hidden subtrees are skipped so focus never lands on an invisible control.
        if (!raiz.Visible)
            return false;
        foreach (Control hijo in raiz.GetChildren(false).OfType<Control>())
        {
            if (!hijo.Visible)
                continue;
            // Depth-first in child order: the first visible control that takes focus and is not a
            // disabled button wins; otherwise its descendants are searched.
            if (hijo.FocusMode != FocusModeEnum.None
                && hijo is not BaseButton { Disabled: true })
            {
                hijo.GrabFocus();
                return true;
            }
            if (EnfocarPrimerControl(hijo))
                return true;
        }
        return false;
    }

    /// <summary>Devuelve la visibilidad exclusiva de cada panel según el panel abierto.</summary>
    internal static IReadOnlyDictionary<TipoPanelHud, bool> CalcularVisibilidad(
        TipoPanelHud? abierto)
    {
        // Undefined values cast to the enum are rejected; null marks every panel hidden.
        if (abierto is { } valido && !Enum.IsDefined(valido))
            throw new ArgumentOutOfRangeException(nameof(abierto), valido, "Panel desconocido.");
        // For example, abierto = Contenedor yields true for Contenedor and false for all other
        // types.
        return Enum.GetValues<TipoPanelHud>().ToDictionary(
            tipo => tipo, tipo => abierto == tipo);
    }

    /// <summary>Exige que cada panel ocupe exactamente la zona que le corresponde.</summary>
    internal static void ComprobarGeometriaAplicada(Vector2 viewport,
        IReadOnlyDictionary<TipoPanelHud, Rect2> aplicados, bool tactil = false,
        bool maqueta = false)
    {
        ArgumentNullException.ThrowIfNull(aplicados);
        TipoPanelHud[] tipos = Enum.GetValues<TipoPanelHud>();
        if (aplicados.Count != tipos.Length)
            throw new InvalidOperationException(
                $"Se aplicaron {aplicados.Count} rectángulos a {tipos.Length} paneles.");
        foreach (TipoPanelHud tipo in tipos)
        {
            Rect2 esperado = ZonaPara(viewport, tipo, tactil, maqueta);
            // Exact Rect2 equality is used, which matches because Disponer applied values taken
            // from this same function.
            if (!aplicados.TryGetValue(tipo, out Rect2 real) || real != esperado)
                throw new InvalidOperationException(
                    $"El panel {tipo} acabó en {real} y debía ocupar {esperado}.");
        }
    }

    /// <summary>Calcula el rectángulo que necesitan la ventana clásica y los formularios.</summary>
    internal static Rect2 ZonaPara(Vector2 viewport, TipoPanelHud tipo,
        bool tactil = false, bool maqueta = false)
    {
        if (tactil)
        {
            // On touch screens the whole viewport is the base area, with 16 passed as the margin
            // argument.
            RectanguloHud zona = CalculadorAccesosPanelHud.MedirPanelTactil(
                new RectanguloHud(0f, 0f, viewport.X, viewport.Y), tipo, 16f);
            return new Rect2(zona.X, zona.Y, zona.Ancho, zona.Alto);
        }
        DisposicionHud disposicion = DisposicionHud.Medir(viewport);
        // Outside the mockup, Contenedor takes the maximum container window; all other panels are
        // measured inside the active panel area.
        if (tipo == TipoPanelHud.Contenedor && !maqueta)
            return disposicion.VentanaContenedorMaxima;
        Rect2 activo = disposicion.PanelActivo;
        RectanguloHud rectangulo = CalculadorAccesosPanelHud.MedirPanelActivo(
            new RectanguloHud(activo.Position.X, activo.Position.Y,
                activo.Size.X, activo.Size.Y), tipo);
        return new Rect2(rectangulo.X, rectangulo.Y, rectangulo.Ancho, rectangulo.Alto);
    }

    private void EjecutarProtegido(string etapa, Action accion)
    {
        try
        {
            accion();
        }
        catch (Exception excepcion)
        {
            // Invalidating the layout keeps _Process hiding the container until a later Disponer
            // succeeds.
            _disposicionValida = false;
            Cerrar();
            Visible = false;
            InformarFallo(etapa, excepcion);
        }
    }

    private void InformarFallo(string etapa, Exception excepcion)
    {
        string detalle = $"{etapa}: {excepcion.GetType().FullName}: {excepcion.Message}";
        // Identical consecutive failures are dropped to avoid flooding the error output every
        // frame.
        if (detalle == _ultimoFallo)
            return;
        _ultimoFallo = detalle;
        Console.Error.WriteLine(
            $"[cliente] ERROR PanelesHud ({Size.X:0.#}x{Size.Y:0.#}): {detalle}");
    }
}
