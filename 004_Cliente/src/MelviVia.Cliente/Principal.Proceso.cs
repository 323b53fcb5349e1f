/*
 * Drives the main scene each frame once the player is in the world. Every process tick places HUD
 * pieces, advances harness counters, and runs expiry, the movement step and frame preparation
 * under one timestamp before redrawing. Movement comes from the pressed key, a touch direction or
 * a click route. It is gated by chat, panel and typing focus and by the zone-transfer lock, and
 * only then requested from the connection. HUD overlays are stacked controls; each fetches the
 * current frame state and points the shared _lienzo field at itself before painting, so drawing
 * order follows child order. Container height and backpack layout are read from and saved to a
 * config file, with clamping.
 */
using System;
using System.Globalization;
using System.Linq;
using Godot;
using MelviVia.Cliente.Controles;
using MelviVia.Cliente.Interfaz;
using MelviVia.Cliente.Red;
using MelviVia.Cliente.Render;
using MelviVia.Cliente.Visual;
using MelviVia.Reglas.Combate;
using MelviVia.Reglas.Mundo;
using MelviVia.VisualGodot;

namespace MelviVia.Cliente;

/// <summary>Raíz de la escena: el lobby (ingresar con cuenta; crear con usuario y clave).</summary>
public partial class Principal : Godot.Control
{
    /// <summary>
    /// HUD placement and capture steps run before any world check, so they still run in the lobby.
    /// </summary>
    public override void _Process(double delta)
    {
        _fotogramaVisual = Godot.Engine.GetProcessFrames();
        AjustarEscalaMundo();
        ActualizarAnuncios();
        ColocarDialogoInteracciones();
        ColocarPista();
        AvanzarVistaCaptura();
        // With an entry fixture, the tick only counts frames down and then quits. Example: with 3
        // frames left, the third call pre-decrements to 0, prints and quits. Nothing below runs in
        // that mode.
        if (_fixtureEntrada != null)
        {
            // When the counter is already 0, the && short-circuits, so the counter never goes
            // negative and this path never quits.
            if (_fotogramasRestantesFixture > 0 && --_fotogramasRestantesFixture == 0)
            {
                GD.Print($"fixture_visual_fotogramas={_fotogramasObjetivoFixture}");
                GetTree().Quit();
            }

            return;
        }
        // In harness mode with a fixed target, the first entity in Otras becomes the target when
        // none is set. Which entity that is depends on the dictionary's enumeration order.
        if (_modoFixture && _solicitudFixture.ObjetivoFijado && !(_conexion.ObjetivoId is not null) &&
            _conexion.Otras.Count > 0)
            _conexion.ObjetivoId = _conexion.Otras.Values.First().Id;
        if (_modoFixture && _solicitudFixture.GolpeContinuo && _conexion.Otras.Count > 0)
        {
            // Every tick applies a 7-point Normal/Corte hit from the player to that first entity,
            // stamped with the synthetic clock.
            EntidadVista golpeada = _conexion.Otras.Values.First();
            ((IPuertoTramas)_conexion).MundoVisible.Golpear(new TramaDanoAplicado(
                _conexion.MiId, golpeada.Id, 7, Afinidad.Normal, TipoDano.Corte),
                _conexion.MiId, _conexion.MiPosicion, RelojVisualFixtureMs);
        }
        _animacionMinotauroFixture?.Actualizar();
        // One timestamp is read here and shared by expiry, the step and frame preparation, so all
        // three see the same time.
        ulong ahora = AhoraVisualMs();

        // Caducar, atender el paso y preparar el fotograma son la misma unidad de avance.
        CicloFotogramaMundo.Componer(ahora,
            ms => { if (_conexion is { EnMundo: true }) _conexion.Caducar(ms); },
            AtenderPaso, PrepararFotograma);

        // Checked after the frame composition; outside the world, input is cancelled and the world
        // is deactivated.
        if (_conexion is not { EnMundo: true })
        {
            CancelarEntradaCliente();
            DesactivarMundo();
            return;
        }
        // The visual harness countdown is only reached while in the world and returns right after
        // quitting.
        if (_fotogramasRestantesFixture > 0 && --_fotogramasRestantesFixture == 0)
        {
            GD.Print($"fixture_visual_fotogramas={_fotogramasObjetivoFixture}");
            GetTree().Quit();
            return;
        }
        // Steps per tile come from the sprite of the current form, falling back to 1 when there is
        // no sprite. Math.Round uses banker's rounding, so 2.5 gives 2.
        _conexion.SonarPisadas(ahora, (int)Math.Round(_sprites.De(_conexion.MiForma)?.PasosPorCasilla ?? 1));

        Redibujar();
        // Redraw has already happened, so an unfocused window still paints but drops input and the
        // context-menu wait.
        if (!GetWindow().HasFocus())
        {
            CancelarEntradaCliente();
            return;
        }
        AtenderEsperaMenuContextual(delta);
    }

