/*
 * Builds, lays out and localizes a fixed set of HUD buttons, one per panel type, plus a
 * keyboard-help label above them. Configurar checks that every TipoPanelHud value has exactly one
 * access and defers Construir, which creates the label and one BotonCristalHud per type in
 * CalculadorAccesosPanelHud.TiposCristal order, links them into a focus ring and calls Disponer.
 * Disponer places each button on the zone that DisposicionHud.Medir returns, sizes its font to fit
 * and verifies the result. _Process retries a pending layout and sets visibility each frame, while
 * resize and language-change events rerun layout or texts. Failures hide the control and are
 * logged once per distinct message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MelviVia.Cliente.Interfaz;

/// <summary>
/// Disposición visual de los accesos permanentes a los paneles del HUD.
/// </summary>
public partial class BotonesPanelHud : Control
{
    /// <summary>
    /// Filled only once by Construir; a non-empty dictionary is the "already built" marker for
    /// Construir and _Notification.
    /// </summary>
    private readonly Dictionary<TipoPanelHud, Button> _botones = [];
    private IReadOnlyDictionary<TipoPanelHud, AccesoPanelHud> _accesos =
        new Dictionary<TipoPanelHud, AccesoPanelHud>();
    private Func<string, string> _tr;
    /// <summary>
    /// The default returns false, so the control stays hidden before Configurar supplies the real
    /// callback.
    /// </summary>
    private Func<bool> _debenMostrarse = static () => false;
    /// <summary>
    /// Guards Configurar against a second call.
    /// </summary>
    private bool _configurado;
    /// <summary>
    /// True only while Construir adds children, so AlRedimensionar skips layout during that window.
    /// </summary>
    private bool _construyendo;
    /// <summary>
    /// Set once every button exists; layout retries and visibility both depend on it.
    /// </summary>
    private bool _operativa;
    /// <summary>
    /// True only after the last Disponer applied and verified every zone; any caught failure clears
    /// it.
    /// </summary>
    private bool _disposicionValida;
    /// <summary>
    /// Last logged message, used by InformarFallo to drop consecutive repeats; a successful layout
    /// clears it.
    /// </summary>
    private string _ultimoFallo;

    /// <summary>
    /// This key is also checked by ComprobarTextoTraducido, so it must resolve to a real
    /// translation.
    /// </summary>
    internal const string ClaveAyudaTeclado = "cliente.hud.ayuda.teclado";

    private Label _ayudaTeclado;
    /// <summary>
    /// These four boxes are shared by every button. AplicarTema creates them lazily,
    /// AjustarMargenes changes their margins on each layout and _ExitTree disposes them.
    /// </summary>
    private StyleBoxFlat _ranuraNormal;
    private StyleBoxFlat _ranuraEncima;
    private StyleBoxFlat _ranuraPulsada;
    private StyleBoxFlat _ranuraEnfocada;

    /// <summary>Valida los accesos y difiere la creación de los botones hasta el siguiente ciclo.</summary>
    public void Configurar(Func<bool> debenMostrarse, Func<string, string> traducir,
        IReadOnlyCollection<AccesoPanelHud> accesos)
    {
        ArgumentNullException.ThrowIfNull(debenMostrarse);
        ArgumentNullException.ThrowIfNull(traducir);
        ArgumentNullException.ThrowIfNull(accesos);
        if (_configurado)
        {
            throw new InvalidOperationException("Los accesos de panel ya están configurados.");
        }
        _configurado = true;
        _debenMostrarse = debenMostrarse;
        _tr = traducir;
        // Ignore keeps the full-rect overlay from taking mouse input, while each button sets Stop
        // for itself.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // ToDictionary throws on a repeated Tipo before the checks below run.
        var accesosPorTipo = accesos.ToDictionary(static acceso => acceso.Tipo);
        foreach (var tipo in Enum.GetValues<TipoPanelHud>())
        {
            if (!accesosPorTipo.ContainsKey(tipo))
            {
                throw new InvalidOperationException($"Falta configurar el acceso al panel {tipo}.");
            }
        }
        // Once every enum value has been found, a larger count can only come from keys outside the
        // declared values.
        if (accesosPorTipo.Count != Enum.GetValues<TipoPanelHud>().Length)
        {
            throw new InvalidOperationException("Hay accesos de panel duplicados o no declarados en TipoPanelHud.");
        }
        _accesos = accesosPorTipo;
        Resized += AlRedimensionar;
        // Construction runs later, during idle time, through EjecutarProtegido, so its errors are
        // logged rather than thrown to the caller of Configurar.
        Callable.From(ConstruirProtegido).CallDeferred();
    }

    /// <summary>La creación es diferida; el frame confirma cuándo tienen tamaño y se aplica la política.</summary>
    public override void _Process(double delta)
    {
        try
        {
            // La disposición pendiente se reintenta en cuanto el control tiene tamaño.
            if (_operativa && !_disposicionValida && Size.X > 0 && Size.Y > 0)
            {
                Disponer();
            }
            // The callback is evaluated every frame; the buttons show only when they are built,
            // laid out and the callback agrees.
            Visible = _operativa && _disposicionValida && _debenMostrarse();
        }
        catch (Exception ex)
        {
            Visible = false;
            InformarFallo("actualizar la visibilidad", ex);
        }
    }

    /// <summary>Cambio de idioma: los textos se rehacen.</summary>
    public override void _Notification(int what)
    {
        // Before construction there is nothing to update, and Construir reads the current
        // translations anyway.
        if (what == (int)NotificationTranslationChanged && _botones.Count > 0)
        {
            EjecutarProtegido("actualizar las traducciones", ActualizarTextos);
        }
    }

    private void ConstruirProtegido()
    {
        EjecutarProtegido("construir los accesos", Construir);
    }

    internal void Construir()
    {
        // Makes repeated calls harmless; the first successful build wins.
        if (_botones.Count > 0)
        {
            return;
        }
        // All texts are validated before any node is created, so a missing translation throws with
        // nothing half built and _operativa still false.
        var textos = ResolverTextos();
        ComprobarTextosTraducidos(textos);
        var ayudaTeclado = _tr(ClaveAyudaTeclado);
        ComprobarTextoTraducido(ClaveAyudaTeclado, ayudaTeclado);
        // TiposCristal sets the creation order, the child order and the tab ring.
        var ordenTab = CalculadorAccesosPanelHud.TiposCristal;
        // Mientras se construye, los redimensionados no disponen los accesos.
        _construyendo = true;
        try
        {
            _ayudaTeclado = new Label
            {
                Name = "AyudaTecladoHud",
                Text = ayudaTeclado,
                TooltipText = ayudaTeclado,
                MouseFilter = MouseFilterEnum.Ignore,
                FocusMode = FocusModeEnum.None,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            _ayudaTeclado.AddThemeFontSizeOverride("font_size", 11);
            _ayudaTeclado.AddThemeColorOverride("font_color", new Color(0.91f, 0.84f, 0.64f, 0.92f));
            foreach (var tipo in ordenTab)
            {
                var acceso = _accesos[tipo];
                var boton = new BotonCristalHud
                {
                    Name = $"Abrir{tipo}",
                    Text = textos[tipo],
                    TooltipText = textos[tipo],
                    ClipText = false,
                    MouseFilter = MouseFilterEnum.Stop,
                    FocusMode = FocusModeEnum.All,
                    MouseDefaultCursorShape = CursorShape.PointingHand,
                    Tipo = tipo
                };
                AplicarTema(boton);
                boton.Pressed += acceso.Abrir;
                _botones.Add(tipo, boton);
            }
            // The label is added before the buttons, so it sits first among the children and the
            // buttons draw over it.
            AddChild(_ayudaTeclado);
            foreach (var tipo in ordenTab)
            {
                AddChild(_botones[tipo]);
            }
            // Wraps around the ring. With six types, index 0 gets next 1 and previous (0+6-1)%6 =
            // 5, and index 5 gets next (5+1)%6 = 0.
            for (var i = 0; i < ordenTab.Length; i++)
            {
                var boton = _botones[ordenTab[i]];
                var siguiente = _botones[ordenTab[(i + 1) % ordenTab.Length]];
                var anterior = _botones[ordenTab[(i + ordenTab.Length - 1) % ordenTab.Length]];
                // This runs after AddChild, so both buttons share this parent and the relative
                // path resolves.
                boton.FocusNext = boton.GetPathTo(siguiente);
                boton.FocusPrevious = boton.GetPathTo(anterior);
            }
        }
        finally
        {
            // The flag is reset even when construction throws, so later resizes are not blocked.
            _construyendo = false;
        }
        // Marked operative before layout; if Disponer finds no size yet, _Process retries it once
        // the control has one.
        _operativa = true;
        Disponer();
    }

    /// <summary>
    /// Each access supplies its own translation key through ClaveTexto.
    /// </summary>
    private Dictionary<TipoPanelHud, string> ResolverTextos() => CalculadorAccesosPanelHud.TiposCristal
        .ToDictionary(tipo => tipo, tipo => _tr(_accesos[tipo].ClaveTexto));

    /// <summary>
    /// Runs on a language change: revalidates every text, swaps it in and lays out again, because
    /// font size depends on the new text width.
    /// </summary>
    private void ActualizarTextos()
    {
        var textos = ResolverTextos();
        ComprobarTextosTraducidos(textos);
        var ayudaTeclado = _tr(ClaveAyudaTeclado);
        ComprobarTextoTraducido(ClaveAyudaTeclado, ayudaTeclado);
        _ayudaTeclado.Text = ayudaTeclado;
        _ayudaTeclado.TooltipText = ayudaTeclado;
        foreach (var (tipo, texto) in textos)
        {
            _botones[tipo].Text = texto;
            _botones[tipo].TooltipText = texto;
        }
        Disponer();
    }

    /// <summary>
    /// Resizes during construction are ignored, because Construir lays out once it finishes.
    /// </summary>
    private void AlRedimensionar()
    {
        if (!_construyendo)
        {
            EjecutarProtegido("disponer los accesos", Disponer);
        }
    }

    /// <summary>
    /// Returns false unless the buttons are actually shown. It focuses the first eligible button in
    /// TiposCristal order, or the last one when haciaAtras is true, and reports whether focus
    /// really landed.
    /// </summary>
    internal bool EnfocarAccesoInicial(bool haciaAtras = false)
    {
        if (!_operativa || !_disposicionValida || !Visible || !_debenMostrarse())
        {
            return false;
        }
        var recorrido = CalculadorAccesosPanelHud.TiposCristal;
        if (haciaAtras)
        {
            recorrido = [.. Enumerable.Reverse(recorrido)];
        }
        foreach (var tipo in recorrido)
        {
            if (_botones.TryGetValue(tipo, out var boton) && boton.Visible && !boton.Disabled &&
                boton.FocusMode != FocusModeEnum.None)
            {
                boton.GrabFocus();
                return boton.HasFocus();
            }
        }
        return false;
    }

    /// <summary>
    /// Computes zones, moves and sizes each button, positions the help label, then reads the
    /// geometry back and checks it before marking the layout valid.
    /// </summary>
    private void Disponer()
    {
        var aplicados = PlanificarDisposicion(Size, _botones.Keys);
        // A null plan marks the layout invalid, so _Process retries it; only a control with size
        // and a full set of buttons makes this an error.
        if (aplicados == null)
        {
            _disposicionValida = false;
            if (Size.X > 0 && Size.Y > 0 &&
                CalculadorAccesosPanelHud.LoteCompleto(_botones.Keys))
            {
                throw new InvalidOperationException(
                    $"No se pudo calcular la geometría de los seis accesos para {Size}.");
            }
            return;
        }
        foreach (var tipo in CalculadorAccesosPanelHud.TiposCristal)
        {
            if (!aplicados.TryGetValue(tipo, out var zona) || !_botones.TryGetValue(tipo, out var boton))
            {
                throw new InvalidOperationException($"No hay control y zona para el acceso {tipo}.");
            }
            boton.Position = zona.Position;
            // The shared style boxes take the margins for this zone's size before the text is
            // fitted.
            AjustarMargenes(zona.Size);
            AjustarTexto(boton, zona);
            boton.Size = zona.Size;
        }
        var carriles = DisposicionHud.Medir(Size, 1f).AccesosPanel;
        // Example: a lane at y = 500 puts the label top at 500 - 32 - 4 = 464, with a 4 px gap
        // above the lane. X is clamped so the label's width stays inside the control, and the
        // width is at least 1.
        var anchoAyuda = Math.Max(1f, carriles.Size.X);
        _ayudaTeclado.Position = new Vector2(
            Mathf.Clamp(carriles.Position.X, 0f, Math.Max(0f, Size.X - anchoAyuda)),
            // Reserva propia sobre los carriles: no depende de fuentes, bajada ni constantes internas del Label.
            Math.Max(0f, carriles.Position.Y - 32f - 4f));
        _ayudaTeclado.Size = new Vector2(anchoAyuda, 32f);
        _ayudaTeclado.UpdateMinimumSize();
        // The size is reapplied after UpdateMinimumSize recomputes the minimum from the current
        // text, so the label keeps the reserved width and 32 px height.
        _ayudaTeclado.Size = new Vector2(anchoAyuda, 32f);
        // Compares the geometry the controls actually ended with, not the planned one, so an
        // engine-enforced minimum size that moves or grows a button is caught.
        ComprobarGeometriaAplicada(Size, _botones.ToDictionary(
            par => par.Key, par => new Rect2(par.Value.Position, par.Value.Size)));
        _disposicionValida = true;
        _ultimoFallo = null;
    }

    /// <summary>Calcula las zonas del lote completo; sin tamaño o sin todos los controles no devuelve ninguna.</summary>
    internal static IReadOnlyDictionary<TipoPanelHud, Rect2> PlanificarDisposicion(
        Vector2 viewport, IReadOnlyCollection<TipoPanelHud> controlesConstruidos)
    {
        ArgumentNullException.ThrowIfNull(controlesConstruidos);
        // Written as a negated conjunction, so NaN sizes also return null.
        if (!(viewport.X > 0 && viewport.Y > 0))
        {
            return null;
        }
        var tipos = CalculadorAccesosPanelHud.TiposCristal;
        if (!CalculadorAccesosPanelHud.LoteCompleto(controlesConstruidos))
        {
            return null;
        }
        var carriles = DisposicionHud.Medir(viewport, 1f).BotonesPanel;
        // The layout must give exactly one zone per type, no more and no fewer.
        if (carriles.Count != tipos.Length ||
            tipos.Any(tipo => !carriles.ContainsKey(tipo)))
        {
            throw new InvalidOperationException(
                $"La disposición produjo {carriles.Count} zonas para {tipos.Length} accesos.");
        }
        return carriles;
    }

    /// <summary>
    /// Any exception invalidates the layout and hides the control. _Process retries Disponer only
    /// when _operativa is true, so a failed Construir is not retried.
    /// </summary>
    private void EjecutarProtegido(string etapa, Action accion)
    {
        try
        {
            accion();
        }
        catch (Exception ex)
        {
            _disposicionValida = false;
            Visible = false;
            InformarFallo(etapa, ex);
        }
    }

    private void InformarFallo(string etapa, Exception ex)
    {
        var fallo = $"{etapa}: {ex.GetType().FullName}: {ex.Message}";
        // Only consecutive identical messages are suppressed; a different failure in between lets
        // the same one be logged again.
        if (fallo == _ultimoFallo)
        {
            return;
        }
        _ultimoFallo = fallo;
        Console.Error.WriteLine($"[cliente] ERROR BotonesPanelHud ({Size.X:0.#}x{Size.Y:0.#}): {fallo}");
        Console.Error.Flush();
    }

    private static void AjustarTexto(Button boton, Rect2 zona)
    {
        // Measures the text with the button's own theme font at each candidate pixel size.
        var fuente = boton.GetThemeFont("font");
        var tamaño = CalcularTamanoTexto(boton.Text, zona,
            (texto, px) => fuente.GetStringSize(texto, HorizontalAlignment.Left, -1, px).X);
        boton.AddThemeFontSizeOverride("font_size", tamaño);
    }

    internal static int CalcularTamanoTexto(string texto, Rect2 zona, Func<string, int, float> medir)
    {
        ArgumentNullException.ThrowIfNull(texto);
        ArgumentNullException.ThrowIfNull(medir);
        // The start size scales 14 px to a 37 px zone height, with 8 px as the floor. A 37 px zone
        // starts at 14, a 50 px zone at round(18.9) = 19, and a 20 px zone at round(7.57) = 8.
        var tamaño = Math.Max(8, Mathf.RoundToInt(14f * zona.Size.Y / 37f));
        var margenes = BotonCristalHud.MargenesContenido(zona.Size);
        var disponible = Math.Max(0f, zona.Size.X - margenes.X - margenes.Y);
        // The size shrinks one pixel at a time until the text fits the width left after both
        // content margins, stopping at 8.
        while (tamaño > 8 && medir(texto, tamaño) > disponible)
        {
            tamaño--;
        }
        var ancho = medir(texto, tamaño);
        // The full text is never clipped; if it does not fit even at the stopping size, layout
        // fails.
        if (ancho > disponible)
        {
            throw new InvalidOperationException(
                $"El texto completo '{texto}' ({ancho:0.#} px) no cabe " +
                $"en el acceso de {zona.Size.X:0.#} px.");
        }
        return tamaño;
    }

    internal static void ComprobarTextosTraducidos(IReadOnlyDictionary<TipoPanelHud, string> textos)
    {
        ArgumentNullException.ThrowIfNull(textos);
        var totalEsperado = CalculadorAccesosPanelHud.TiposCristal.Length;
        // Checks the count first, then that each expected type has a non-blank text.
        if (textos.Count != totalEsperado)
        {
            throw new InvalidOperationException(
                $"Se resolvieron {textos.Count} textos para {totalEsperado} accesos de panel.");
        }
        foreach (var tipo in CalculadorAccesosPanelHud.TiposCristal)
        {
            if (!textos.TryGetValue(tipo, out var texto) || string.IsNullOrWhiteSpace(texto))
            {
                throw new InvalidOperationException($"El acceso {tipo} no tiene texto traducido.");
            }
            // The enum name serves as the key in error messages for button texts.
            ComprobarTextoTraducido(tipo.ToString(), texto);
        }
    }

    private static void ComprobarTextoTraducido(string clave, string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            throw new InvalidOperationException($"La clave {clave} no tiene texto traducido.");
        }
        // A text that contains '.' and does not start with an uppercase letter is treated as a key
        // returned untranslated. For example, "cliente.hud.ayuda.teclado" is rejected, while
        // "Abrir mapa." passes.
        if (texto.Contains('.', StringComparison.Ordinal) && !char.IsUpper(texto[0]))
        {
            throw new InvalidOperationException(
                $"La clave {clave} conserva una clave sin traducir: '{texto}'.");
        }
    }

    public override void _ExitTree()
    {
        // Sin dueño explícito, las cajas del tema al que se vinculan los accesos sobreviven al HUD y detonan
        // comprobaciones de parámetros y aserciones engine diferidas al cerrar el árbol.
        foreach (var caja in new StyleBoxFlat[] { _ranuraNormal, _ranuraEncima, _ranuraPulsada, _ranuraEnfocada })
        {
            caja?.Dispose();
        }
        // Nulling the fields lets AjustarMargenes skip the boxes and lets AplicarTema create fresh
        // ones if the control is built again.
        _ranuraNormal = _ranuraEncima = _ranuraPulsada = _ranuraEnfocada = null;
    }

    /// <summary>Estilos propios por estado, creados una vez y compartidos por todos los accesos.</summary>
    private void AplicarTema(Button boton)
    {
        // The ??= operators create each box only for the first button; every later button reuses
        // the same instances.
        _ranuraNormal ??= TemaCristal.EstiloBoton(Colors.White);
        _ranuraEncima ??= TemaCristal.EstiloBoton(new Color(1.10f, 1.04f, 0.86f));
        _ranuraPulsada ??= TemaCristal.EstiloBoton(new Color(0.78f, 0.68f, 0.48f));
        _ranuraEnfocada ??= TemaCristal.EstiloBoton(new Color(1.08f, 0.92f, 0.62f));
        boton.AddThemeColorOverride("font_color", TemaCristal.Texto);
        boton.AddThemeColorOverride("font_hover_color", Colors.White);
        boton.AddThemeColorOverride("font_pressed_color", TemaCristal.Azul);
        boton.AddThemeStyleboxOverride("normal", _ranuraNormal);
        boton.AddThemeStyleboxOverride("hover", _ranuraEncima);
        boton.AddThemeStyleboxOverride("pressed", _ranuraPulsada);
        boton.AddThemeStyleboxOverride("focus", _ranuraEnfocada);
    }

    /// <summary>Los márgenes dependen del tamaño de la zona y se recalculan en cada disposición.</summary>
    private void AjustarMargenes(Vector2 tamano)
    {
        var margenes = BotonCristalHud.MargenesContenido(tamano);
        // The same left and right margins go to every state, so the text does not shift between
        // normal, hover, pressed and focus.
        foreach (var caja in new[] { _ranuraNormal, _ranuraEncima, _ranuraPulsada, _ranuraEnfocada })
        {
            if (caja != null)
            {
                caja.ContentMarginLeft = margenes.X;
                caja.ContentMarginRight = margenes.Y;
            }
        }
    }

    /// <summary>
    /// Requires exact Rect2 equality with the layout's zones, with no tolerance, and exactly one
    /// rectangle per type.
    /// </summary>
    internal static void ComprobarGeometriaAplicada(
        Vector2 viewport, IReadOnlyDictionary<TipoPanelHud, Rect2> aplicados)
    {
        ArgumentNullException.ThrowIfNull(aplicados);
        var esperado = DisposicionHud.Medir(viewport, 1f).BotonesPanel;
        var tipos = CalculadorAccesosPanelHud.TiposCristal;
        if (aplicados.Count != tipos.Length)
        {
            throw new InvalidOperationException(
                $"Se aplicaron {aplicados.Count} rectángulos a {tipos.Length} accesos de panel.");
        }
        foreach (var tipo in tipos)
        {
            if (!esperado.TryGetValue(tipo, out var zona))
            {
                throw new InvalidOperationException($"La disposición no reservó una zona para {tipo}.");
            }
            if (!aplicados.TryGetValue(tipo, out var aplicado) || aplicado != zona)
            {
                throw new InvalidOperationException(
                    $"El acceso {tipo} acabó en {aplicado} y la disposición le asignó {zona}.");
            }
        }
    }
}