    /// <summary>
    /// Called by CicloFotogramaMundo.Componer with the shared frame timestamp; at most one step
    /// request per call.
    /// </summary>
    private void AtenderPaso(ulong ahoraMs)
    {
        if (_conexion is not { EnMundo: true } || !GetWindow().HasFocus())
            return;
        Godot.Control? foco = GetViewport().GuiGetFocusOwner();
        // Focus on any editable text field counts as typing and blocks movement.
        bool escribiendo = foco is Godot.LineEdit { Editable: true } or Godot.TextEdit { Editable: true };
        // Un desplegable abierto es interfaz como el chat o un panel: ni clic ni teclado
        // atraviesan hacia el mundo mientras está abierto.
        if (!PoliticaMovimientoTeclado.PuedeMover(
                _conexion.ChatAbierto, _panelesHud.HayPanelAbierto || _privacidadAbierta || _panelTacticas?.DesplegableAbierto == true,
                escribiendo))
        {
            // Both the touch direction and the click route are dropped, so a blocked step does not
            // resume once the panel or chat closes.
            _direccionTactil = null;
            CancelarRutaClic();
            return;
        }
        // A pressed hardware direction overrides the pending touch direction.
        Direccion? hardware = DireccionPulsada();
        Direccion? direccion = hardware ?? _direccionTactil;
        string? zonaActual = _conexion.Mapa?.Id;
        // The first zone seen is only recorded, because _zonaDelPaso starts null; later zone
        // changes notify the lock with the current direction.
        if (zonaActual != null && zonaActual != _zonaDelPaso)
        {
            // Al entrar a otra zona se avisa al bloqueo del traslado con la dirección pulsada.
            if (_zonaDelPaso != null)
                _bloqueoTraslado.AlCambiarDeZona(direccion);
            _zonaDelPaso = zonaActual;
        }
        // Sin dirección pulsada, el bloqueo del traslado recibe un paso nulo.
        if (!direccion.HasValue)
            _bloqueoTraslado.Permite(null);
        // Hardware y táctil: el mando gana; si no hay ninguno, el trayecto del clic.
        direccion = DireccionPulsada() is { } actual ? actual : _direccionTactil;
        // The touch direction is consumed on each call, so touch input must set it again for the
        // next step.
        _direccionTactil = null;
        // Any key or touch direction cancels a click route; only with neither does the click route
        // supply the next step.
        if (direccion.HasValue)
            CancelarRutaClic();
        else
            direccion = SiguientePasoDelClic(ahoraMs);
        // The transfer lock has the final say; a null direction requests nothing.
        if (direccion == null || !_bloqueoTraslado.Permite(direccion))
            return;
        // In harness mode the step carries no timestamp.
        _conexion.PedirPaso(direccion.Value, _modoFixture ? null : ahoraMs);
    }

    /// <summary>El reloj de la animación visual: en el arnés es el sintético; fuera del
    /// arnés o con la animación del minotauro, el del cliente.</summary>
    private ulong AhoraVisualMs() =>
        _modoFixture && _animacionMinotauroFixture == null ? RelojVisualFixtureMs : Godot.Time.GetTicksMsec();

    /// <summary>
    /// The touch status bars update only on a touch device while in the world.
    /// </summary>
    internal static bool DebeActualizarBarrasTactiles(bool esTactil, bool enMundo) =>
        esTactil && enMundo;

    /// <summary>¿Asoman los accesos del jugador? Solo con el HUD de maqueta, en el mundo
    /// y sin ningún panel abierto.</summary>
    internal static bool DebenMostrarseAccesosHud(bool hudDeMaqueta, bool enMundo, bool hayPanelAbierto) =>
        hudDeMaqueta && enMundo && !hayPanelAbierto;

    /// <summary>
    /// Bag state is pushed to the touch controls and the tactics panel on every physics tick, even
    /// outside the world, before the status text is gated.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        _tactil?.EstablecerBolsaAbierta(_conexion?.BolsaAbierta ?? false);
        _panelTacticas?.EstablecerTapado(_conexion?.BolsaAbierta ?? false, _panelesHud?.HayPanelAbierto ?? false);
        if (!DebeActualizarBarrasTactiles(EsTactil, _conexion?.EnMundo == true))
            return;
        // Reached only when _conexion?.EnMundo was true, so _conexion is non-null here.
        string avisoHabilidad = _conexion!.AvisoHabilidadUsada(AhoraVisualMs());
        // Example result: "Vida 40/50   Vigor 10/20   ·   aviso". Each extra segment is added only
        // when its text is non-empty.
        _barras.Text = $"{Tr("panel_estado.vida")} {_conexion.Vida}/{_conexion.VidaMaxima}   {Tr("panel_estado.vigor")} {_conexion.Vigor}/{_conexion.VigorMaximo}" +
            (_conexion.UltimoAviso.Length > 0 ? "   ·   " + _conexion.UltimoAviso : "") +
            (avisoHabilidad.Length > 0 ? "   ·   " + avisoHabilidad : "");
    }

    // ============================================================
    //  HUD: sobre el mundo + capas de mano
    // ============================================================

    private void DibujarHud()
    {
        // Without frame state nothing is drawn. _lienzo is pointed at the HUD surface for the
        // drawing calls below.
        EstadoFotogramaMundo? foto = EstadoDelFotograma();
        if (foto == null) return;
        _lienzo = _superficieHud;
        // The doll and frame hit zones are rebuilt from scratch by this frame's drawing.
        _zonasMuneco.Clear();
        _zonasMarco.Clear();
        DibujarMarco(foto.AhoraMs);
        // Mission tracking is hidden whenever any HUD panel is open.
        if (!_panelesHud.HayPanelAbierto)
            RenderSeguimientoMisiones.Dibujar(_lienzo, _conexion.Misiones, Activa().Minimapa,
                clave => Tr(clave));
        DibujarBotin(foto.AhoraMs);

        // Si en táctil el jugador abre la bolsa con el chat abierto, cerramos el chat.
        if (EsTactil && _conexion.BolsaAbierta && _conexion.ChatAbierto)
            CerrarEntrada();
        DibujarBolsa(foto.AhoraMs);
    }

    /// <summary>Crea las capas del HUD en su orden de dibujo: grupo, invitación, burbujas,
    /// chat, menú social, privacidad y la superficie superior.</summary>
    private void CrearSuperposiciones()
    {
        // On desktop the overlays capture the mouse; on touch they let it through.
        bool tapaMouse = !EsTactil;
        _superposiciones =
        [
            new SuperposicionHud("SuperposicionGrupo", PintarGrupo, tapaMouse),
            new SuperposicionHud("SuperposicionInvitacion", PintarInvitacion, tapaMouse),
        ];
        // The bubble surface is not an overlay. It stays out of _superposiciones, yields no input
        // layer, and sits between invitation and chat only through the huecos order.
        _superficieBurbujas = new SuperficieDibujo(PintarBurbujas) { Name = "SuperficieBurbujas" };
        _superposiciones.Add(new SuperposicionHud("SuperposicionChat", PintarChat, tapaMouse));
        _superposiciones.Add(new SuperposicionHud("SuperposicionMenuSocial", PintarMenuSocial, tapaMouse));
        _superposiciones.Add(new SuperposicionHud("SuperposicionPrivacidad", PintarPrivacidad, tapaMouse));
        _superficieSuperior = new SuperficieDibujo(DibujarSuperior) { Name = "SuperficieSuperior" };
        // Child order is draw order: later entries paint above earlier ones, so the top surface
        // comes last.
        Godot.Control[] huecos =
        [
            _superposiciones[0], _superposiciones[1], _superficieBurbujas,
            _superposiciones[2], _superposiciones[3], _superposiciones[4], _superficieSuperior,
        ];
        foreach (Godot.Control hueco in huecos)
        {
            _superficieHud.AddChild(hueco);
            hueco.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        }
    }

    /// <summary>
    /// Shared entry for overlays: it returns null without frame state, and otherwise retargets
    /// _lienzo to the calling node before any drawing.
    /// </summary>
    private EstadoFotogramaMundo? FotogramaDeSuperposicion(CanvasItem nodo)
    {
        EstadoFotogramaMundo? foto = EstadoDelFotograma();
        if (foto == null) return null;
        _lienzo = (Godot.Control)nodo;
        return foto;
    }

    private CapaEntrada? PintarGrupo(Godot.Control nodo) =>
        FotogramaDeSuperposicion(nodo) is { } foto ? DibujarGrupo(foto.IdPropio) : null;
    private CapaEntrada? PintarInvitacion(Godot.Control nodo) =>
        FotogramaDeSuperposicion(nodo) is { } foto ? DibujarInvitacion(new Vector2(foto.Origen.X, foto.Origen.Y)) : null;
    private void PintarBurbujas(CanvasItem nodo)
    {
        if (FotogramaDeSuperposicion(nodo) is { } foto)
            DibujarBurbujas(foto, new Vector2(foto.Origen.X, foto.Origen.Y));
    }
    private CapaEntrada? PintarChat(Godot.Control nodo) =>
        FotogramaDeSuperposicion(nodo) is { } foto ? DibujarChat(foto.IdPropio) : null;
    private CapaEntrada? PintarMenuSocial(Godot.Control nodo) =>
        FotogramaDeSuperposicion(nodo) != null ? DibujarMenuSocial() : null;
    private CapaEntrada? PintarPrivacidad(Godot.Control nodo) =>
        FotogramaDeSuperposicion(nodo) != null ? DibujarPrivacidad() : null;

    /// <summary>
    /// The desktop status is drawn on top only with the non-maqueta HUD; the dragged item is drawn
    /// last so it covers everything.
    /// </summary>
    private void DibujarSuperior(CanvasItem nodo)
    {
        EstadoFotogramaMundo? foto = EstadoDelFotograma();
        if (foto == null) return;
        _lienzo = (Godot.Control)nodo;
        if (!HudDeMaqueta)
            HudEscritorio.DibujarEstadoAlFrente(_lienzo, FotoDelHud(foto.AhoraMs), Disposicion());
        DibujarLoAgarrado();
    }

    private void DibujarLoAgarrado()
    {
        // Only a confirmed drag with an item in hand is drawn.
        if (!_arrastre.EsArrastreDeVerdad || _arrastre.Agarrado is not { } agarrado) return;
        // The icon is a 32×32 rect centred on the pointer, with a shadow 4 px below it at 80% of
        // its width (25.6 px).
        Rect2 rect = new(_arrastre.Donde - Vector2.One * 16, Vector2.One * 32);
        SombraElipse(new Vector2(rect.GetCenter().X, rect.End.Y + 4), rect.Size.X * 0.8f);
        DibujarIcono(rect, agarrado.ObjetoId, Etiqueta(agarrado.ObjetoId, agarrado.Mejora),
            Colors.White, VistaBolsa.Rota(agarrado));
    }

    /// <summary>
    /// Without a map the origin is zero; otherwise the camera centres on the player's smoothed
    /// movement inside the world rect.
    /// </summary>
    internal Vector2 OrigenDelMapa(ulong ahoraMs)
    {
        MapaZona? mapa = _conexion.Mapa;
        return mapa == null
            ? Vector2.Zero
            : _camara.Origen(TamanoLienzo, Deslizada(_conexion.MiMovimientoVisual, ahoraMs),
                AlMundo(RectanguloDelMundo()), mapa.Ancho, mapa.Alto);
    }

    private Interfaz.DisposicionHud Disposicion()
    {
        Vector2 tamano = RectLienzo.Size;
        // The layout is cached by canvas size and container factor and remeasured when either
        // changes. IsEqualApprox keeps float noise from forcing a remeasure.
        if (_disposicion is not { } guardada || guardada.Item1 != tamano ||
            !Mathf.IsEqualApprox(guardada.Item2, _factorAltoContenedor))
            _disposicion = (tamano, _factorAltoContenedor, Interfaz.DisposicionHud.Medir(tamano, _factorAltoContenedor));
        return _disposicion.Value.Item3;
    }

    private Interfaz.DisposicionActiva Activa()
    {
        // The maqueta layout applies only on desktop; touch always uses the inherited layout.
        return HudDeMaqueta && !EsTactil
            ? Interfaz.DisposicionActiva.DeMaqueta(DisposicionMarea(), _mochilaAbierta, EquipoRecogido)
            : Interfaz.DisposicionActiva.DeHeredada(Disposicion());
    }

    /// <summary>
    /// Returns true when the event was consumed by a container resize.
    /// </summary>
    private bool AtenderRedimensionContenedor(InputEvent evento)
    {
        if (EsTactil || _modoFixture || _conexion.Mapa == null)
            return false;
        if (evento is InputEventMouseButton { ButtonIndex: MouseButton.Left } botonContenedor)
        {
            if (botonContenedor.Pressed)
            {
                // A press starts resizing only on the container handle.
                if (Activa().TiradorContenedor is not { } tirador || !tirador.HasPoint(botonContenedor.Position))
                    return false;
                _redimensionandoContenedor = true;
                return true;
            }
            // A release ends the resize and persists the new height.
            if (!_redimensionandoContenedor)
                return false;
            _redimensionandoContenedor = false;
            GuardarPreferenciasHud();
            return true;
        }
        if (!_redimensionandoContenedor || evento is not InputEventMouseMotion movimiento)
            return false;
        // Motion without the left button held ends the resize without saving.
        if ((movimiento.ButtonMask & MouseButtonMask.Left) == 0)
        {
            _redimensionandoContenedor = false;
            return false;
        }
        Vector2 lienzo = RectLienzo.Size;
        Rect2 extremoBajo = Interfaz.DisposicionHud.Medir(lienzo, 0).VentanaContenedor;
        Rect2 extremoAlto = Interfaz.DisposicionHud.Medir(lienzo, 1).VentanaContenedor;
        // The factor is the pointer's distance below the short window's bottom edge, divided by
        // the height difference between the extremes. Example: short window at y=100 and 200 tall,
        // tall window 400 tall, pointer at y=400 gives (400−300)/200 = 0.5.
        float recorrido = extremoAlto.Size.Y - extremoBajo.Size.Y;
        _factorAltoContenedor = recorrido <= 0
            ? 0
            : Mathf.Clamp((movimiento.Position.Y - extremoBajo.Position.Y - extremoBajo.Size.Y) / recorrido, 0, 1);
        // Clearing the cache forces Disposicion to remeasure with the new factor.
        _disposicion = null;
        Redibujar();
        return true;
    }

    private void CargarPreferenciasHud()
    {
        ConfigFile config = new();
        // A missing or unreadable file leaves the current values untouched.
        if (config.Load(RutaPreferenciasHud) != Error.Ok)
            return;
        try
        {
            float factor = (float)config.GetValue("hud", "contenedor_alto", 1f).AsDouble();
            // Non-finite factors become 1; others are clamped to 0..1.
            _factorAltoContenedor = float.IsFinite(factor) ? Mathf.Clamp(factor, 0, 1) : 1;
            // Las claves de la mochila solo valen para el diseño cristal.
            if (config.GetValue("hud", "diseno", "").AsString() != "cristal")
                return;
            _mochilaAbierta = config.GetValue("hud", "mochila_abierta", true).AsBool();
            // Las filas y la posición solo se leen desde la versión 3 de la mochila.
            if (config.GetValue("hud", "mochila_version", 0).AsInt32() < 3)
                return;
            // Rows are clamped to 1..7.
            _filasMochila = Math.Clamp(config.GetValue("hud", "mochila_filas", 7).AsInt32(), 1, 7);
            if (config.HasSectionKey("hud", "mochila_x") && config.HasSectionKey("hud", "mochila_y"))
            {
                Vector2 posicion = new((float)config.GetValue("hud", "mochila_x", 0).AsDouble(),
                    (float)config.GetValue("hud", "mochila_y", 0).AsDouble());
                // A non-finite position becomes null, so the layout's default position is used.
                _posicionNormalizadaMochila = !float.IsFinite(posicion.X) || !float.IsFinite(posicion.Y)
                    ? null
                    : Interfaz.DisposicionMaqueta.SanearFraccionMochila(posicion, Vector2.Zero);
            }
        }
        catch (System.Exception error)
        {
            // Any read error resets all four values together.
            GD.PushWarning("Preferencias HUD invalidas; se usan valores seguros: " + error.Message);
            _factorAltoContenedor = 1;
            _mochilaAbierta = true;
            _filasMochila = 7;
            _posicionNormalizadaMochila = null;
        }
    }

    // ============================================================
    //  Mando, eventos, mundo y red
    // ============================================================

    private void AtenderToqueTactil(int indice, Vector2 posicion, bool presionado)
    {
        // Un toque sobre el minimapa táctil no llega al mundo.
        if (RectMinimapaTactil().HasPoint(posicion))
        {
            // Lifting a finger over the minimap also clears a pending contextual touch from that
            // finger.
            if (!presionado && _toqueContextual is { } latente && latente.Item1 == indice)
                _toqueContextual = null;
            GetViewport().SetInputAsHandled();
            return;
        }
        if (presionado)
        {
            // Only one contextual touch is tracked at a time, and a press is tracked only if a
            // contextual target lies under it.
            if (_toqueContextual != null || ObjetivoContextualEn(posicion) == null)
                return;
            _toqueContextual = (indice, posicion, 0, false);
            GetViewport().SetInputAsHandled();
            return;
        }
        if (_toqueContextual is { } toque && toque.Item1 == indice)
        {
            // The release taps the world only while the tuple's fourth element is still false.
            if (!toque.Item4)
                TocarMundo(posicion);
            _toqueContextual = null;
            GetViewport().SetInputAsHandled();
        }
    }

    private void GuardarPreferenciasHud()
    {
        // The existing file is loaded first so other keys survive; a load failure just starts from
        // an empty config.
        ConfigFile config = new();
        config.Load(RutaPreferenciasHud);
        // With no saved position yet, the current backpack frame is normalised against the canvas
        // and stored.
        if (_posicionNormalizadaMochila == null && _superficieMundo != null)
        {
            Vector2 lienzo = RectLienzo.Size;
            DisposicionMaqueta disposicion = DisposicionMarea();
            _posicionNormalizadaMochila = DisposicionMaqueta.NormalizarPosicionMochila(
                disposicion.Mochila.Marco.Position, lienzo, disposicion.Mochila.Marco.Size);
        }
        config.SetValue("hud", "contenedor_alto", _factorAltoContenedor);
        config.SetValue("hud", "mochila_abierta", _mochilaAbierta);
        config.SetValue("hud", "mochila_filas", _filasMochila);
        // Version 3 and design "cristal" are written so CargarPreferenciasHud reads the backpack
        // keys back.
        config.SetValue("hud", "mochila_version", 3);
        config.SetValue("hud", "diseno", "cristal");
        // A null position is saved as 0,0.
        config.SetValue("hud", "mochila_x", _posicionNormalizadaMochila?.X ?? 0f);
        config.SetValue("hud", "mochila_y", _posicionNormalizadaMochila?.Y ?? 0f);
        Error error = config.Save(RutaPreferenciasHud);
        if (error != Error.Ok)
            GD.PushWarning($"No se pudieron guardar las preferencias HUD: {error}");
    }

    /// <summary>
    /// Cached by canvas size, row count and normalised backpack position.
    /// </summary>
    internal DisposicionMaqueta DisposicionMarea() =>
        _cacheDisposicionMarea.Obtener(RectLienzo.Size, _filasMochila, _posicionNormalizadaMochila);

    /// <summary>El rect del mundo en el escritorio: el que da la disposición activa.</summary>
    internal static Rect2 RectanguloMundoEscritorio(Interfaz.DisposicionActiva disposicion) => disposicion.Mundo;

    /// <summary>Dónde está el mundo: el lienzo entero en táctil; en el escritorio, el rect
    /// de la disposición activa.</summary>
    internal Rect2 RectanguloDelMundo() =>
        EsTactil ? RectLienzo : RectanguloMundoEscritorio(Activa());

    /// <summary>True si el punto cae en el mundo. En el escritorio no basta con estar dentro
    /// del rect: los paneles pueden taparlo. En táctil vale el rect entero.</summary>
    internal bool EsPuntoDelMundo(Vector2 punto)
    {
        if (!RectanguloDelMundo().HasPoint(punto)) return false;
        // On desktop, panels covering the rect exclude the point.
        return EsTactil || !Activa().TapaElMundo(punto);
    }

    /// <summary>
    /// The painter is created on first use and reused afterwards.
    /// </summary>
    internal PintorEntidades _pintor => _pintorCreado ??= new PintorEntidades(_pincel, _sprites, AlPintarSpriteActor);

    private void AlPintarSpriteActor(long id, Rect2 destino)
    {
        // Regions of interest are recorded only during capture, and only for the player or
        // entities of the harness scene.
        if (!_solicitudFixture.Captura || _fixtureVisual is not { } escena)
            return;
        if (id != escena.Jugador.Id && !escena.Entidades.Any(e => e.Id == id))
            return;
        if (RoiActorCaptura(id, destino, new Vector2I((int)TamanoLienzo.X, (int)TamanoLienzo.Y)) is { } roi)
            _roisCapturaFixture[id] = roi;
    }

    private void AlEmpezarActoresCaptura()
    {
        if (!_solicitudFixture.Captura) return;
        _roisCapturaFixture.Clear();
        // Each drawing pass clears the regions and bumps the generation.
        _generacionDibujoCaptura++;
    }

    /// <summary>
    /// Exact float comparisons match a single prop with fractional coordinates.
    /// </summary>
    internal static bool EsPropDecimalSmoke(PropVisual prop) =>
        prop.Asset == "claro_hierba_01" && prop.Banco == BancoPiezaVisual.Stamp && prop.Capa == CapaVisual.Decal &&
        prop.X == 21.25f && prop.Y == 19.5f && prop.Ancho == 6f && prop.Alto == 6f &&
        prop.AnclaPiesX == 3f && prop.AnclaPiesY == 6f && prop.Variante == 0;

    private bool AlDibujarPrimerPropFixture(PropVisual prop, Rect2 destino, Rect2 region)
    {
        if (!_modoFixture || !EsPropDecimalSmoke(prop))
            return false;
        // Invariant culture keeps '.' as the decimal separator in the printed line.
        GD.Print(string.Create(CultureInfo.InvariantCulture,
            $"prop_decimal_smoke=ok x={prop.X:0.###} y={prop.Y:0.###} destino={destino.Position.X:0.###},{destino.Position.Y:0.###},{destino.Size.X:0.###},{destino.Size.Y:0.###} region={region.Position.X:0.###},{region.Position.Y:0.###},{region.Size.X:0.###},{region.Size.Y:0.###}"));
        // Returns true only for the matched prop in harness mode.
        return true;
    }
}
